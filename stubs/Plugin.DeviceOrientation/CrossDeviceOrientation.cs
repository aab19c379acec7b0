// Stand-in for Plugin.DeviceOrientation: locking the screen orientation; the host reads the lock.
using Plugin.DeviceOrientation.Abstractions;

namespace Plugin.DeviceOrientation
{
    public static class CrossDeviceOrientation
    {
        public static DeviceOrientationImplementation Current { get; } = new DeviceOrientationImplementation();
    }

    public class DeviceOrientationImplementation
    {
        /// <summary>
        /// The orientation the screen is locked to, or null when it turns freely.
        /// </summary>
        public DeviceOrientations? LockedOrientation { get; private set; }

        public void LockOrientation(DeviceOrientations orientation) => LockedOrientation = orientation;

        public void UnlockOrientation() => LockedOrientation = null;
    }
}

namespace Plugin.DeviceOrientation.Abstractions
{
    public enum DeviceOrientations
    {
        Portrait
    }
}
