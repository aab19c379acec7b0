/*
 * Shows a XAML page whose bindings read from App.Locator.StandDescription, and a tap closes it by
 * removing the top modal page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpeciesDetails : ContentPage
    {
        public SpeciesDetails()
        {
            InitializeComponent();
            this.BindingContext = App.Locator.StandDescription;
        }

        void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // This only closes the page if it was pushed modally, because PopModalAsync removes
            // the topmost modal page.
            Navigation.PopModalAsync();
        }

    }
}
