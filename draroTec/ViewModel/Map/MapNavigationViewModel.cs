/*
 * Guides the user on the map toward a chosen point. StartNavigating sets shared map state: the
 * target, a screen kept on, a portrait lock and IsNavigating. Once a location is known, it places
 * a marker layer and starts the sensor service. RefreshNavigating turns the current GPS point and
 * the target into a distance string and a bearing. The compass handler smooths headings and
 * combines them with that stored bearing into the arrow azimuth and the map rotation. Navigation
 * ends when the user confirms, either on request or on arrival within 3 m, and StopNavigating then
 * undoes every change StartNavigating made.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Rendering;
using Mapsui.Styles;
using draroTec.Model.OfflineData;
using draroTec.Resources.Localization;
using draroTec.Services;
using draroTec.Services.SensorService;
using draroTec.Services.Utilities;
using draroTec.Views.Popups;
using Plugin.DeviceOrientation;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Mapsui.Extensions;

namespace draroTec.ViewModel.Map
{
    public class MapNavigationViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// Bearing in degrees clockwise from north, from the current position to the target.
        /// RefreshNavigating writes it and the compass handler reads it, so each path combines its
        /// own new value with the other's last one.
        /// </summary>
        private double _gpsValue;
        /// <summary>
        /// Heading smoothed by the short averager; it is used only for the arrow azimuth.
        /// </summary>
        private double _compassValue;
        /// <summary>
        /// Heading smoothed by a separate averager; it is used only to rotate the map.
        /// </summary>
        private double _compassValueForMap;
        readonly ISensorService _sensorService;

        /// <summary>
        /// Marker layer named "navigate". The first ShowNavigateLayer call creates it and later
        /// calls reuse it, while ClearNavigateLayer only empties it.
        /// </summary>
        private MemoryLayer _navigateLayer;

        private readonly IAveragerService _averagerService;
        private readonly IAveragerService _averagerMapService;

        /// <summary>
        /// Makes the arrival prompt appear once per navigation run. StartNavigating resets it.
        /// </summary>
        private bool _youArrivedMessageShown;

        public MapNavigationViewModel(ISensorService sensorService)
        {
            _sensorService = sensorService;
            _sensorService.DirectionChanged += SensorServiceDirectionChanged;

            // The two averagers keep separate histories, so the azimuth and the map rotation are
            // smoothed independently of each other.
            _averagerService = new AveragerService(5, 1);
            _averagerMapService = new AveragerService(15, 10);
        }

        /// <summary>
        /// Navigation stays switched on only when a location is known or obtained; if the user
        /// refuses, the flags, the screen-on setting and the orientation lock are rolled back.
        /// </summary>
        public async Task StartNavigating(MPoint pointTo)
        {
            // Reset so that a new target can trigger the arrival prompt again.
            _youArrivedMessageShown = false;
            App.Locator.Map.PointNavigateTo = pointTo;

            // Clears the previous run's distance text and arrow angle before the first refresh.
            App.Locator.Map.Distance = "";

            App.Locator.Map.Azimuth = 0;
            // Screen-on and the portrait lock are undone either in StopNavigating or in the
            // refusal branch below.
            DeviceDisplay.KeepScreenOn = true;
            CrossDeviceOrientation.Current.LockOrientation(Plugin.DeviceOrientation.Abstractions.DeviceOrientations.Portrait);
            App.Locator.Map.IsNavigating = true;
            // With a known location, tracking starts at once; otherwise the user is first asked
            // for a location.
            if (App.Locator.Map.IsLocation)
            {
                ShowNavigateLayer(App.Locator.Map.PointNavigateTo);
                await Task.Delay(500);
                App.Locator.Map.CanTrack = true;
                // The first refresh uses the last GPS point. If that point is null,
                // RefreshNavigating changes nothing.
                RefreshNavigating(App.Locator.Map.PointFromGps, App.Locator.Map.PointNavigateTo);
                await _sensorService.Start();
                // The second argument reports whether the sensor actually became active after
                // Start.
                App.Locator.Map.MapCompassViewModel.SetCompassState(true, _sensorService.IsActive());
            }
            else
            {
                App.Locator.Map.LocationState = LocationState.Wait;

                // Returns true only when a location was obtained.
                bool result = await App.Locator.Map.MapLocationViewModel.ShowAndGetLocation(false);

                if (result)
                {
                    App.Locator.Map.LocationState = LocationState.On;
                    ShowNavigateLayer(App.Locator.Map.PointNavigateTo);
                    await Task.Delay(500);
                    App.Locator.Map.CanTrack = true;
                    RefreshNavigating(App.Locator.Map.PointFromGps, App.Locator.Map.PointNavigateTo);
                    await _sensorService.Start();
                    App.Locator.Map.MapCompassViewModel.SetCompassState(true, _sensorService.IsActive());
                }
                else
                {
                    App.Locator.Map.IsNavigating = false;
                    App.Locator.Map.LocationState = LocationState.Off;
                    CrossDeviceOrientation.Current.UnlockOrientation();
                    DeviceDisplay.KeepScreenOn = false;
                }
            }
        }

        /// <summary>
        /// Reverses StartNavigating and also stops GPS listening. It is called after the user
        /// confirms, from EndNavigating or from the arrival prompt.
        /// </summary>
        private void StopNavigating()
        {
            App.Locator.Map.GpsServiceStopListening();
            _sensorService.Stop();
            App.Locator.Map.MapCompassViewModel.SetCompassState(false, false);
            App.Locator.Map.IsNavigating = false;
            CrossDeviceOrientation.Current.UnlockOrientation();
            App.Locator.Map.IsArrowVisibleMini = false;

            App.Locator.Map.CanTrack = false;
            ClearNavigateLayer();

            DeviceDisplay.KeepScreenOn = false;
        }

        public async void EndNavigating()
        {
            bool answer = await Application.Current.MainPage.DisplayAlert(AppResources.Question,
                AppResources.TurnOffNavigation, AppResources.Yes, AppResources.No);

            if (answer)
            {
                StopNavigating();
            }
        }

        /// <summary>
        /// Both points are in spherical-mercator coordinates. The distance is computed on their
        /// longitude/latitude, but the bearing is computed in the projected plane.
        /// </summary>
        public async void RefreshNavigating(MPoint pointGps, MPoint pointTo)
        {
            try
            {
                // Arrival radius in metres.
                double precision = 3;
                // If either point is null, the method leaves distance and azimuth unchanged.
                if (pointGps != null && pointTo != null)
                {
                    MPoint pointGpsLonLat = SphericalMercator.ToLonLat(pointGps.X, pointGps.Y).ToMPoint();
                    MPoint pointToLonLat = SphericalMercator.ToLonLat(pointTo.X, pointTo.Y).ToMPoint();

                    // Location takes latitude first, so Y comes before X.
                    Location pointGpsLocation = new Location(pointGpsLonLat.Y, pointGpsLonLat.X);
                    Location pointToLocation = new Location(pointToLonLat.Y, pointToLonLat.X);



                    // The helper returns kilometres, which are converted to metres here.
                    double dist = Location.CalculateDistance(pointGpsLocation, pointToLocation, DistanceUnits.Kilometers)*1000;
                    App.Locator.Map.IsArrowVisibleMini = true;
                    if (dist > precision)
                    {
                        double distKm = dist / 1000;
                        
                        // Example: xx = 100 and yy = 100 give atan(1) = 45, and since xx > 0 the
                        // bearing is 90 − 45 = 45 (north-east). With xx = −100 and yy = 100,
                        // atan(−1) = −45, and the bearing is 270 + 45 = 315 (north-west).
                        double yy = pointTo.Y - pointGps.Y;
                        double xx = pointTo.X - pointGps.X;
                        double bearingTo;

                        // Atan cannot take a division by zero, so due north (0) and due south
                        // (180) are handled here.
                        if (xx == 0)
                            bearingTo = yy >= 0 ? 0 : 180;
                        else
                        {
                            double tanalfa = yy / xx;
                            double alfa = Math.Atan(tanalfa) * 180 / Math.PI;

                            alfa = xx > 0 ? 90-alfa : 270-alfa;

                            bearingTo = alfa;
                        }

                        _gpsValue = bearingTo;

                        if (_sensorService.IsActive())
                        {
                            if (!App.Locator.Map.IsArrowVisibleMini)
                                App.Locator.Map.MapStateViewModel.RotateToAngle(-_compassValueForMap + App.Locator.Map.OrientationAngle);

                            // The +360 keeps the value positive before the modulo. Example:
                            // bearing 30, heading 350 and orientation 0 give (30 − 350 + 360) %
                            // 360 = 40.
                            App.Locator.Map.Azimuth = ((_gpsValue - _compassValue) + App.Locator.Map.OrientationAngle + 360) % 360;
                        }
                        else App.Locator.Map.Azimuth = _gpsValue;

                        // Examples: 742 m gives "742 m", and 1234 m gives "1.234 km".
                        App.Locator.Map.Distance = distKm < 1
                            ? $"{distKm * 1000:0} m"
                            : $"{distKm:0.000} km";

                    }
                    else
                    {
                        // Within 3 m the prompt is shown once. If the user declines, navigation
                        // continues and the prompt stays silent until the next StartNavigating.
                        if (!_youArrivedMessageShown)
                        {
                            _youArrivedMessageShown = true;
                            bool answer = await Application.Current.MainPage.DisplayAlert(AppResources.Question,
                                AppResources.YouArrived, AppResources.Yes, AppResources.No);

                            if (answer)
                            {
                                StopNavigating();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                await Logger.Error(e, "Błąd w RefreshNavigating");
            }
        }

        /// <summary>
        /// Replaces the marker with a single feature at the target and then redraws.
        /// </summary>
        private void ShowNavigateLayer(MPoint pointTo)
        {
            var features = new List<PointFeature>
            {
                new PointFeature(pointTo)
            };

            if (!App.Locator.Map.IsLayerOnMap("navigate"))
            {
                // The layer and its icon style are created only once; later calls just swap in the
                // new feature.
                _navigateLayer = new MemoryLayer
                {
                    Style = new ImageStyle
                    {
                        Image = $"embedded://{nameof(draroTec)}.Resources.identify.png",
                        SymbolScale = 0.1
                    },
                    Name = "navigate",
                    Features = features
                };
                App.Locator.Map.MapControl.Map.Layers.Add(_navigateLayer);
            }
            else
            {
                _navigateLayer.Features = features;
            }
            App.Locator.Map.MapControl.RefreshGraphics();
        }

        /// <summary>
        /// Keeps the layer on the map and only empties its features, so the next ShowNavigateLayer
        /// can reuse it.
        /// </summary>
        public void ClearNavigateLayer()
        {
            if (App.Locator.Map.IsLayerOnMap("navigate"))
            {
                _navigateLayer.Features = new List<PointFeature>();
                App.Locator.Map.MapControl.RefreshGraphics();
            }
        }

        /// <summary>
        /// Ignores readings that are not compass readings, and readings that arrive while not
        /// navigating.
        /// </summary>
        private void SensorServiceDirectionChanged(object sender, EventArgs e)
        {
            CompassChangedEventArgs directionArgs = e as CompassChangedEventArgs;
            try
            {

                if (directionArgs != null)
                {
                    if (App.Locator.Map.IsNavigating)
                    {
                        // The update runs on the main thread because it changes map and view-model
                        // state.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            double value = directionArgs.Reading.HeadingMagneticNorth;
                            // The same raw heading feeds both averagers, so each keeps its own
                            // history.
                            _compassValue = _averagerService.GetAverageDegrees(value);
                            _compassValueForMap = _averagerMapService.GetAverageDegrees(value);
                            App.Locator.Map.MapCompassViewModel.ReadingReceived();
                            if (!App.Locator.Map.IsArrowVisibleMini)
                                App.Locator.Map.MapStateViewModel.RotateToAngle(-_compassValueForMap + App.Locator.Map.OrientationAngle);
                            App.Locator.Map.Azimuth = ((_gpsValue-_compassValue) + App.Locator.Map.OrientationAngle + 360) % 360;
                        });
                    }

                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        public async Task ShowCalibrationPage()
        {
            // Reads a flag stored in the "doNotShow" preferences group that defaults to false, so
            // the popup keeps appearing until true is stored.
            bool doNotShow = Preferences.Get("calibrationInfoShowMessage", false, "doNotShow");
            if (!doNotShow)
            {
                PopupCompassCalibrationPage popup = new PopupCompassCalibrationPage(true);
                await PopupNavigation.Instance.PushAsync(popup);
            }
        }
    }
}
