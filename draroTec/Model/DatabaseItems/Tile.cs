/*
 * Maps one row of the SQLite "tiles" table: a tile's zoom level, column, row and raw image bytes.
 */
using SQLite;

namespace draroTec.Model.DatabaseItems
{
    [Table("tiles")]
    public class Tile
    {
        [Column("zoom_level")]
        public int zoom_level { get; set; }

        [Column("tile_column")]
        public int tile_column { get; set; }

        [Column("tile_row")]
        public int tile_row { get; set; }

        [Column("tile_data")]
        public byte[] tile_data { get; set; }
        /// <summary>
        /// Sets each of the four column properties from the matching argument.
        /// </summary>
        public Tile(int zoomLevel, int tileColumn, int tileRow, byte[] tileData)
        {
            this.zoom_level = zoomLevel;
            this.tile_column = tileColumn;
            this.tile_row = tileRow;
            this.tile_data = tileData;
        }
    }
}
