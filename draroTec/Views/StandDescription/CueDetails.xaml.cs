/*
 * Shows a XAML-compiled page bound to the shared stand description view model, and closes it as a
 * modal page when tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using draroTec.Resources.Localization;

namespace draroTec.Views.StandDescription;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CueDetails : ContentPage
{
    public CueDetails()
    {
        InitializeComponent();

        BindingContext = App.Locator.StandDescription;
    }

    private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
    {
        // Not awaited, so the handler returns before the pop completes.
        Navigation.PopModalAsync();
    }
}
