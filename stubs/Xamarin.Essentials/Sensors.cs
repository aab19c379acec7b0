// Stand-in for Xamarin.Essentials: Compass and OrientationSensor, whose readings the host pushes
// through DeviceHost; they reach the app only while the sensor is monitoring.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Xamarin.Essentials
{
    public static class Compass
    {
        private static readonly Queue<double> Recent = new Queue<double>();
        private static bool _applyLowPassFilter;

        public static bool IsMonitoring { get; private set; }

        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

        /// <summary>
        /// The speed is ignored, and a second Start does not throw. Xamarin.Essentials throws while
        /// the sensor is already monitoring.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
        {
            _applyLowPassFilter = applyLowPassFilter;
            Recent.Clear();
            IsMonitoring = true;
        }

        public static void Stop() => IsMonitoring = false;

        /// <summary>
        /// With the low-pass filter on, the heading is the circular mean of the last 10 readings.
        /// </summary>
        internal static void OnReading(double heading)
        {
            if (!IsMonitoring) return;
            if (_applyLowPassFilter)
            {
                Recent.Enqueue(heading * Math.PI / 180);
                if (Recent.Count > 10) Recent.Dequeue();
                heading = (Math.Atan2(Recent.Sum(Math.Sin), Recent.Sum(Math.Cos)) * 180 / Math.PI + 360) % 360;
            }

            ReadingChanged?.Invoke(null, new CompassChangedEventArgs(new CompassData(heading)));
        }
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData reading) => Reading = reading;

        public CompassData Reading { get; }
    }

    public readonly struct CompassData
    {
        public CompassData(double headingMagneticNorth) => HeadingMagneticNorth = headingMagneticNorth;

        public double HeadingMagneticNorth { get; }
    }

    public static class OrientationSensor
    {
        public static bool IsMonitoring { get; private set; }

        public static event EventHandler<OrientationSensorChangedEventArgs> ReadingChanged;

        /// <summary>
        /// As with Compass.Start, the speed is ignored and a second start does not throw.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;

        public static void Stop() => IsMonitoring = false;

        internal static void OnReading(Quaternion orientation)
        {
            if (IsMonitoring) ReadingChanged?.Invoke(null, new OrientationSensorChangedEventArgs(new OrientationSensorData(orientation)));
        }
    }

    public class OrientationSensorChangedEventArgs : EventArgs
    {
        public OrientationSensorChangedEventArgs(OrientationSensorData reading) => Reading = reading;

        public OrientationSensorData Reading { get; }
    }

    public readonly struct OrientationSensorData
    {
        public OrientationSensorData(Quaternion orientation) => Orientation = orientation;

        public Quaternion Orientation { get; }
    }

    public enum SensorSpeed
    {
        UI
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}
