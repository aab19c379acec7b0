/*
 * Shows a compass calibration popup that closes on OK and saves a checkbox state to app
 * preferences.
 */
using System;
using System.Runtime.CompilerServices;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;

namespace draroTec.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupCompassCalibrationPage : PopupPage
    {
        public PopupCompassCalibrationPage(bool beforeNavigating)
        {
            InitializeComponent();
            // Before navigating, the checkbox row is shown and background taps no longer close the
            // popup, so the user must tap OK.
            DoNotShowStackLayout.IsVisible = beforeNavigating;
            CloseWhenBackgroundIsClicked = !beforeNavigating;
        }

        private async void OnOkClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync(false);
        }

        private void CheckBox_OnCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Saves the checked state as a bool in the "doNotShow" preference store; unchecking
            // writes false rather than removing the key.
            Preferences.Set("calibrationInfoShowMessage", e.Value, "doNotShow");
        }
    }
}
