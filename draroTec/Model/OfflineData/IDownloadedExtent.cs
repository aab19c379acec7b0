namespace draroTec.Model.OfflineData
{
    /// <summary>
    /// What a download callback needs of a downloaded extent or inspectorate: its row id and its
    /// download state.
    /// </summary>
    public interface IDownloadedExtent
    {
        int ExtentId { get; set; }
        bool IsDownloading { get; set; }
        bool IsSwitchVisible { get; set; }
        double ProgressValue { get; set; }
    }
}
