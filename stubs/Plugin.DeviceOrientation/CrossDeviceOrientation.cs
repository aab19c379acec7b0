// Stand-in for Plugin.DeviceOrientation: locking the screen orientation, which this host has not.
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
        /// Does nothing in this stub, whereas the plugin locks the screen to that orientation.
        /// </summary>
        public void LockOrientation(DeviceOrientations orientation)
        {
        }

        public void UnlockOrientation()
        {
        }
    }
}

namespace Plugin.DeviceOrientation.Abstractions
{
    public enum DeviceOrientations
    {
        Portrait
    }
}
