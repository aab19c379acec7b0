using draroTec.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(draroTec.Services.AppVersion))]
namespace draroTec.Services
{
    /// <summary>
    /// The app assembly's version, major.minor.
    /// </summary>
    public class AppVersion : IAppVersion
    {
        public string GetInstalledVersion() => typeof(AppVersion).Assembly.GetName().Version.ToString(2);
    }
}
