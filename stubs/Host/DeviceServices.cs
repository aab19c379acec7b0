// Stand-in for the Android head's DependencyService implementations of the app's device-only
// interfaces: what the device would show or do is printed.
using System.Threading.Tasks;
using draroTec.Services;

namespace draroTec.Host
{
    /// <summary>The app is never restricted in the background here; opening its settings is printed.</summary>
    class BatteryInfo : IBatteryInfo
    {
        public bool CheckIsBackgroundRestricted() => false;

        public void OpenAppSettings() => HostApp.Print("app settings opened");
    }

    class MessageService : IMessageService
    {
        public void ShortAlert(string message) => HostApp.Print("toast: " + message);
    }

    class NotificationService : INotificationService
    {
        public void Show(string title, string text, int id) => HostApp.Print($"notification {id}: {title}: {text}");

        public void Cancel(int id) => HostApp.Print($"notification {id} cancelled");
    }

    class FontService : IFontService
    {
        public double GetSystemFontScale() => 1.0;
    }

    class LocationService : ILocationService
    {
        public Task StartLocationService()
        {
            HostApp.Print("location service started");
            return Task.CompletedTask;
        }

        public void StopLocationService(bool promptUser) => HostApp.Print("location service stopped");
    }
}
