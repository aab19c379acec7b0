using System;
using GeometryUtils;
using draroTec.Model.OfflineData;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StandDescriptionPage : ContentPage
    {
        public StandDescriptionPage()
        {
            InitializeComponent();
            BindingContext = App.Locator.StandDescription;
            // Only these four sections start collapsed; the address section keeps the visibility
            // set in the page markup, so it can show before any toggle.
            GeneralDataStackLayout.IsVisible = false;
            StoreysListView.IsVisible = false;
            SpeciesListView.IsVisible = false;
            CuesListView.IsVisible = false;
        }

        /// <summary>
        /// Fills the shared view model from a map query result; the page also binds to it, so the
        /// other page instances see the same data.
        /// </summary>
        public void CreateStandDescription(Result featureInfoResult)
        {
            App.Locator.StandDescription.CreateStandDescription(featureInfoResult);

            // The item sources are rebound after every load rather than once in the constructor,
            // so the lists pick up whatever collections the view model holds after this load.
            BindableLayout.SetItemsSource(StoreysListView, App.Locator.StandDescription.ArodStoreys);
            BindableLayout.SetItemsSource(SpeciesListView, App.Locator.StandDescription.StoreySpecies);
            BindableLayout.SetItemsSource(CuesListView, App.Locator.StandDescription.ArodCues);
        }
  
        public void CreateStandDescription(BelmetecDownloadedSubarea offlineStandDescription)
        {
            App.Locator.StandDescription.CreateStandDescription(offlineStandDescription);

            BindableLayout.SetItemsSource(StoreysListView, App.Locator.StandDescription.ArodStoreys);
            BindableLayout.SetItemsSource(SpeciesListView, App.Locator.StandDescription.StoreySpecies);
            BindableLayout.SetItemsSource(CuesListView, App.Locator.StandDescription.ArodCues);
        }

        /// <summary>
        /// Each button flips its section's visibility, so a second tap hides what the first showed.
        /// </summary>
        private void StoreysButton_OnClicked(object sender, EventArgs e)
        {
            StoreysListView.IsVisible = !StoreysListView.IsVisible;
        }

        private void SpeciesButton_OnClicked(object sender, EventArgs e)
        {
            SpeciesListView.IsVisible = !SpeciesListView.IsVisible;
        }

        private void CuesButton_OnClicked(object sender, EventArgs e)
        {
            CuesListView.IsVisible = !CuesListView.IsVisible;
        }
        
        private void AddressButton_OnClicked(object sender, EventArgs e)
        {
            AddressStackLayout.IsVisible = !AddressStackLayout.IsVisible;
        }

        private void GeneralDataButton_OnClicked(object sender, EventArgs e)
        {
            GeneralDataStackLayout.IsVisible = !GeneralDataStackLayout.IsVisible;
        }

    }
}
