namespace draroTec.ViewModel.StandDescription
{
    /// <summary>
    /// One species of a storey: a row "Storey;Species;PartCd;Age;D13;H;SiteClass;Volume" of the
    /// stand's species description. Share and age are not given for the undergrowth (PODSZ); the
    /// other measures show only when given. VolumeFull is HTML.
    /// </summary>
    public class StoreySpecies
    {
        public bool NotFirstElement { get; set; }
        public string Storey { get; set; }
        public string Species { get; set; }
        public string PartCd { get; set; }
        public string Age { get; set; }
        public string D13 { get; set; }
        public string H { get; set; }
        public string SiteClass { get; set; }
        public string Volume { get; set; }
        public bool IsBlockForPodszVisible => Storey != "PODSZ";
        public bool IsD13Visible => D13 != "";
        public bool IsHVisible => H != "";
        public bool IsSiteClassVisible => SiteClass != "";
        public bool IsVolumeVisible => Volume != "";
        public string StoreyFull => Storey;
        public string SpeciesFull => Species;
        public string PartCdFull => PartCd;
        public string AgeFull => Age;
        public string D13Full => D13 + " cm";
        public string HFull => H + " m";
        public string VolumeFull => Volume + " m<sup>3</sup>";
    }
}
