// Stand-in for Plugin.Geolocator: the geolocator listens to the fixes the host reports through
// ReportPosition and passes them on while listening.
using System;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static GeolocatorImplementation Current { get; } = new GeolocatorImplementation();
    }

    public class GeolocatorImplementation
    {
        private bool _isGeolocationEnabled = true;

        public bool IsListening { get; private set; }

        public bool IsGeolocationAvailable { get; set; } = true;

        /// <summary>
        /// Turning location off while listening raises PositionError, and no fixes pass until it is on.
        /// </summary>
        public bool IsGeolocationEnabled
        {
            get => _isGeolocationEnabled;
            set
            {
                _isGeolocationEnabled = value;
                if (!value && IsListening) PositionError?.Invoke(this, new PositionErrorEventArgs(GeolocationError.PositionUnavailable));
            }
        }

        public double DesiredAccuracy { get; set; }

        public event EventHandler<PositionEventArgs> PositionChanged;

        public event EventHandler<PositionErrorEventArgs> PositionError;

        public Task<bool> StartListeningAsync(TimeSpan minTime, double minDistance, bool includeHeading = false,
            ListenerSettings listenerSettings = null)
        {
            IsListening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            IsListening = false;
            return Task.FromResult(true);
        }

        /// <summary>
        /// A fix from the host: raises PositionChanged while listening with location on.
        /// </summary>
        public void ReportPosition(Position position)
        {
            if (IsListening && IsGeolocationEnabled) PositionChanged?.Invoke(this, new PositionEventArgs(position));
        }
    }
}
