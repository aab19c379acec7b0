// Stand-in for Xamarin.Essentials: the one place where the host program plays the device. It
// sets the data folder, the device's identity, network, permissions, sensors, location and the
// next file pick, and hears of every share, launch, e-mail and clipboard write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class DeviceHost
    {
        private static bool _online = true;
        private static TaskCompletionSource<Location> _nextLocation = NewLocationSource();

        /// <summary>
        /// Folder holding the app's files, cache and preferences.
        /// </summary>
        public static string DataDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDomain.CurrentDomain.FriendlyName);

        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;
        public static string VersionString { get; set; } = Environment.OSVersion.Version.ToString();
        public static string Manufacturer { get; set; } = "unknown";
        public static string Model { get; set; } = Environment.MachineName;
        public static DisplayOrientation DisplayOrientation { get; set; } = DisplayOrientation.Portrait;

        /// <summary>
        /// What the user answers to each permission (keyed by e.g. typeof(Permissions.LocationAlways));
        /// a permission not listed is granted.
        /// </summary>
        public static Dictionary<Type, PermissionStatus> PermissionStatuses { get; } = new Dictionary<Type, PermissionStatus>();

        /// <summary>
        /// The file the next file pick returns; null makes the pick a cancel. A pick clears it.
        /// </summary>
        public static string NextPick { get; set; }

        /// <summary>
        /// Raised with a line of text for every share, launch, e-mail and clipboard write.
        /// </summary>
        public static event Action<string> Requested;

        public static Location LastKnownLocation { get; private set; }

        public static bool Online
        {
            get => _online;
            set
            {
                if (_online == value) return;
                _online = value;
                Connectivity.OnConnectivityChanged();
            }
        }

        /// <summary>
        /// Sets the device's location and answers any location request waiting for a fix.
        /// </summary>
        public static void SetLocation(double latitude, double longitude)
        {
            LastKnownLocation = new Location(latitude, longitude);
            Interlocked.Exchange(ref _nextLocation, NewLocationSource()).TrySetResult(LastKnownLocation);
        }

        public static void ReportHeading(double headingMagneticNorth) => Compass.OnReading(headingMagneticNorth);

        public static void ReportOrientation(Quaternion orientation) => OrientationSensor.OnReading(orientation);

        internal static Task<Location> NextLocation => _nextLocation.Task;

        internal static void Record(string text) => Requested?.Invoke(text);

        private static TaskCompletionSource<Location> NewLocationSource() =>
            new TaskCompletionSource<Location>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
