/*
 * Wraps device location in two modes: a one-off fix from Xamarin.Essentials after a permission
 * check, and continuous updates from the Geolocator plugin that are forwarded through
 * PositionChanged. StartListening asks for permission, starts a 10-second timer that alerts when
 * GPS is unavailable, then starts the plugin listener and subscribes its handlers. StopListening
 * ends the timer and unsubscribes. Pause and resume only stop and restart the plugin listener. The
 * timer callbacks share _stopTimer and _timerGeneration, while _paused links pause, resume and
 * stop.
 */
using System;
using System.Threading.Tasks;
using draroTec.Services.Utilities;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using draroTec.Resources.Localization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draroTec.Services.Gps
{
    public class GpsService : IGpsService
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly IMessageService MessageService = DependencyService.Get<IMessageService>();
        private bool _stopTimer;
        private int _timerGeneration;

        /// <summary>
        /// Returns null when permission is not granted, when no fix arrives, or when anything
        /// throws (the exception is logged); it waits up to 20 s for a Best-accuracy fix.
        /// </summary>
        public async Task<Location> GetCurrentPosition()
        {
            try
            {
                PermissionStatus permission = await PermissionUtilsService.CheckAndRequestLocationPermission();
                if (permission != PermissionStatus.Granted) return null;
                var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(20));
                var location = await Geolocation.GetLocationAsync(request);
                if (location != null) return location;
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, "Nie udało się pobrać lokalizacji.");
            }

            return null;
        }

        public event EventHandler PositionChanged;

        private bool _paused;

        public bool IsListening()
        {
            return CrossGeolocator.Current.IsListening;
        }

        /// <summary>
        /// Returns true at once if the plugin already listens, without checking permission or
        /// restarting the timer; forRouteRegistering chooses the always-permission request and
        /// background updates.
        /// </summary>
        public async Task<bool> StartListening(bool forRouteRegistering)
        {
            if (IsListening()) return true;
            
            try
            {
                PermissionStatus permission = forRouteRegistering ? 
                    await PermissionUtilsService.CheckAndRequestLocationAlwaysPermission() : 
                    await PermissionUtilsService.CheckAndRequestLocationPermission();

                // On Android a route-recording start goes on even when always-permission is
                // refused; on other platforms any status other than Granted returns false.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    if (!forRouteRegistering && permission != PermissionStatus.Granted) return false;
                }
                else
                {
                    if (permission != PermissionStatus.Granted) return false;
                }
                
                // The timer starts before the availability check, so when this returns false
                // because GPS is off, alerts still come every 10 s until StopListening sets
                // _stopTimer.
                StartGpsTimer();
                bool available = CrossGeolocator.Current.IsGeolocationAvailable;
                bool enabled = CrossGeolocator.Current.IsGeolocationEnabled;
                if (!available || !enabled) return false;

                CrossGeolocator.Current.DesiredAccuracy = 10;
                bool allowBackgroundUpdates = forRouteRegistering;
                // Updates come at most every 2 s and 1 m, and the platform may defer them for up
                // to 5 s or 1 m.
                await CrossGeolocator.Current.StartListeningAsync(
                    minTime: TimeSpan.FromSeconds(2),
                    minDistance: 1,
                    includeHeading: false,
                    listenerSettings: new ListenerSettings()
                    {
                        ActivityType = ActivityType.Fitness,
                        AllowBackgroundUpdates = allowBackgroundUpdates,
                        DeferLocationUpdates = true,
                        DeferralDistanceMeters = 1,
                        DeferralTime = TimeSpan.FromSeconds(5),
                        PauseLocationUpdatesAutomatically = false,
                    }  
                );

                // Removing before adding keeps a single subscription of each handler when
                // listening restarts while the handlers are still attached, for example after a
                // pause.
                CrossGeolocator.Current.PositionChanged -= GpsPositionChanged;
                CrossGeolocator.Current.PositionError -= GpsPositionError;
                CrossGeolocator.Current.PositionChanged += GpsPositionChanged;
                CrossGeolocator.Current.PositionError += GpsPositionError;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs every 10 s until StopListening sets _stopTimer; returning false ends the timer.
        /// Each call starts another timer and ends the one before, so only the newest runs.
        /// </summary>
        private void StartGpsTimer()
        {
            _stopTimer = false;
            var generation = ++_timerGeneration;
            Device.StartTimer(TimeSpan.FromSeconds(10), () =>
            {
                if (_stopTimer || generation != _timerGeneration) return false;
                bool available = CrossGeolocator.Current.IsGeolocationAvailable;
                bool enabled = CrossGeolocator.Current.IsGeolocationEnabled;

                if ((!available || !enabled)&& !App.AppIsInBackground) MessageService.ShortAlert(AppResources.NoGpsSignal);
                return true;
            });
        }

        /// <summary>
        /// A fix at exactly 0,0 is dropped, and an exception from a subscriber is logged instead of
        /// being passed back into the plugin.
        /// </summary>
        private void GpsPositionChanged(object sender, PositionEventArgs e)
        {
            if (e.Position.Latitude == 0 && e.Position.Longitude == 0) return;
            try
            {
                PositionChanged?.Invoke(this, e);
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        /// <summary>
        /// An error is only logged; listening goes on.
        /// </summary>
        private void GpsPositionError(object sender, PositionErrorEventArgs e)
        {
            Logger.Error(new Exception(e.Error.ToString()));
        }

        /// <summary>
        /// _paused is set only when a running listener was stopped, so a pause while idle makes the
        /// next resume do nothing; handlers stay subscribed throughout.
        /// </summary>
        public async Task PauseGpsListening()
        {
            if (!IsListening()) return;
            await CrossGeolocator.Current.StopListeningAsync();
            _paused = true;
        }

        /// <summary>
        /// Restarts only after a pause, always with background updates on whatever the first start
        /// chose, and without a permission check; _paused is cleared either way.
        /// </summary>
        public async Task ResumeGpsListening()
        {
            if (IsListening()) return;
            if (_paused)
                await CrossGeolocator.Current.StartListeningAsync(
                    minTime: TimeSpan.FromSeconds(2),
                    minDistance: 1,
                    includeHeading: false,
                    listenerSettings: new ListenerSettings()
                    {
                        ActivityType = ActivityType.Fitness,
                        AllowBackgroundUpdates = true,
                        DeferLocationUpdates = true,
                        DeferralDistanceMeters = 1,
                        DeferralTime = TimeSpan.FromSeconds(5),
                        PauseLocationUpdatesAutomatically = false,
                    }
                );

            _paused = false;
        }

        /// <summary>
        /// _stopTimer is set even when nothing is listening, so any running timer ends at its next
        /// tick.
        /// </summary>
        public async Task StopListening()
        {
            _stopTimer = true;
            // A stop also ends a pause, so a later resume does not start listening again.
            _paused = false;
            if (!IsListening()) return;
            await CrossGeolocator.Current.StopListeningAsync();

            CrossGeolocator.Current.PositionChanged -= GpsPositionChanged;
            CrossGeolocator.Current.PositionError -= GpsPositionError;
        }
    }
}
