/*
 * Wraps the Xamarin.Essentials compass. Start requires a granted location permission from
 * PermissionUtilsService, subscribes SensorValueChanged and starts the sensor at UI speed with
 * low-pass filtering. Each reading is then re-raised as DirectionChanged. Stop unsubscribes and
 * stops the sensor, and IsActive reports Compass.IsMonitoring. Failures are logged rather than
 * thrown to callers.
 */
using draroTec.Services.Utilities;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace draroTec.Services.Sensor
{
    public class SensorService : global::draroTec.Services.SensorService.ISensorService
    {
        /// <summary>
        /// Resolved once through DependencyService when the type is first used, so a log manager
        /// has to be registered before any SensorService member is touched.
        /// </summary>
        private static readonly ILogger Logger = Xamarin.Forms.DependencyService.Get<ILogManager>().GetLog();

        public event EventHandler DirectionChanged;

        /// <summary>
        /// Sprawdzanie orientacji ekranu
        /// </summary>
        public DisplayOrientation GetOrientation()
        {
            DisplayInfo mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
            return mainDisplayInfo.Orientation;
        }

        /// <summary>
        /// Uruchomienie kompasu
        /// </summary>
        public async Task Start()
        {
            try
            {
                // A repeated Start while the compass already runs returns here, so the permission
                // prompt and subscription are not repeated.
                if (Compass.IsMonitoring) return;

                PermissionStatus status = await PermissionUtilsService.CheckAndRequestLocationPermission();
                // Any status other than Granted, such as Denied or Restricted, logs an error and
                // leaves the compass off without throwing.
                if (status != PermissionStatus.Granted)
                {
                    await Logger.Error(new Exception("Brak dostępu do usług lokalizacji."));
                    return;
                }

                // Removed first, since a start that fails after this line leaves the handler attached.
                Compass.ReadingChanged -= SensorValueChanged;
                Compass.ReadingChanged += SensorValueChanged;
                Compass.Start(SensorSpeed.UI, applyLowPassFilter: true);
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                await Logger.Error(fnsEx);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex);
            }
        }
        public void Stop()
        {
            try
            {
                if (!Compass.IsMonitoring) return;

                Compass.ReadingChanged -= SensorValueChanged;
                Compass.Stop();

            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Stop is synchronous, so the logging task is not awaited, unlike in Start.
                Logger.Error(fnsEx);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public bool IsActive()
        {
            return Compass.IsMonitoring;
        }

        /// <summary>
        /// Aktualizacja wartości na podst. zmienionej wartości
        /// </summary>
        void SensorValueChanged(object sender, CompassChangedEventArgs e)
        {
            try
            {
                // The compass arguments are passed through unchanged, but the event is a plain
                // EventHandler, so subscribers must cast to CompassChangedEventArgs to read the
                // heading.
                DirectionChanged?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
