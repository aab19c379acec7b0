// Stand-in for BruTile.MbTiles: MbTilesTileSource, a tile source over an .mbtiles (SQLite) file read with sqlite-net.
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace BruTile.MbTiles
{
    /// <summary>
    /// Reads tiles from the table tiles(zoom_level, tile_column, tile_row, tile_data). The rows are
    /// stored in the order of the given schema (XYZ for a YAxis.OSM schema), so tile_row is the
    /// tile index row as it is, not flipped to TMS. A missing file gives no tiles.
    /// </summary>
    public class MbTilesTileSource : ILocalTileSource
    {
        private readonly SQLiteConnectionString _connectionString;

        public MbTilesTileSource(SQLiteConnectionString connectionString, ITileSchema schema)
        {
            _connectionString = connectionString;
            Schema = schema;
            Name = Path.GetFileNameWithoutExtension(connectionString.DatabasePath);
        }

        public ITileSchema Schema { get; }
        public string Name { get; }
        public Attribution Attribution { get; } = new Attribution();

        public Task<byte[]> GetTileAsync(TileInfo tileInfo)
        {
            if (!File.Exists(_connectionString.DatabasePath))
                return Task.FromResult<byte[]>(null);

            // Opened read-only for each tile, so a file deleted with its offline data is not held open.
            using var connection = new SQLiteConnection(new SQLiteConnectionString(_connectionString.DatabasePath,
                SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex, _connectionString.StoreDateTimeAsTicks));
            return Task.FromResult(connection.ExecuteScalar<byte[]>(
                "SELECT tile_data FROM tiles WHERE zoom_level = ? AND tile_column = ? AND tile_row = ?",
                tileInfo.Index.Level, tileInfo.Index.Col, tileInfo.Index.Row));
        }
    }
}
