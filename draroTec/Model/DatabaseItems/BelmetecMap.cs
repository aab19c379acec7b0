using System.Collections.Generic;

namespace draroTec.Model.DatabaseItems
{
    public class BelmetecMap
    {
        public int MapId { get; set; }
        public string MapServiceName { get; set; }

        /// <summary>
        /// SQLite-net does not store this list, so a BelmetecMap read from the database holds only an
        /// empty list until the layer names are filled in.
        /// </summary>
        [SQLite.Ignore]
        public IList<string> MapLayersNames { get; set; } = new List<string>();

        /// <summary>
        /// Not stored either; the fields are linked back to their map through
        /// BelmetecIdentifyField.MapId.
        /// </summary>
        [SQLite.Ignore]
        public IList<BelmetecIdentifyField> IdentifyFields { get; set; } = new List<BelmetecIdentifyField>();
    }
}
