/*
 * Shows a battery-saving info popup whose text depends on the device manufacturer. Its buttons
 * raise events and then close the popup. A constructor flag decides whether the do-not-show
 * checkbox and continue button appear, and whether a background tap closes it.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using draroTec.Resources.Localization;

namespace draroTec.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupSavingBatteryPage : PopupPage
    {
        public event EventHandler ContinueClicked;
        public event EventHandler OpenSettingsClicked;

        public PopupSavingBatteryPage(bool beforeRegisteringRoute)
        {
            InitializeComponent();
            // Restores the stored choice, unchecked when nothing was saved.
            DoNotShowCheckbox.IsChecked = Preferences.Get("backgroundInfoShowMessage", false, "doNotShow");

            // Lowercasing lets any casing match; other manufacturers get the default text.
            switch (DeviceInfo.Manufacturer.ToLowerInvariant())
            {
                case "samsung":
                    SavingBatteryLabel.Text = AppResources.SavingBatteryInfoSamsung;
                    break;
                case "xiaomi":
                    SavingBatteryLabel.Text = AppResources.SavingBatteryInfoXiaomi;
                    break;
                default:
                    SavingBatteryLabel.Text = AppResources.SavingBatteryInfoDefault;
                    break;
            }

            DoNotShowStackLayout.IsVisible = beforeRegisteringRoute;
            ContinueButton.IsVisible = beforeRegisteringRoute;
            // Before registering a route, background taps are ignored, so a button must be used.
            CloseWhenBackgroundIsClicked = !beforeRegisteringRoute;
        }

        private async void OnContinueClicked(object sender, EventArgs e)
        {
            // Subscribers run before the popup is removed without animation.
            ContinueClicked?.Invoke(this, EventArgs.Empty);
            await PopupNavigation.Instance.PopAsync(false);
        }

        private async void OnOpenSettingsClicked(object sender, EventArgs e)
        {
            OpenSettingsClicked?.Invoke(this, EventArgs.Empty);
            await PopupNavigation.Instance.PopAsync(false);
        }

        void CheckBox_OnCheckedChanged(object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            // Saved under the same key and container the constructor reads.
            Preferences.Set("backgroundInfoShowMessage", e.Value, "doNotShow");
        }
    }
}
