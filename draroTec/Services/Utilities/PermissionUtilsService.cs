/*
 * Checks location permissions, asks for them if needed and returns the resulting PermissionStatus.
 * CheckAndRequestLocationPermission deals only with when-in-use access.
 * CheckAndRequestLocationAlwaysPermission pursues always access only once when-in-use is granted.
 * On Android it may show a popup whose buttons complete a TaskCompletionSource; on iOS it requests
 * always access directly. On iOS an earlier denial is not requested again; an alert is shown
 * instead.
 */
using draroTec.Resources.Localization;
using draroTec.Views.Popups;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draroTec.Services.Utilities
{
    public class PermissionUtilsService
    {
        public static async Task<PermissionStatus> CheckAndRequestLocationAlwaysPermission()
        {
            // If when-in-use is not granted and this is not an iOS denial, control falls through
            // to the when-in-use request at the end.
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    // The popup handlers complete this source, and the method awaits it, so the
                    // call stays pending until the user clicks a popup button.
                    TaskCompletionSource<PermissionStatus> tcs = new TaskCompletionSource<PermissionStatus>();
                    PermissionStatus statusAlways = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    if (statusAlways == PermissionStatus.Granted) return statusAlways;

                    // When the preference is set, no popup appears and the when-in-use status,
                    // Granted, is returned below.
                    bool doNotShow = Preferences.Get("LocationPermissionAlwaysShowMessage", false, "doNotShow");
                    if (!doNotShow)
                    {
                        PopupRequestPermissionToLocationAlwaysPage popup = new PopupRequestPermissionToLocationAlwaysPage(true);
                        // Continue completes with the always status read before the popup, which
                        // is not Granted at that point.
                        popup.ContinueClicked += (action, evt) => tcs.SetResult(statusAlways);
                        popup.OpenSettingsClicked += async (action, evt) =>
                        {
                            statusAlways = await Permissions.RequestAsync<Permissions.LocationAlways>();
                            // The status is read again after the request, and this second reading
                            // becomes the result.
                            statusAlways = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                            tcs.SetResult(statusAlways);
                        };

                        await PopupNavigation.Instance.PushAsync(popup, true);
                        return await tcs.Task;
                    }
                    
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    PermissionStatus statusAlways = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    if (statusAlways == PermissionStatus.Granted) return statusAlways;

                    // The request result replaces status, so any outcome other than Denied, such
                    // as Granted or Restricted, is returned below.
                    status = await Permissions.RequestAsync<Permissions.LocationAlways>();
                    if (status == PermissionStatus.Denied)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Information, AppResources.IOSPreviouslyDenied
                            , "OK");
                        return status;
                    }
                }
                    
                // Reached on Android when the popup is skipped, and on other platforms, returning
                // the when-in-use Granted status.
                return status;
            }
            else if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Information, AppResources.IOSPreviouslyDenied
                    , "OK");
                return status;
            }
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return status;
        }

        /// <summary>
        /// Unlike the method above, an Android denial is requested again rather than explained.
        /// </summary>
        public static async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
                return status;

            if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Information, AppResources.IOSPreviouslyDenied
                    , "OK");
                return status;
            }

            if (Permissions.ShouldShowRationale<Permissions.LocationWhenInUse>())
            {
            }
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return status;
        }
    }
}
