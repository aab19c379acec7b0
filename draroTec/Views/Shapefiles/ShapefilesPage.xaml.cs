/*
 * Code-behind for a Xamarin.Forms page that lists shapefiles from the shared App.Locator.Shapefile
 * view model and turns taps into alerts or view-model calls. Deletion runs the view model's
 * command only after the user confirms.
 */
using draroTec.Model.Shapefile;
using draroTec.Resources.Localization;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Shapefiles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShapefilesPage : ContentPage
    {
        public ShapefilesPage()
        {
            InitializeComponent();

            // Hands this page's navigation to the shared view model so it can navigate from here.
            App.Locator.Shapefile.Navigation = Navigation;
            BindingContext = App.Locator.Shapefile;
            ShapefilesListView.ItemsSource = App.Locator.Shapefile.Shapefiles;
        }

        private async void OnShpDeleteClicked(object sender, EventArgs e)
        {
            var answer = await DisplayAlert(AppResources.Question, AppResources.DeleteShpQuestion, AppResources.Yes, AppResources.No);

            if (answer)
            {
                // The command gets a null parameter, so the view model decides what is deleted.
                App.Locator.Shapefile.ShpDeleteClicked.Execute(null);
                await DisplayAlert(AppResources.Information, AppResources.DataDeleted, "OK");
            }
        }
        private async void OnFileNotExistsClicked(object sender, EventArgs e)
        {
            await DisplayAlert(AppResources.Warning, AppResources.ShpFileNotExists, "OK");
        }

        /// <summary>
        /// Changes the select property of the record on the list
        /// </summary>
        private void OnShapefileSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var selectedItem = args.SelectedItem as BelmetecShp;
            // The item is null when the selection is cleared, including when the reset below fires
            // this handler again.
            if (selectedItem != null)
            {
                // Each tap flips the flag, so tapping a row twice unselects it.
                selectedItem.Selected = !selectedItem.Selected;
                App.Locator.Shapefile.RefreshShapefileProperties();
            }
            ((ListView)sender).SelectedItem = null;
        }
    }
}
