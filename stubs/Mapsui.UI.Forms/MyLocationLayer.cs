// Stand-in for Mapsui.UI.Forms (Mapsui 4's Xamarin.Forms map control): the GPS location marker layer.
using System.Collections.Generic;
using Mapsui.Layers;
using Mapsui.Styles;

namespace Mapsui.UI.Forms
{
    /// <summary>
    /// The location marker layer: one point feature at MyLocation, a blue dot until the app replaces
    /// the feature's styles (they stay across location updates).
    /// </summary>
    public class MyLocationLayer : BaseLayer
    {
        private readonly PointFeature _feature = new PointFeature(0, 0);

        public MyLocationLayer() : base("MyLocation")
        {
            Style = null;
            _feature.Styles.Add(new SymbolStyle
            {
                Fill = new Brush(Color.DodgerBlue), Outline = new Pen(Color.White, 2), SymbolScale = 0.5
            });
        }

        public Position MyLocation { get; private set; }

        /// <summary>Moves the marker.</summary>
        public void UpdateMyLocation(Position newLocation, bool animated = false)
        {
            MyLocation = newLocation;
            var point = newLocation.ToMapsui();
            _feature.Point.X = point.X;
            _feature.Point.Y = point.Y;
            _feature.Modified();
            DataHasChanged();
        }

        public override IEnumerable<IFeature> GetFeatures(MRect box, double resolution)
        {
            return new[] { _feature };
        }
    }
}
