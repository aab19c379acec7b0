using System;

using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.PointsAndRoutes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointsAndRoutesPage : TabbedPage
    {
        public PointsAndRoutesPage()
        {
            InitializeComponent();

            App.Locator.PointsAndRoutes.Navigation = Navigation;
            BindingContext = App.Locator.PointsAndRoutes;

            // Unsubscribing first keeps this page's handler attached at most once to the shared
            // view model.
            App.Locator.PointsAndRoutes.PointUpdateNeeded -= OnPointUpdateNeeded;
            App.Locator.PointsAndRoutes.PointUpdateNeeded += OnPointUpdateNeeded;

            App.Locator.PointsAndRoutes.RouteUpdateNeeded -= OnRouteUpdateNeeded;
            App.Locator.PointsAndRoutes.RouteUpdateNeeded += OnRouteUpdateNeeded;

            App.Locator.PointsAndRoutes.SelectTab -= PointsAndRoutes_SelectTab;
            App.Locator.PointsAndRoutes.SelectTab += PointsAndRoutes_SelectTab;

            PointsListView.ItemsSource = App.Locator.PointsAndRoutes.Points;
            RoutesListView.ItemsSource = App.Locator.PointsAndRoutes.Routes;

            // Tab titles are set in code, so they are reassigned here when the language changes.
            App.Locator.Map.LanguageChanged += delegate
            {
                LabelTitle.Text = AppResources.PointsAndRoutes;
                PointsPage.Title = AppResources.Points;
                RoutesPage.Title = AppResources.Routes;
                App.Locator.PointsAndRoutes.RefreshPointsProperty();
                App.Locator.PointsAndRoutes.RefreshRoutesProperty();
            };
        }

        void PointsAndRoutes_SelectTab(object sender, int e)
        {
            // e is an index into Children; a value outside the tab count throws.
            CurrentPage = Children[e];
        }

        void OnPointUpdateNeeded(object sender, EventArgs e)
        {
            RefreshPointsListView();
        }

        void RefreshPointsListView()
        {
            // Clearing ItemsSource before reassigning the same collection makes the ListView
            // rebuild its rows. Assigning the same reference again would not redraw rows whose
            // items changed in place.
            PointsListView.ItemsSource = null;
            PointsListView.ItemsSource = App.Locator.PointsAndRoutes.Points;
        }

        void OnRouteUpdateNeeded(object sender, EventArgs e)
        {
            RefreshRoutesListView();
        }

        void RefreshRoutesListView()
        {
            RoutesListView.ItemsSource = null;
            RoutesListView.ItemsSource = App.Locator.PointsAndRoutes.Routes;
        }

        async void OnPointDeleteClicked(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert(
                AppResources.Question, 
                AppResources.DeletePointsQuestion, 
                AppResources.Yes, 
                AppResources.No);
            // Delete runs only after the user confirms; the command takes no parameter.
            if (answer)
                App.Locator.PointsAndRoutes.PointDeleteClicked.Execute(null);
        }

        async void OnRouteDeleteClicked(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert(
                AppResources.Question,
                AppResources.DeleteRoutesQuestion,
                AppResources.Yes,
                AppResources.No);
            if (answer)
                App.Locator.PointsAndRoutes.RouteDeleteClicked.Execute(null);
        }

        void OnPointSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // SelectedItem is reset to null below so the same row can be tapped again. That reset
            // raises this event again with null, which the type check skips.
            if (args.SelectedItem is BelmetecPoint item)
            {
                item.Selected = !item.Selected;
                App.Locator.PointsAndRoutes.RefreshPointsProperty();
                RefreshPointsListView();
            }
            ((ListView)sender).SelectedItem = null;
        }

        void OnSwitchPointToggled(object sender, ToggledEventArgs e)
        {
            // The switch's new on/off state is the command parameter.
            App.Locator.PointsAndRoutes.ShowAllPointsCommand.Execute(e.Value);
        }

        void OnRouteSelected(object sender, SelectedItemChangedEventArgs args)
        {
            if (args.SelectedItem is BelmetecRoute item)
            {
                item.Selected = !item.Selected;
                App.Locator.PointsAndRoutes.RefreshRoutesProperty();
                RefreshRoutesListView();
            }
            ((ListView)sender).SelectedItem = null;
        }

        void OnSwitchRouteToggled(object sender, ToggledEventArgs e)
        {
            App.Locator.PointsAndRoutes.ShowAllRoutesCommand.Execute(e.Value);
        }

        protected override void OnAppearing()
        {
            // The lists are rebuilt on every reappearance to show changes made on other screens.
            RefreshPointsListView();
            RefreshRoutesListView();

            base.OnAppearing();
        }
    }
}
