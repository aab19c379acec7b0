/*
 * Xamarin.Forms page that binds to the stand-description view model from App.Locator and closes
 * when its tap gesture fires.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StoreyDetails : ContentPage
    {
        public StoreyDetails()
        {
            InitializeComponent();
            BindingContext = App.Locator.StandDescription;
        }

        private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Closes this page from the modal stack without awaiting the task.
            Navigation.PopModalAsync();
        }
    }
}
