namespace draroTec.Model.DatabaseItems
{
    public class BelmetecMapLayer
    {
        public int MapLayerId { get; set; }
        /// <summary>
        /// Links each layer to the BelmetecMap with the same MapId.
        /// </summary>
        public int MapId { get; set; }
        public string MapLayerName { get; set; }
    }
}
