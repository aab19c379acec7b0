using draroTec.Resources.Localization;

namespace draroTec.ViewModel.StandDescription
{
    /// <summary>
    /// One management recommendation: a row "SiteNr;Measure;Urgency;CuttingNr;CuttingArea;Volume"
    /// of the stand's cue description. The volume is in m³, which VolumeFullWithSup (HTML) names.
    /// </summary>
    public class ArodCue
    {
        public bool NotFirstElement { get; set; }
        public string SiteNr { get; set; }
        public string Measure { get; set; }
        public string Urgency { get; set; }
        public string CuttingNr { get; set; }
        public string CuttingArea { get; set; }
        public string Volume { get; set; }
        public string VolumeText => AppResources.Volume;
        public string MeasureFull => Measure;
        public string CuttingAreaFull => CuttingArea == "" ? "" : CuttingArea + " ha";
        public string VolumeFullWithSup => "(m<sup>3</sup>)";
        public string VolumeFull => Volume;
    }
}
