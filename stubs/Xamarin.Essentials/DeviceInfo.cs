// Stand-in for Xamarin.Essentials: DeviceInfo and DeviceDisplay, as the host sets them in DeviceHost.
namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DeviceHost.Platform;
        public static string VersionString => DeviceHost.VersionString;
        public static string Manufacturer => DeviceHost.Manufacturer;
        public static string Model => DeviceHost.Model;
    }

    public readonly record struct DevicePlatform
    {
        private readonly string _name;

        private DevicePlatform(string name) => _name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public override string ToString() => _name;
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
        /// <summary>
        /// The display info here carries only the orientation. Xamarin.Essentials' DisplayInfo also
        /// gives width, height, density, rotation and refresh rate.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(DeviceHost.DisplayOrientation);
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(DisplayOrientation orientation) => Orientation = orientation;

        public DisplayOrientation Orientation { get; }
    }

    public enum DisplayOrientation
    {
        Portrait,
        Landscape
    }
}
