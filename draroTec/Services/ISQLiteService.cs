using draroTec.Model.BelmetecMaps;
using SQLite;

namespace draroTec.Services
{
    /// <summary>
    /// Paths of the app's files and the SQLite connections to them.
    /// </summary>
    public interface ISQLiteService
    {
        /// <summary>
        /// The file or folder name under the app data folder; an absolute path is returned as it is.
        /// </summary>
        string GetPath(string name);

        /// <summary>
        /// The folder of a map type's inspectorate packages, created if missing.
        /// </summary>
        string GetPath(BelmetecMapTypes mapType);

        /// <summary>
        /// A connection to an .mbtiles file under the app data folder, with its tiles table created.
        /// </summary>
        SQLiteAsyncConnection GetAsyncConnection(string fileName);

        void DeleteSqliteDatabase(string name);

        /// <summary>
        /// The country-wide tiles shown at coarse zoom in offline mode.
        /// </summary>
        string GetPathToPolandTiles();
    }
}
