/*
 * Shows a popup about always-allowed location access that reports the user's choice through two
 * events and then closes itself without animation. The constructor flag decides whether the
 * continue button and the "do not show" checkbox appear and whether tapping the background
 * dismisses it. The checkbox state is kept in Preferences, so each new instance starts with the
 * last saved value.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupRequestPermissionToLocationAlwaysPage : PopupPage
    {
        public event EventHandler? ContinueClicked;
        public event EventHandler? OpenSettingsClicked;

        public PopupRequestPermissionToLocationAlwaysPage(bool beforeRegisteringRoute)
        {
            InitializeComponent();

            DoNotShowCheckbox.IsChecked = Preferences.Get("LocationPermissionAlwaysShowMessage", false, "doNotShow");
            DoNotShowStackLayout.IsVisible = beforeRegisteringRoute;
            ContinueButton.IsVisible = beforeRegisteringRoute;
            // Without the continue button, a background tap is the only way to leave besides
            // opening settings.
            CloseWhenBackgroundIsClicked = !beforeRegisteringRoute;
        }

        private async void OnContinueClicked(object sender, EventArgs e)
        {
            // Subscribers run synchronously before the popup is removed from the stack.
            ContinueClicked?.Invoke(this, EventArgs.Empty);

            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
        }

        private async void OnOpenSettingsClicked(object sender, EventArgs e)
        {
            OpenSettingsClicked?.Invoke(this, EventArgs.Empty);

            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
        }

        private void CheckBox_OnCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // This uses the same key and sharing name as the constructor so the saved value is
            // read back next time.
            Preferences.Set("LocationPermissionAlwaysShowMessage", e.Value, "doNotShow");
        }
    }
}
