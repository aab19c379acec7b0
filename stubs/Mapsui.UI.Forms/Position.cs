// Stand-in for Mapsui.UI.Forms (Mapsui 4's Xamarin.Forms map control): positions and the tap and touch
// event arguments.
using System;
using Mapsui.Projections;

namespace Mapsui.UI.Forms
{
    /// <summary>A WGS84 position, latitude first.</summary>
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        /// <summary>The position in spherical Mercator metres (EPSG:3857), the map's CRS.</summary>
        public MPoint ToMapsui()
        {
            var (x, y) = SphericalMercator.FromLonLat(Longitude, Latitude);
            return new MPoint(x, y);
        }
    }

    public sealed class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Position point, int numOfTaps)
        {
            Point = point;
            NumOfTaps = numOfTaps;
        }

        /// <summary>The tapped spot.</summary>
        public Position Point { get; }

        /// <summary>1, or 2 for a double tap.</summary>
        public int NumOfTaps { get; }
    }
}

namespace Mapsui.UI
{
    public class TouchedEventArgs : EventArgs
    {
        public TouchedEventArgs(System.Collections.Generic.List<MPoint> screenPoints)
        {
            ScreenPoints = screenPoints;
        }

        /// <summary>One point per finger, in device-independent screen units.</summary>
        public System.Collections.Generic.List<MPoint> ScreenPoints { get; }
    }

    public class SwipedEventArgs : EventArgs
    {
    }
}
