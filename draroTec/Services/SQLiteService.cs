using System.IO;
using draroTec.Model.BelmetecMaps;
using draroTec.Services;
using draroTec.Services.Utilities;
using SQLite;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(SQLiteService))]
namespace draroTec.Services
{
    /// <summary>
    /// Keeps the app's database, tile packages and downloads under the app data folder.
    /// </summary>
    public class SQLiteService : ISQLiteService
    {
        public string GetPath(string name) => Path.Combine(FileSystem.AppDataDirectory, name);

        public string GetPath(BelmetecMapTypes mapType) => Directory.CreateDirectory(GetPath(mapType.Description())).FullName;

        public SQLiteAsyncConnection GetAsyncConnection(string fileName)
        {
            // Tile has no parameterless constructor, so sqlite-net cannot create its table; the
            // MBTiles layout is written out instead.
            using (var connection = new SQLiteConnection(GetPath(fileName)))
                connection.Execute("CREATE TABLE IF NOT EXISTS tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)");
            return new SQLiteAsyncConnection(GetPath(fileName));
        }

        public void DeleteSqliteDatabase(string name) => File.Delete(GetPath(name));

        /// <summary>
        /// No country file is shipped; the tile source shows nothing while the file is missing.
        /// </summary>
        public string GetPathToPolandTiles() => GetPath("polska.mbtiles");
    }
}
