namespace draroTec.ViewModel.StandDescription
{
    /// <summary>
    /// One storey of a stand: a row "Storey;Mixture;Density;DensityIndex;TreeStock" of the
    /// stand's storey description. The app has no tables of code names, so the *Full values show
    /// the codes.
    /// </summary>
    public class ArodStorey
    {
        public bool NotFirstElement { get; set; }
        public string Storey { get; set; }
        public string Mixture { get; set; }
        public string Density { get; set; }
        public string DensityIndex { get; set; }
        public string TreeStock { get; set; }
        public string StoreyFull => Storey;
        public string MixtureFull => Mixture;
        public string DensityFull => Density;
        public string TreeStockFull => TreeStock == "" ? "" : TreeStock + " m³/ha";
    }
}
