// Stand-in for the Android head's DependencyService implementations of the app's device-only
// interfaces: what the device would show or do is printed, and the route-recording service
// runs the app's recording commands as the Android service does.
using System.Threading.Tasks;
using draroTec.Services;
using Xamarin.Forms;

// Registered as the Android head does, so view models made before the host starts (tests of
// single classes) find them too.
[assembly: Dependency(typeof(draroTec.Host.BatteryInfo))]
[assembly: Dependency(typeof(draroTec.Host.MessageService))]
[assembly: Dependency(typeof(draroTec.Host.NotificationService))]
[assembly: Dependency(typeof(draroTec.Host.FontService))]
[assembly: Dependency(typeof(draroTec.Host.LocationService))]

namespace draroTec.Host
{
    /// <summary>The app is restricted in the background while BackgroundRestricted is set; opening its settings is printed.</summary>
    public class BatteryInfo : IBatteryInfo
    {
        /// <summary>The device's battery saving restricts the app in the background.</summary>
        public static bool BackgroundRestricted { get; set; }

        public bool CheckIsBackgroundRestricted() => BackgroundRestricted;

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

    /// <summary>
    /// The foreground service that records a route on Android: once started it runs the map's
    /// start-recording command, and stopping it runs the stop command with the prompt flag.
    /// </summary>
    class LocationService : ILocationService
    {
        public Task StartLocationService()
        {
            HostApp.Print("location service started");
            Device.BeginInvokeOnMainThread(() => App.Locator.Map.StartRegisteringRouteCommand.Execute(null));
            return Task.CompletedTask;
        }

        public void StopLocationService(bool promptUser)
        {
            HostApp.Print("location service stopped");
            Device.BeginInvokeOnMainThread(() => App.Locator.Map.StopRegisteringRouteCommand.Execute(promptUser));
        }
    }
}
