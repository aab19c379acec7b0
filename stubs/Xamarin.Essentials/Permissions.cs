// Stand-in for Xamarin.Essentials: Permissions, answered from DeviceHost.PermissionStatuses (granted unless
// the host says otherwise).
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() => Task.FromResult(Status<TPermission>());

        public static Task<PermissionStatus> RequestAsync<TPermission>() => Task.FromResult(Status<TPermission>());

        /// <summary>
        /// As on Android, a rationale is due once the user has denied the permission.
        /// </summary>
        public static bool ShouldShowRationale<TPermission>() => Status<TPermission>() == PermissionStatus.Denied;

        private static PermissionStatus Status<TPermission>() =>
            DeviceHost.PermissionStatuses.TryGetValue(typeof(TPermission), out var status) ? status : PermissionStatus.Granted;

        public class LocationWhenInUse
        {
        }

        public class LocationAlways
        {
        }
    }

    public enum PermissionStatus
    {
        Denied,
        Granted
    }
}
