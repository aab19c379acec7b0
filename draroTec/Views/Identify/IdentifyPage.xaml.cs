/*
 * Shows identify results on a tabbed page whose three sections (administrative division list,
 * forest division list and thematic data panel) are shown or hidden with buttons. The selected tab
 * and each section's visibility are saved to static App fields when the page disappears and
 * restored when it appears again. Result data goes to the shared Identify view model from
 * App.Locator, which is also the binding context.
 */
using System;
using System.Collections.Generic;
using draroTec.Resources.Localization;
using draroTec.ViewModel.Wms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GeometryUtils;
using draroTec.Model.Identify;

namespace draroTec.Views.Identify
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IdentifyPage : TabbedPage
    {
        public IdentifyPage()
        {
            BindingContext = App.Locator.Identify;
            InitializeComponent();
            // Defaults used until a saved state is restored: these two sections start hidden,
            // while the administrative list keeps its XAML visibility.
            ForestDivisionListView.IsVisible = false;
            ThematicDataStackLayout.IsVisible = false;
        }

        public void RefreshIdentify(Result[] featureInfoResults, IDictionary<string, FeatureInfo> wmsFeatureInfos)
        {
            // ReSharper disable once PossibleNullReferenceException
            App.Locator.Identify.PrepareIdentifyCollections(featureInfoResults, wmsFeatureInfos);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reopens the tab saved in OnDisappearing; the index must be within Children.
            CurrentPage = Children[App.SelectedIdentifyPageIndex];

            // ReSharper disable once PossibleNullReferenceException
            if (!App.Locator.Identify.FirstRequest)
            {
                // Skipped on the first request so the constructor defaults stand; FirstRequest is
                // then cleared, so every later appearance restores the saved visibility.
                AdministrativeDivisionListView.IsVisible = App.IdentifyAdministrativeDivisionListViewVisible;
                ForestDivisionListView.IsVisible = App.IdentifyForestDivisionListViewVisible;
                ThematicDataStackLayout.IsVisible = App.IdentifyThematicDataStackLayoutVisible;
            }

            // ReSharper disable once PossibleNullReferenceException
            if (App.Locator.Identify.FirstRequest) App.Locator.Identify.FirstRequest = false;
        }

        protected override void OnDisappearing()
        {
            var index = Children.IndexOf(CurrentPage);
            App.SelectedIdentifyPageIndex = index;

            App.IdentifyAdministrativeDivisionListViewVisible = AdministrativeDivisionListView.IsVisible;
            App.IdentifyForestDivisionListViewVisible = ForestDivisionListView.IsVisible;
            App.IdentifyThematicDataStackLayoutVisible = ThematicDataStackLayout.IsVisible;

            base.OnDisappearing();
        }

        /// <summary>
        /// Each button handler flips one section's visibility, and OnDisappearing keeps that state
        /// for the next visit.
        /// </summary>
        private void AdministrativeDivisionButton_OnClicked(object sender, EventArgs e)
        {
            AdministrativeDivisionListView.IsVisible = !AdministrativeDivisionListView.IsVisible;
        }

        private void ForestDivisionButton_OnClicked(object sender, EventArgs e)
        {
            ForestDivisionListView.IsVisible = !ForestDivisionListView.IsVisible;
        }

        private void ThematicDataButton_OnClicked(object sender, EventArgs e)
        {
            ThematicDataStackLayout.IsVisible = !ThematicDataStackLayout.IsVisible;
        }
    }
}
