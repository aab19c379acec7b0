// Stand-in for Mapsui.UI.Forms (Mapsui 4's Xamarin.Forms map control): the map view with the GPS
// location marker.
using Mapsui.Layers;
using Xamarin.Forms;

namespace Mapsui.UI.Forms
{
    /// <summary>
    /// A MapControl with a location marker. Its own layers sit in layer group 1, above the map's
    /// layers, and move to each new Map: the marker and three empty layers, because the app counts
    /// four such layers on top when it places WMS layers (MapWmsViewModel.GetIndexToInsertWmsService).
    /// </summary>
    public class MapView : MapControl
    {
        public static readonly BindableProperty MyLocationEnabledProperty = BindableProperty.Create(
            nameof(MyLocationEnabled), typeof(bool), typeof(MapView), false,
            propertyChanged: (view, oldValue, newValue) => ((MapView)view).MyLocationLayer.Enabled = (bool)newValue);

        private readonly ILayer[] _ownLayers;

        public MapView()
        {
            MyLocationLayer = new MyLocationLayer { Enabled = false };
            _ownLayers = new ILayer[] { new MemoryLayer(), new MemoryLayer(), new MemoryLayer(), MyLocationLayer };
        }

        public MyLocationLayer MyLocationLayer { get; }

        /// <summary>Shows the location marker.</summary>
        public bool MyLocationEnabled
        {
            get => (bool)GetValue(MyLocationEnabledProperty);
            set => SetValue(MyLocationEnabledProperty, value);
        }

        protected override void OnMapChanged(Map oldMap)
        {
            oldMap?.Layers.Remove(_ownLayers);
            Map?.Layers.Add(_ownLayers, 1);
        }
    }
}
