namespace draroTec.Services
{
    public interface IBatteryInfo
    {
        /// <summary>
        /// True when the system restricts the app in the background, so GPS may stop while a route
        /// is recorded.
        /// </summary>
        bool CheckIsBackgroundRestricted();
        void OpenAppSettings();
    }
}
