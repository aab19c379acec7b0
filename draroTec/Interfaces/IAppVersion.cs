namespace draroTec.Interfaces
{
    public interface IAppVersion
    {
        /// <summary>
        /// The installed version, e.g. "1.0"; it goes into every server request's ref value.
        /// </summary>
        string GetInstalledVersion();
    }
}
