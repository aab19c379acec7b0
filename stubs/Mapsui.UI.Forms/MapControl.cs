// Stand-in for Mapsui.UI.Forms (Mapsui 4's Xamarin.Forms map control): a view over a Mapsui 5 Map.
// There is no native renderer: the host feeds taps and drags through Tap/Drag and draws the map
// with RenderToPngAsync.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mapsui.Extensions;
using Mapsui.Manipulations;
using Mapsui.Projections;
using Mapsui.Rendering;
using Mapsui.Rendering.Skia;
using Xamarin.Forms;

namespace Mapsui.UI.Forms
{
    /// <summary>
    /// A Xamarin.Forms view holding a Mapsui 5 map. The navigator's viewport takes the view's size,
    /// or DefaultSize while the view has none. Sizes and screen points are device-independent units.
    /// </summary>
    public class MapControl : View
    {
        private Map _map;
        private Size _defaultSize = new Size(1080, 1920);

        static MapControl()
        {
            // Mapsui 5 rasterizing layers throw unless a renderer factory is registered.
            DefaultRendererFactory.Create = () => new MapRenderer();
        }

        /// <summary>A tap on the map: NumOfTaps is 2 for a double tap when UseDoubleTap is set.</summary>
        public event EventHandler<MapClickedEventArgs> MapClicked;
        public event EventHandler<Mapsui.UI.TouchedEventArgs> TouchStarted;
        public event EventHandler<Mapsui.UI.TouchedEventArgs> TouchMove;
        public event EventHandler<Mapsui.UI.TouchedEventArgs> TouchEnded;
        /// <summary>Declared for the app's handler; the host's drags never end in a fling.</summary>
        public event EventHandler<Mapsui.UI.SwipedEventArgs> Fling;

        /// <summary>Setting it replaces the whole map; the new map gets this view's viewport size.</summary>
        public Map Map
        {
            get => _map;
            set
            {
                var oldMap = _map;
                _map = value;
                SetViewportSize();
                OnMapChanged(oldMap);
            }
        }

        /// <summary>When false a double tap is reported as two single taps.</summary>
        public bool UseDoubleTap { get; set; }

        public bool PanLock
        {
            get => Map.Navigator.PanLock;
            set => Map.Navigator.PanLock = value;
        }

        public bool ZoomLock
        {
            get => Map.Navigator.ZoomLock;
            set => Map.Navigator.ZoomLock = value;
        }

        /// <summary>Viewport size used while the view has not been given a size (the host may set it).</summary>
        public Size DefaultSize
        {
            get => _defaultSize;
            set
            {
                _defaultSize = value;
                SetViewportSize();
            }
        }

        public void RefreshGraphics() => Map.RefreshGraphics();

        public void RefreshData(ChangeType changeType = ChangeType.Discrete) => Map.RefreshData(changeType);

        public void Refresh(ChangeType changeType = ChangeType.Discrete) => Map.Refresh(changeType);

        /// <summary>Host hook: a tap at a screen point; numOfTaps 2 is a double tap.</summary>
        public void Tap(MPoint screenPoint, int numOfTaps = 1)
        {
            if (numOfTaps == 2 && !UseDoubleTap)
            {
                Tap(screenPoint);
                Tap(screenPoint);
                return;
            }

            TouchStarted?.Invoke(this, new Mapsui.UI.TouchedEventArgs(new List<MPoint> { screenPoint }));
            TouchEnded?.Invoke(this, new Mapsui.UI.TouchedEventArgs(new List<MPoint> { screenPoint }));
            var world = Map.Navigator.Viewport.ScreenToWorld(screenPoint.X, screenPoint.Y);
            var (lon, lat) = SphericalMercator.ToLonLat(world.X, world.Y);
            MapClicked?.Invoke(this, new MapClickedEventArgs(new Position(lat, lon), numOfTaps));
        }

        /// <summary>Host hook: a tap at a latitude/longitude.</summary>
        public void Tap(Position position, int numOfTaps = 1)
        {
            var screen = Map.Navigator.Viewport.WorldToScreen(position.ToMapsui());
            Tap(new MPoint(screen.X, screen.Y), numOfTaps);
        }

        /// <summary>
        /// Host hook: a one-finger drag in the given number of moves. Each move pans the map; the
        /// navigator ignores it while PanLock is set (the app sets it while it drags a vertex).
        /// </summary>
        public void Drag(MPoint from, MPoint to, int moves = 5)
        {
            TouchStarted?.Invoke(this, new Mapsui.UI.TouchedEventArgs(new List<MPoint> { from }));
            var previous = from;
            for (int i = 1; i <= moves; i++)
            {
                var point = new MPoint(from.X + (to.X - from.X) * i / moves, from.Y + (to.Y - from.Y) * i / moves);
                TouchMove?.Invoke(this, new Mapsui.UI.TouchedEventArgs(new List<MPoint> { point }));
                Map.Navigator.Manipulate(new Manipulation(new ScreenPosition(point.X, point.Y),
                    new ScreenPosition(previous.X, previous.Y), 1, 0, 0));
                previous = point;
            }

            TouchEnded?.Invoke(this, new Mapsui.UI.TouchedEventArgs(new List<MPoint> { to }));
        }

        /// <summary>
        /// Host hook: runs the running animations to their end (a device's render loop does that),
        /// fetches the layers' data for the viewport (waiting while any layer is busy, up to
        /// timeoutMs in all) and writes the map as a PNG.
        /// </summary>
        public async Task RenderToPngAsync(Stream stream, int timeoutMs = 10000)
        {
            var stopwatch = Stopwatch.StartNew();
            while ((Map.Navigator.UpdateAnimations() | Map.UpdateAnimations()) && stopwatch.ElapsedMilliseconds < timeoutMs)
                await Task.Delay(20);
            await Map.RefreshDataAsync();
            while (Map.Layers.Any(l => l.Enabled && l.Busy) && stopwatch.ElapsedMilliseconds < timeoutMs)
                await Task.Delay(50);
            using var png = new MapRenderer().RenderToBitmapStream(Map);
            png.WriteTo(stream);
        }

        protected virtual void OnMapChanged(Map oldMap)
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            SetViewportSize();
        }

        private void SetViewportSize()
        {
            _map?.Navigator.SetSize(Width > 0 ? Width : DefaultSize.Width, Height > 0 ? Height : DefaultSize.Height);
        }
    }
}
