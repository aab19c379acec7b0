/*
 * Tracks the device position on a Mapsui map and runs the location actions of the map screen,
 * keeping its state on the shared map view model reached through App.Locator.Map.
 * ShowLocation(true) goes through ShowAndGetLocation, which pushes a first fix into
 * GpsServicePositionChanged and starts GPS listening. Each call to RefreshLocationLayer moves the
 * marker, restyles it on the first call and attaches the orientation handler that rotates it. A
 * separate "sharedLocation" layer holds at most one chosen point, which can be hit-tested, saved
 * or cleared. FindCurrentInspectorateByLocation asks an ArcGIS identify service whether an entry
 * prohibition covers a position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GeometryUtils;
using draroTec.Model;
using draroTec.Resources.Localization;
using draroTec.Services.Gps;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.UI.Forms;
using Plugin.Geolocator.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;
using Debug = System.Diagnostics.Debug;
using Easing = Xamarin.Forms.Easing;

namespace draroTec.ViewModel.Map
{
    public class MapLocationViewModel
    {
        /// <summary>
        /// Resolved once through DependencyService and shared by every instance of the class.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private readonly IGpsService _gpsService;
        /// <summary>
        /// Stays null until AddMyLocationPoint first creates the layer, so every other member
        /// checks for null before using it.
        /// </summary>
        private MemoryLayer _sharedLocationLayer;

        /// <summary>
        /// Set only when an identify result carries a usable code. A later miss hides the banner
        /// but leaves the previous value in place.
        /// </summary>
        public Prohibition CurrentInspectorateProhibition { get; set; }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        public Command AddCurrentLocationPoint { get; set; }

        public MapLocationViewModel(IGpsService gpsService)
        {
            _gpsService = gpsService;
            // The position comes from the marker when location display is on, and from the GPS
            // service otherwise. It is then fed to whichever measure tool is active; with neither
            // tool active, only the button image changes.
            AddCurrentLocationPoint = new Command(async sender =>
            {
                var imageButton = sender as ImageButton;
                // Shrinks the button to 90% over 50 ms and restores it over 50 ms as press
                // feedback before the lookup starts.
                await imageButton.ScaleTo(0.9, 50, Easing.CubicOut);
                await imageButton.ScaleTo(1, 50, Easing.CubicIn);
                App.Locator.Map.AddGpsPointButtonImage = "add_gps_point_temp.png";
                Location currentLocation;
                if (App.Locator.Map.IsLocation)
                {
                    // The marker holds Spherical Mercator coordinates. ToLonLat returns X as
                    // longitude and Y as latitude, and Location takes latitude first, hence Y
                    // before X.
                    var location = App.Locator.Map.MapControl.MyLocationLayer.MyLocation.ToMapsui();
                    currentLocation = new Location(SphericalMercator.ToLonLat(location).Y,
                        SphericalMercator.ToLonLat(location).X);
                }
                else
                    currentLocation = await _gpsService.GetCurrentPosition();

                if (currentLocation != null)
                {
                    // Area measuring is checked first, so it wins if both modes are flagged. The
                    // point is projected back to Mercator because the measure tools work in map
                    // coordinates.
                    if (App.Locator.Map.MeasureAreaActive)
                        App.Locator.Map.MapMeasureViewModel.RefreshMeasureArea(
                            SphericalMercator.FromLonLat(currentLocation.Longitude, currentLocation.Latitude)
                                .ToMPoint());
                    else if (App.Locator.Map.MeasureDistanceActive)
                        App.Locator.Map.MapMeasureViewModel.RefreshMeasureDistance(
                            SphericalMercator.FromLonLat(currentLocation.Longitude, currentLocation.Latitude)
                                .ToMPoint());
                }
                // Restored whether or not a position was found, so a null fix still ends the
                // temporary button state.
                App.Locator.Map.AddGpsPointButtonImage = "add_gps_point.png";
            });
        }

        [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Global")]
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public async Task ShowLocation(bool showLocation)
        {
            // ShowAndGetLocation sets the flag to true again itself; the value set here only
            // matters on the off path.
            App.Locator.Map.IsLocation = showLocation;
            if (App.Locator.Map.IsLocation)
            {
                var result = await ShowAndGetLocation(false);
                App.Locator.Map.MapStateViewModel.OldCenter = null;
                if (result)
                {
                    App.Locator.Map.LocationState = LocationState.On;
                }
                else
                {
                    // Rolls the flag back after a failed start, so the toggle and LocationState
                    // agree that location is off.
                    App.Locator.Map.IsLocation = false;
                    App.Locator.Map.LocationState = LocationState.Off;
                }
            }
            else
            {
                // Stops listening and hides the marker, then detaches the rotation handler. The
                // sensor is not stopped on this path.
                StopLocation();
                OrientationSensor.ReadingChanged -= OrientationSensor_ReadingChanged;
            }
        }

        /// <summary>
        /// A unit quaternion has W = cos(θ/2), so θ = 2·acos(W). For example, W = 0.7071 gives acos
        /// = π/4, then π/2, which is 90 degrees. Because acos lies in 0..π, the result lies in
        /// 0..360.
        /// </summary>
        void OrientationSensor_ReadingChanged(object sender, OrientationSensorChangedEventArgs e)
        {
            var quaternion = new System.Numerics.Quaternion(e.Reading.Orientation.X, e.Reading.Orientation.Y,
                e.Reading.Orientation.Z, e.Reading.Orientation.W);
            var degrees = RadiansToDegrees(Math.Acos(quaternion.W) * 2);

            var features = App.Locator.Map.MapControl.MyLocationLayer
                .GetFeatures(App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent(),
                    App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution);
            // Takes the first style of the first marker feature in the current viewport. This
            // expects the location layer to return at least one feature, since ElementAt(0) throws
            // on an empty sequence.
            var styles = features.ElementAt(0).Styles;
            var symbol = styles.ElementAt(0) as IPointStyle;
            if (symbol != null)
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The sign of Z sets the turning direction. With Z ≥ 0 the 90 degrees from the
                    // example becomes 270.
                    var angle = e.Reading.Orientation.Z < 0 ? degrees : 360 - degrees;
                    // Rotates and redraws only during even clock seconds, which throttles redraws.
                    // Readings arriving in odd seconds are dropped.
                    if (DateTime.Now.Second % 2 == 0)
                    {
                        symbol.SymbolRotation = angle;
                        App.Locator.Map.MapControl.RefreshGraphics();
                    }
                });
        }

        private double RadiansToDegrees(double rads)
        {
            // For example, π/2 radians gives 180/π·π/2 = 90 degrees.
            return 180 / Math.PI * rads;
        }

        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public async Task<bool> ShowAndGetLocation(bool forRouteRegistering)
        {
            App.Locator.Map.IsLocation = true;
            // Raised before the first position is pushed, so the map view model can treat that
            // position as the first point.
            MapViewModel.FirstLocationPoint = true;

            var currentPosition = await _gpsService.GetCurrentPosition();
            if (currentPosition != null)
            {
                // Reuses the GPS position-changed handler with a null sender, so the first fix is
                // drawn the same way as later updates.
                App.Locator.Map.GpsServicePositionChanged(null,
                    new PositionEventArgs(new Plugin.Geolocator.Abstractions.Position(currentPosition.Latitude,
                        currentPosition.Longitude)));
            }
            else
            {
                // The flag was set to true at the top of this method, so this branch is skipped
                // only if it was cleared during the await. In that case the null fix falls through
                // to starting the listener.
                if (App.Locator.Map.IsLocation)
                {
                    await Application.Current.MainPage.DisplayAlert("", AppResources.GpsOff, "OK");
                    App.Locator.Map.IsLocation = false;
                    return false;
                }
            }

            if (!_gpsService.IsListening())
            {
                // When the start fails, the listening, route-registering and first-point state is
                // rolled back. IsLocation is left to the caller, as ShowLocation does.
                var result = await _gpsService.StartListening(forRouteRegistering);
                if (!result)
                {
                    await Application.Current.MainPage.DisplayAlert("", AppResources.GpsOff, "OK");
                    App.Locator.Map.GpsServiceStopListening();
                    if (forRouteRegistering)
                        App.Locator.Map.IsRouteRegistering = false;
                    MapViewModel.FirstLocationPoint = false;
                }

                return result;
            }

            return true;
        }

        private void StopLocation()
        {
            App.Locator.Map.GpsServiceStopListening();
            App.Locator.Map.IsLocation = false;
            App.Locator.Map.MapControl.MyLocationEnabled = false;
        }

        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public void RefreshLocationLayer(Mapsui.UI.Forms.Position point)
        {
            // Moves the marker and shows it, then reads the marker feature in the current viewport
            // to reach its style.
            App.Locator.Map.MapControl.MyLocationLayer.UpdateMyLocation(point, false);
            App.Locator.Map.MapControl.MyLocationEnabled = true;
            var locationFeatures = App.Locator.Map.MapControl.MyLocationLayer
                .GetFeatures(App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent(),
                    App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution);
            IPointStyle
                symbol = locationFeatures.First().Styles.ToList()[0] as
                    IPointStyle;
            // Removing before adding keeps exactly one handler attached, on every update, so the
            // marker turns again after ShowLocation(false) has detached it.
            OrientationSensor.ReadingChanged -= OrientationSensor_ReadingChanged;
            OrientationSensor.ReadingChanged += OrientationSensor_ReadingChanged;
            // A marker already scaled to 0.1 already carries the custom bitmap, so the restyle and
            // the sensor start run only on the first update. Comparing the double for exact
            // equality holds because the scale is set to the literal 0.1 just below.
            if (symbol != null && symbol.SymbolScale != 0.1)
            {
                // Replaces the default symbol with the embedded image at scale 0.1. That scale is
                // the marker that the check above uses to detect an already restyled marker.
                locationFeatures.ElementAt(0).Styles.Clear();

                locationFeatures.ElementAt(0).Styles.Add(new ImageStyle
                {
                    Image = "embedded://draroTec.Resources.location.png", SymbolScale = 0.1
                });

                try
                {
                    // Toggles the sensor: stops it when it is running, otherwise starts it at UI
                    // rate. Sensor errors are only logged, and the marker update still completes.
                    if (OrientationSensor.IsMonitoring)
                        OrientationSensor.Stop();
                    else
                        OrientationSensor.Start(SensorSpeed.UI);
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    Logger.Error(fnsEx);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            App.Locator.Map.MapControl.RefreshGraphics();
        }

        public void ZoomToLocation()
        {
            // Only moves the map centre onto the marker; no resolution is passed, so the zoom is
            // unchanged.
            App.Locator.Map.MapControl.Map.Navigator.CenterOn(App.Locator.Map.MapControl.MyLocationLayer.MyLocation
                .ToMapsui());
        }

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        public async Task ShareMyLocation()
        {
            var currentPosition = await _gpsService.GetCurrentPosition();
            if (currentPosition == null)
            {
                await Application.Current.MainPage.DisplayAlert("", AppResources.GpsOff, "OK");
                return;
            }

            // The link carries longitude first and then latitude, formatted with invariant dots.
            // For example, 21.0122 and 52.2297 give "location=21.0122,52.2297".
            string uri = "https://www.maps-portal.example/portal/mapy?location=" +
                         currentPosition.Longitude.ToString(CultureInfo.InvariantCulture).Replace(",", ".") + "," +
                         currentPosition.Latitude.ToString(CultureInfo.InvariantCulture).Replace(",", ".");
            // Opens the platform share sheet with the link.
            await Xamarin.Essentials.Share.RequestAsync(new ShareTextRequest
            {
                Uri = uri, Title = AppResources.Localization
            });
        }

        public void AddMyLocationPoint(MPoint clickedPoint)
        {
            // The layer is looked up by name, so it is created and added only when no
            // "sharedLocation" layer is on the map.
            if (!App.Locator.Map.IsLayerOnMap("sharedLocation"))
            {
                _sharedLocationLayer = new MemoryLayer
                {
                    Style = new ImageStyle
                    {
                        Image = "embedded://draroTec.Resources.my.png", SymbolScale = 0.1
                    }
                };
                _sharedLocationLayer.Name = "sharedLocation";

                App.Locator.Map.MapControl.Map.Layers.Add(_sharedLocationLayer);
            }

            var pointFeature = new PointFeature(clickedPoint);

            var features = new List<PointFeature> {pointFeature};
            // Replaces the feature list instead of appending to it, so the layer only ever holds
            // the most recent point. The map is then centred on that point.
            _sharedLocationLayer.Features = features;
            App.Locator.Map.MapControl.RefreshGraphics();
            App.Locator.Map.MapControl.Map.Navigator.CenterOn(clickedPoint);
        }

        [SuppressMessage("ReSharper", "UseNullPropagation")]
        public IFeature MyLocationFeatureClicked(MPoint worldPosition)
        {
            var closestResolution = App.Locator.Map.GetClosestResolutionLessThanCurrent();
            // Hit-tests a zero-size rectangle at the click point. Returns null when the layer was
            // never created or nothing lies at the point.
            return _sharedLocationLayer?.GetFeatures(new MRect(worldPosition.X, worldPosition.Y), closestResolution).FirstOrDefault();
        }

        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        public async Task SavePointWithMyLocation()
        {
            try
            {
                if (_sharedLocationLayer != null)
                {
                    var features = _sharedLocationLayer.Features;
                    // Saves only when exactly one point is present, converting it from Mercator to
                    // lon/lat for SavePoint. The layer is cleared only after the save returns; any
                    // exception is logged with this method's name.
                    if (features.Count() == 1)
                    {
                        var point = (PointFeature) features.ElementAt(0);
                        await App.Locator.Map.MapPointViewModel.SavePoint(
                            SphericalMercator.ToLonLat(point.Point.X, point.Point.Y).ToMPoint());
                        ClearSharedLocationLayer();
                    }
                }
            }
            catch (Exception e)
            {
                await Logger.Error(e, nameof(SavePointWithMyLocation));
            }
        }

        public void ClearSharedLocationLayer()
        {
            if (_sharedLocationLayer != null)
            {
                // Empties the layer but keeps it on the map and in the field, so
                // AddMyLocationPoint reuses it.
                _sharedLocationLayer.Features = new List<PointFeature>();
            }
        }

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        public void FindCurrentInspectorateByLocation(double longitude, double latitude)
        {
            // Each call builds a new client with its own handlers. The position is projected to
            // Mercator and sent together with the current viewport's extent, size and resolution.
            var client = new ArcGISRequests("https://mobile-mapserver.example");
            client.IdentifyFinished += (o, info) =>
            {
                var results = info.Results;
                try
                {
                    // When nothing comes back, or either layer is missing, there is no prohibition here.
                    if (results.Length > 0)
                    {
                        // Layers are matched by lower-case substring, and the first match is
                        // taken. Attributes are read only from the prohibition result; the other
                        // layer only has to be present.
                        var prohibitionResult = results.FirstOrDefault(z =>
                            z.LayerName.ToLowerInvariant().Contains("zakazy"));
                        var inspectorateResult =
                            results.FirstOrDefault(z => z.LayerName.ToLowerInvariant().Contains("oddziały pgl lp"));
                        if (prohibitionResult != null && inspectorateResult != null)
                        {
                            var code = prohibitionResult.Attributes["kod"];
                            var inspectorateName = prohibitionResult.Attributes["nazwa_nadl"];
                            var forestryName = prohibitionResult.Attributes["lesnictwo"];
                            // A code counts only when it is non-blank and not the text "null" in
                            // any letter case.
                            if (!string.IsNullOrEmpty(code) && !string.IsNullOrWhiteSpace(code) &&
                                !code.ToLowerInvariant().Equals("null"))
                            {
                                CurrentInspectorateProhibition =
                                    new Prohibition(inspectorateName, forestryName, code);
                                App.Locator.Map.IsProhibitionVisible = true;
                            }
                            else
                                App.Locator.Map.IsProhibitionVisible = false;
                        }
                        else
                            App.Locator.Map.IsProhibitionVisible = false;
                    }
                    else
                        App.Locator.Map.IsProhibitionVisible = false;
                }
                catch (Exception)
                {
                    // Any exception raised while reading the results hides the banner instead of
                    // propagating.
                    App.Locator.Map.IsProhibitionVisible = false;
                }
            };

            client.IdentifyFailed += (o, message) =>
            {
                // A failed request is logged with the method name and the service message, and the
                // banner is hidden.
                Logger.Error(new Exception("IdentifyFailed w " + nameof(FindCurrentInspectorateByLocation) + " " +
                                           message));
                App.Locator.Map.IsProhibitionVisible = false;
            };
            var (x, y) = SphericalMercator.FromLonLat(longitude, latitude);
            client.Identify(
                "https://mobile-mapserver.example/arcgis/rest/services/Mobile//Mapa_zakazow_wstepu_do_lasu_draroTec/MapServer",
                2, null,
                new MRect(x, y),
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.Width,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.Height,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution, false, 102100,
                App.GetDeviceInfo());
        }
    }
}
