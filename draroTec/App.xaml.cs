/*
 * Builds the app's shell and drives its lifecycle. The constructor opens the database, wraps the
 * map page in a navigation page and makes that the detail of the flyout menu page. OnStart creates
 * the map, passing in any app link received before start, and shows the tutorial. It then
 * refreshes WMS statuses and messages, ties connectivity changes to the no-internet message, and
 * starts a one-minute timer that looks up the inspectorate at the current GPS position. OnSleep
 * and OnResume save map state, pause or resume GPS, and set the static flags that decide whether a
 * later app link is handled at once.
 */
using System;
using draroTec.Views;
using draroTec.ViewModel;
using draroTec.Helpers;
using draroTec.Database;
using draroTec.Interfaces;
using draroTec.Services;
using Plugin.Geolocator;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;
using Xamarin.Forms.Xaml;
using draroTec.Views.MasterMenu;
using System.Threading.Tasks;

namespace draroTec
{
    using Interfaces;
    using Services.Gps;

    public partial class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// This is resolved through DependencyService during static initialization, so a logging
        /// service has to be registered before App is first used, or GetLog is called on null.
        /// </summary>
        static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        static ViewModelLocator _viewModelLocator;
        static BelmetecDatabase _database;

        readonly MapPage _mapPage;
        static readonly IAppVersion AppVersionService = DependencyService.Get<IAppVersion>();
        static readonly ISoapService SoapService = DependencyService.Get<ISoapService>();
        public static bool AppIsInBackground;

        public static bool AppFromBackground = false;
        static Uri _appLink = null;

        public static int SelectedIdentifyPageIndex;
        public static bool IdentifyAdministrativeDivisionListViewVisible;
        public static bool IdentifyForestDivisionListViewVisible;
        public static bool IdentifyThematicDataStackLayoutVisible;
        /// <summary>
        /// The locator is created on first access and reused afterwards.
        /// </summary>
        public static ViewModelLocator Locator => _viewModelLocator ?? (_viewModelLocator = new ViewModelLocator());
        public static int SearchPageIndex;

        public static string GetDeviceInfo()
        {
            var appVersion = AppVersionService.GetInstalledVersion();
            var versionString = DeviceInfo.VersionString;
            var currentPlatform = DeviceInfo.Platform;

            // Joining with "draroTec_" gives a double underscore, e.g. "draroTec__1.0_Android_11".
            return String.Join("_", "draroTec_", appVersion, currentPlatform, versionString);
        }

        /// <summary>
        /// This uses the same parts as GetDeviceInfo but without the app prefix, e.g.
        /// "1.0_Android_11".
        /// </summary>
        public static string GetDeviceInfoForDRAROTECService()
        {
            var appVersion = AppVersionService.GetInstalledVersion();
            var versionString = DeviceInfo.VersionString;
            var currentPlatform = DeviceInfo.Platform;

            return String.Join("_", appVersion, currentPlatform, versionString);
        }

        public static string GetDeviceInfoForLog()
        {
            var appVersion = AppVersionService.GetInstalledVersion();
            var versionString = DeviceInfo.VersionString;
            var currentPlatform = DeviceInfo.Platform;
            var manufacturer = DeviceInfo.Manufacturer;
            var model = DeviceInfo.Model;

            // The version is glued to "draroTec" with no separator, and a trailing space is appended.
            return String.Join("_", "draroTec" + appVersion, currentPlatform, versionString, manufacturer, model) + " ";
        }

        /// <summary>
        /// The database is opened on first access and cached. A failure is logged and rethrown
        /// before _database is assigned, so the next access tries to open it again.
        /// </summary>
        public static BelmetecDatabase Database {
            get
            {
                try
                {
                    return _database ?? (_database = new BelmetecDatabase());
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    throw;
                }
            }
        }

        public App()
        {
            try
            {
                InitializeComponent();
                // database init
                var forceCreate = Database;

                _mapPage = new MapPage();
                NavigationPage navigationPage = new NavigationPage(_mapPage);

                MainPage = new MasterMenuPage();

                // The map page is placed as Detail only when the menu page is a FlyoutPage;
                // otherwise it is built but not shown.
                if (MainPage is FlyoutPage flyoutPage)
                    flyoutPage.Detail = navigationPage;
            }
            catch (Exception e)
            {
                // Without the database or the map page the app cannot start, so the error is
                // passed on to the host.
                Logger.Error(e);
                throw;
            }
        }

        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        void CheckConnection()
        {
            // The no-internet message shows only when the map is neither online nor in offline
            // mode; either state hides it.
            if (!Locator.Map.IsOnline() && !Locator.Map.IsOffline)
                Locator.Map.NoInternetMessageVisible = true;
            else
                Locator.Map.NoInternetMessageVisible = false;
        }

        protected override async void OnStart()
        {
            // _appLink holds whatever OnAppLinkRequestReceived stored before start, or null.
            await _mapPage.CreateMap(_appLink);
            await _mapPage.ShowTutorial();
            // A route still marked as recording at start is ended, passing false.
            if (Locator.Map.IsRouteRegistering)
                Locator.Map.MapRouteViewModel.EndRegisteringRoute(false);
            Locator.Map.SetCultureFromSettings();

            AppIsInBackground = false;

            // These awaits run in sequence, so the fixed delays alone hold back the rest of
            // start-up by about 4 seconds (1000 + 1000 + 2000 ms), plus the time of the network
            // calls.
            await Task.Delay(1000);

            if (Locator.Map.IsOnline())
                await Locator.Wms.UpdateWmsStatuses();

            // internet connection status check
            await Task.Delay(1000);
            CheckConnection();
            // The handler is subscribed only after the first check, so changes before this point
            // are caught only by that check.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            Locator.Map.Messages = await SoapService.GetMessages();

            await Task.Delay(2000);

            if (Locator.Map.IsOnline())
                CheckForestProhibition();

            // Returning true keeps the timer repeating every minute. Unlike the first check above,
            // this one runs whether or not the device is online.
            Device.StartTimer(TimeSpan.FromMinutes(1), () =>
            {
                CheckForestProhibition();
                return true;
            });
        }

        void CheckForestProhibition()
        {
            // The work is queued to the main thread, so the timer callback returns at once. A null
            // position skips the lookup.
            Device.BeginInvokeOnMainThread(async () =>
            {
                var gpsService = Locator.GpsService;
                var currentPosition = await gpsService.GetCurrentPosition();

                if (currentPosition != null)
                {
                    Locator.Map.MapLocationViewModel.FindCurrentInspectorateByLocation(currentPosition.Longitude, currentPosition.Latitude);
                }
            });
        }

        protected override void OnSleep()
        {
            AppIsInBackground = true;
            // Map state is saved before GPS is paused.
            Locator.Map.MapStateViewModel.SaveMapState();
            Locator.Map.GpsPause();
        }

        protected override void OnResume()
        {
            AppIsInBackground = false;
            // AppFromBackground tells OnAppLinkRequestReceived that the map already exists, so a
            // link arriving now is opened directly.
            AppFromBackground = true;
            // The map is forced to redraw after resuming.
            Locator.Map.MapControl.Refresh(Mapsui.ChangeType.Continuous);
            Locator.Map.GpsResume();
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            _appLink = uri;

            // After a resume, OnStart does not run again, so the link goes straight to the map
            // state and the flag is cleared. Otherwise the stored link is picked up by CreateMap
            // in OnStart.
            if (AppFromBackground)
            {
                Locator.Map.MapStateViewModel.AppLinkStarted(_appLink);
                AppFromBackground = false;
            }
        }
    }
}
