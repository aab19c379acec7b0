/*
 * Modal page code-behind that binds to the shared selection view model from App.Locator, hands it
 * this page's navigation, preselects the first entry of both pickers and pops itself on cancel.
 */
using System;
using draroTec.Resources.Localization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.OfflineData
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectInspectoratePage : ContentPage
    {
        public SelectInspectoratePage ()
        {
            InitializeComponent ();
            // The view model instance is shared, so this overwrites whatever navigation an earlier
            // page assigned.
            App.Locator.SelectInspectorate.Navigation = Navigation;
            BindingContext = App.Locator.SelectInspectorate;

            // An index of -1 means no selection, so the picker falls back to its first entry.
            if (MapsListPicker.SelectedIndex == -1)
                MapsListPicker.SelectedIndex = 0;
            
            if (RegionsListPicker.SelectedIndex == -1)
                RegionsListPicker.SelectedIndex = 0;
        }

        private async void OnClickedCancel(System.Object sender, System.EventArgs e)
        {
            // Assumes the page was pushed modally.
            await Navigation.PopModalAsync();
        }
    }
}
