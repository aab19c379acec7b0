using System;
using System.Linq;
using System.Threading;
using draroTec.Host;
using draroTec.Resources.Localization;
using draroTec.ViewModel.Map;
using Plugin.Geolocator;
using Mapsui.Manipulations;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Xamarin.Essentials;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// The GPS jobs through the app as the host starts it: my location, route recording,
    /// coordinates of a tapped spot, navigation, compass and the prohibition warning.
    /// </summary>
    [Collection("App")]
    public class LocationJobTests
    {
        /// <summary>
        /// Shared with the other "App" jobs, so every test leaves location off and deletes what it
        /// saved.
        /// </summary>
        private readonly HostApp _host;

        public LocationJobTests(AppFixture app)
        {
            _host = app.Host;
            // Each back is followed by a show, so the loop checks the screen as it is after that
            // back.
            var screen = Run("show");
            for (var i = 0; i < 5 && !screen.Contains("> MapPage]"); i++)
                screen = Run("back") + Run("show");
        }

        private static MapViewModel Map => App.Locator.Map;

        private string Run(string command) => _host.Run(command);

        /// <summary>
        /// App state is read on the UI thread only.
        /// </summary>
        private T Ui<T>(Func<T> work) => _host.Ui.Invoke(work);

        /// <summary>The screen once it is as wanted (timers and server answers come later), waiting at most 5 s.</summary>
        private string ShowWhen(Func<string, bool> shown)
        {
            var screen = Run("show");
            // 15 checks 300 ms apart. No assertion here: the caller checks whatever screen comes
            // back.
            for (var i = 0; i < 15 && !shown(screen); i++)
            {
                Thread.Sleep(300);
                screen = Run("show");
            }
            return screen;
        }

        /// <summary>
        /// Measured in spherical-mercator metres, not on the ground. Below 1 means the view is
        /// centred on the spot.
        /// </summary>
        private double DistanceFromCentre(double latitude, double longitude) => Ui(() =>
        {
            var (x, y) = SphericalMercator.FromLonLat(longitude, latitude);
            var viewport = Map.MapControl.Map.Navigator.Viewport;
            return Math.Sqrt(Math.Pow(x - viewport.CenterX, 2) + Math.Pow(y - viewport.CenterY, 2));
        });

        /// <summary>Location back off: from On a tap locks it, and the long-press button turns it off.</summary>
        private void LocationOff()
        {
            // The off button sits behind a locked location, so an On state must be locked first.
            if (Ui(() => Map.LocationState) == LocationState.On)
                Run("tap LocationButton");
            Run("tap LocationOffButton");
            Assert.False(Ui(() => Map.IsLocation));
        }

        [Fact]
        public void MyLocation_MarkerFollowsTheFixUntilPannedTurnsWithHeadingAndIsSavedAndShared()
        {
            // Location permission is denied only for this one tap and cleared at once, so later
            // steps and jobs get the default.
            DeviceHost.PermissionStatuses[typeof(Permissions.LocationWhenInUse)] = PermissionStatus.Denied;
            var denied = Run("tap LocationButton");
            DeviceHost.PermissionStatuses.Clear();
            Assert.Contains(Ui(() => AppResources.GpsOff), denied);
            Run("tap OK");

            Run("gps 52.2 21.0");
            Run("tap LocationButton");
            Assert.Equal((52.2, 21.0), Ui(() => (Map.MapControl.MyLocationLayer.MyLocation.Latitude, Map.MapControl.MyLocationLayer.MyLocation.Longitude)));
            Assert.True(Ui(() => Map.MapControl.MyLocationLayer.Enabled));
            // A second tap locks the view on the fix, so the next fix moves the centre to it.
            Run("tap LocationButton");
            Run("gps 52.201 21.001");
            Assert.True(DistanceFromCentre(52.201, 21.001) < 1);

            // Panning by hand ends the lock: the button shows its plain icon again and later fixes
            // leave the centre alone.
            Run("drag 21.001 52.201 21.011 52.211");
            Run("gps 52.2012 21.0012");
            Assert.Contains("LocationButton \"menu_mylocalization.png\"", Run("show"));
            Assert.True(DistanceFromCentre(52.2012, 21.0012) > 100);

            // The marker turns on readings in even seconds only.
            double MarkerRotation() => Ui(() => ((IPointStyle)Map.MapControl.MyLocationLayer.GetFeatures(null, 1).First().Styles.First()).SymbolRotation);
            // Six readings 300 ms apart span about two seconds, so one of them lands in an even
            // second.
            for (var i = 0; i < 6 && Math.Round(MarkerRotation()) != 90; i++)
            {
                Run("heading 90");
                Thread.Sleep(300);
            }
            Assert.Equal(90, Math.Round(MarkerRotation()));

            // The shared link lists longitude first, then latitude.
            Assert.Contains("location=21.0012,52.2012", Run("menu") + Run("tap \"" + Ui(() => AppResources.ShareMyLocation) + "\""));
            Run("menu");
            Run("tap \"" + Ui(() => AppResources.SaveLocalizationPoint) + "\"");
            Run("type Entry Moja lokalizacja");
            Run("tap ButtonOk");
            var point = Ui(() => App.Locator.PointsAndRoutes.Points.Single(p => p.Name == "Moja lokalizacja"));
            // X holds the longitude and Y the latitude.
            Assert.Contains(Ui(() => App.Database.GetPointsAsync()), p => p.Name == point.Name && p.X == 21.0012 && p.Y == 52.2012);

            _host.Ui.Invoke(() => Map.MapPointViewModel.DeletePoint(point));
            LocationOff();
        }

        [Fact]
        public void RouteRecording_AfterTheBatteryWarningEachFixExtendsTheRouteAndSwitchingOffSavesIt()
        {
            // Set only until the battery warning has been passed, so later starts do not show it.
            BatteryInfo.BackgroundRestricted = true;
            Run("gps 52.2 21.0");
            Run("menu");
            Run("toggle \"" + Ui(() => AppResources.RegisterRoute) + "\"");
            Assert.Contains("popup: PopupSavingBatteryPage", Run("show"));
            Run("tap ContinueButton");
            BatteryInfo.BackgroundRestricted = false;
            Run("type Entry Trasa testowa");
            Assert.Contains("location service started", Run("tap ButtonOk"));

            // The new route has its first point only; zooming to it from the list centres the map there.
            Run("menu");
            Run("tap " + Ui(() => AppResources.PointsAndRoutes));
            Run("tap " + Ui(() => AppResources.Routes));
            OverlaySteps.SelectRows(_host, "RoutesListView", "Trasa testowa");
            Run("tap " + Ui(() => AppResources.Zoom));
            Assert.True(DistanceFromCentre(52.2, 21.0) < 1);

            Run("gps 52.2005 21.0005");
            Run("gps 52.201 21.001");
            var route = Ui(() => App.Locator.PointsAndRoutes.Routes.Single(r => r.Name == "Trasa testowa"));
            // One feature with three points: the start fix and the two fixes after it.
            Assert.Contains(Ui(() => Map.MapRouteViewModel.RoutesLayern.Features.Cast<GeometryFeature>().ToList()), f => f.Geometry.NumPoints == 3);
            Assert.Equal(3, Ui(() => App.Database.GetRoutesAsync().Single(r => r.RouteId == route.RouteId).LinePoints.Count));
            // 130 m is two steps of about 65 m each. One step is 0.0005° north (≈ 55.6 m) and
            // 0.0005° east (≈ 34.1 m at 52.2°N). The label updates on a timer, hence the wait.
            // "00:00:0" means under ten seconds have passed.
            Assert.Contains("RouteDurationLabel \"00:00:0", ShowWhen(s => s.Contains("RouteLengthLabel \"130 m\"")));

            Run("menu");
            Assert.Contains("location service stopped", Run("toggle \"" + Ui(() => AppResources.RegisterRoute) + "\""));
            Assert.DoesNotContain("RouteRegisteringPanel", Run("show"));
            Assert.False(Ui(() => Map.IsRouteRegistering));
            // Switching recording off keeps the three saved points.
            Assert.Equal(3, Ui(() => App.Database.GetRoutesAsync().Single(r => r.RouteId == route.RouteId).LinePoints.Count));

            // The battery warning closed without a button leaves the switch off.
            BatteryInfo.BackgroundRestricted = true;
            Run("menu");
            Run("toggle \"" + Ui(() => AppResources.RegisterRoute) + "\"");
            Run("back");
            BatteryInfo.BackgroundRestricted = false;
            Assert.False(Ui(() => App.Locator.MasterMenu.MasterMenuItems.Single(x => x.IsRouteRegisterElement).IsSwitchToggled));

            _host.Ui.Invoke(() => App.Locator.PointsAndRoutes.DeleteRoute(route));
            LocationOff();
        }

        [Fact]
        public void RouteRecording_ThatCannotListenToTheGpsLeavesNoRouteOrPanel()
        {
            Run("gps 52.2 21.0");
            Run("tap LocationButton");
            // Turned back on right after the tap, so no later job starts with the GPS off.
            CrossGeolocator.Current.IsGeolocationEnabled = false;
            Run("menu");
            Run("toggle \"" + Ui(() => AppResources.RegisterRoute) + "\"");
            Run("type Entry Bez sygnału");
            Run("tap ButtonOk");
            CrossGeolocator.Current.IsGeolocationEnabled = true;

            // The alert comes after the tap, not in its reply.
            var screen = ShowWhen(s => s.Contains("alert:"));
            Assert.Contains(Ui(() => AppResources.CannotSaveRoute), screen);
            Assert.DoesNotContain("RouteRegisteringPanel", screen);
            Run("tap OK");
            Assert.DoesNotContain(Ui(() => App.Database.GetRoutesAsync()), r => r.Name == "Bez sygnału");
            Assert.False(Ui(() => App.Locator.MasterMenu.MasterMenuItems.Single(x => x.IsRouteRegisterElement).IsSwitchToggled));
            LocationOff();
        }

        [Fact]
        public void Coordinates_OfATappedSpotAreShownCopiedAndSavedAsAPoint()
        {
            Run("tap ToolsButton");
            Run("tap ShowCoordinatesButton");
            Run("map 21.0 52.2");
            // The coordinates are shown as text, without trailing zeros. The clipboard holds the
            // latitude first.
            Assert.Equal(("52.2", "21"), Ui(() => (Map.CoordinateY, Map.CoordinateX)));
            Assert.Contains("clipboard: 52.2 21", Run("tap CopyCoordinatesButton"));

            Run("tap SavePointButton");
            Run("type Entry Punkt ze wspolrzednych");
            Run("tap ButtonOk");
            var point = Ui(() => App.Locator.PointsAndRoutes.Points.Single(p => p.Name == "Punkt ze wspolrzednych"));
            Assert.Contains(Ui(() => App.Database.GetPointsAsync()), p => p.Name == point.Name && p.X == 21.0 && p.Y == 52.2);

            _host.Ui.Invoke(() => Map.MapPointViewModel.DeletePoint(point));
            Run("tap ToolsButton");
            Run("tap ToolsOffButton");
            Assert.DoesNotContain("CoordinatesPanel", Run("show"));
        }

        [Fact]
        public void Navigation_ArrowAndDistanceFollowFixesAndHeadingUntilArrivalAndEnd()
        {
            // With no location to be had, navigation does not start and the screen may sleep again.
            DeviceHost.PermissionStatuses[typeof(Permissions.LocationWhenInUse)] = PermissionStatus.Denied;
            Run("tap ToolsButton");
            Run("tap NavigationButton");
            // Navigation first opens the compass calibration popup.
            Run("tap OK");
            Assert.Contains(Ui(() => AppResources.GpsOff), Run("map 21.0 52.201"));
            Run("tap OK");
            DeviceHost.PermissionStatuses.Clear();
            Assert.False(Ui(() => DeviceDisplay.KeepScreenOn));

            Run("gps 52.2 21.0");
            Run("tap ToolsButton");
            Run("tap NavigationButton");
            Assert.Contains("popup: PopupCompassCalibrationPage", Run("show"));
            Run("tap OK");
            Run("map 21.0 52.201");
            var screen = ShowWhen(s => s.Contains(Ui(() => AppResources.CompassNoValues)));
            // The target is 0.001° north of the fix, about 111 m.
            Assert.Contains("NavigationDistanceLabel \"111 m\"", screen);
            Assert.Contains(Ui(() => AppResources.CompassNoValues), screen);
            // With no heading yet, the arrow keeps 0.
            Assert.Equal(0, Ui(() => Map.Azimuth));

            Run("heading 90");
            // The target lies due north (bearing 0). With a heading of 90 the arrow points 0 − 90
            // = −90, that is 270°.
            Assert.Equal(270, Ui(() => Map.Azimuth), 3);
            Run("tap \"" + Ui(() => AppResources.PleaseCalibrateCompass) + "\"");
            Assert.Contains("popup: PopupCompassCalibrationPage", Run("show"));
            Run("back");
            Run("gps 52.2005 21.0");
            // 0.0005° of latitude left, about 55.6 m, shown rounded.
            Assert.Contains("NavigationDistanceLabel \"56 m\"", Run("show"));

            // A fix on the target raises the arrival question. No keeps navigation running, so
            // ending it needs its own confirmation.
            Assert.Contains(Ui(() => AppResources.YouArrived), Run("gps 52.201 21.0"));
            Run("tap " + Ui(() => AppResources.No));
            Assert.Contains(Ui(() => AppResources.TurnOffNavigation), Run("tap EndNavigationButton"));
            Run("tap " + Ui(() => AppResources.Yes));
            Assert.DoesNotContain("NavigationPanel", Run("show"));
            Assert.False(Ui(() => Map.IsNavigating));

            LocationOff();
        }

        [Fact]
        public void Compass_NorthButtonTurnsTheMapBackAndTheLockStopsRotating()
        {
            // A two-finger turn of the map by 50 degrees.
            void Rotate() => _host.Ui.Invoke(() =>
            {
                // Ten steps of 5° each, at scale factor 1 so the zoom stays; the running total
                // reaches 50°.
                var centre = new ScreenPosition(500, 900);
                for (var i = 1; i <= 10; i++)
                    Map.MapControl.Map.Navigator.Manipulate(new Manipulation(centre, centre, 1, 5, 5 * i));
            });
            double Rotation() => Ui(() => Map.MapControl.Map.Navigator.Viewport.Rotation);

            Rotate();
            Assert.NotEqual(0, Rotation());
            Assert.Contains("GoNorthButton \"north_off.png\"", Run("show"));
            Run("tap GoNorthButton");
            Assert.Equal(0, Rotation());
            Assert.Contains("GoNorthButton \"north.png\"", Run("show"));

            Run("tap RotationLockButton");
            Rotate();
            Assert.Equal(0, Rotation());
            Run("tap RotationLockButton");
            Assert.False(Ui(() => Map.MapControl.Map.Navigator.RotationLock));
        }

        [Fact]
        public void Prohibition_WarningAndMessageShowWhereTheMapServerHasOne()
        {
            // The check App runs at start and every minute, at a fix in a forest with an entry ban.
            void Check(double latitude, double longitude)
            {
                Run($"gps {latitude} {longitude}");
                _host.Ui.Invoke(() => Map.MapLocationViewModel.FindCurrentInspectorateByLocation(longitude, latitude));
            }

            Run("gps 52.0573 21.3889");
            Run("tap LocationButton");
            Check(52.0573, 21.3889);
            Assert.Contains("ProhibitionButton", ShowWhen(s => s.Contains("ProhibitionButton")));
            var message = Run("tap ProhibitionButton");
            Assert.Contains("Celestynów", message);
            Assert.Contains("Regut (2)", message);
            Run("tap OK");

            // Outside every feature: no forest data, so no warning.
            Check(52.2, 21.0);
            Assert.DoesNotContain("ProhibitionButton", ShowWhen(s => !s.Contains("ProhibitionButton")));
            // Back at the first spot the button returns, so it follows each check rather than
            // staying once shown.
            Check(52.0573, 21.3889);
            Assert.Contains("ProhibitionButton", ShowWhen(s => s.Contains("ProhibitionButton")));

            Check(52.0573, 21.3709);
            Assert.DoesNotContain("ProhibitionButton", ShowWhen(s => !s.Contains("ProhibitionButton")));

            // The fix is moved out of the ban area, so the app's own later checks raise no
            // warning.
            Run("gps 52.2 21.0");
            LocationOff();
        }
    }
}
