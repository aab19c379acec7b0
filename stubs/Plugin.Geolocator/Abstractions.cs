// Stand-in for Plugin.Geolocator: the position, event and listener-settings types.
using System;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        /// <summary>
        /// This constructor accepts any latitude and longitude. The plugin's Position throws when
        /// the latitude is outside -90 to 90 or the longitude is outside -180 to 180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double Accuracy { get; set; }
        public double Speed { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) => Position = position;

        public Position Position { get; }
    }

    public class PositionErrorEventArgs : EventArgs
    {
        public PositionErrorEventArgs(GeolocationError error) => Error = error;

        public GeolocationError Error { get; }
    }

    public enum GeolocationError
    {
        PositionUnavailable
    }

    public class ListenerSettings
    {
        public ActivityType ActivityType { get; set; }
        public bool AllowBackgroundUpdates { get; set; }
        public bool DeferLocationUpdates { get; set; }
        public double? DeferralDistanceMeters { get; set; }
        public TimeSpan? DeferralTime { get; set; }
        public bool PauseLocationUpdatesAutomatically { get; set; }
    }

    public enum ActivityType
    {
        Fitness
    }
}
