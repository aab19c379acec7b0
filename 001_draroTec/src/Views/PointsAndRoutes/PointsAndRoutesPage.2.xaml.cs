using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using draroTec.Model;
using draroTec.ViewModels.PointsAndRoutes;
using draroTec.Model.DatabaseItems;
using draroTec.Controls;
using draroTec.Utils;
using draroTec.Resources.Localization;

namespace draroTec.Views.PointsAndRoutes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointsAndRoutesPage : TabbedPage
    {
        private Label LabelTitle;
        private ContentPage PointsPage;
        private DisablingButton ButtonSelectAllPoints;
        private ListView PointsListView;
        private ContentPage RoutesPage;
        private DisablingButton ButtonSelectAllRoutes;
        private ListView RoutesListView;

        public PointsAndRoutesPage ()
        {
			InitializeComponent ();
        }

        /// <summary>
        /// The page is built in code, so every binding path names a property of the view model set
        /// as BindingContext.
        /// </summary>
        private void InitializeComponent()
        {
            ImageButton CreateActionButton(string source, string name)
            {
                var button = new ImageButton
                {
                    Source = source,
                    WidthRequest = 48d,
                    BackgroundColor = Color.Transparent
                };
                AutomationProperties.SetIsInAccessibleTree(button, true);
                AutomationProperties.SetName(button, name);
                return button;
            }

            Thickness switchPadding = Device.RuntimePlatform == Device.iOS
                ? new Thickness(0, 0, 20, 0)
                : new Thickness(0);

            AutomationProperties.SetIsInAccessibleTree(this, true);
            AutomationProperties.SetName(this, AppResources.PointsAndRoutesPage);

            LabelTitle = new Label
            {
                Text = AppResources.PointsAndRoutes,
                Style = (Style)Application.Current.Resources["TitleStyle"]
            };
            NavigationPage.SetTitleView(this, LabelTitle);

            var importItem = new ToolbarItem { IconImageSource = "plus.png" };
            importItem.SetBinding(MenuItem.CommandProperty, "PointOrRouteImportClicked");
            AutomationProperties.SetIsInAccessibleTree(importItem, true);
            AutomationProperties.SetName(importItem, AppResources.Import);
            ToolbarItems.Add(importItem);

            // Points tab
            PointsPage = new ContentPage
            {
                IconImageSource = "points.png",
                Title = AppResources.Points
            };

            var pointsContent = new StackLayout();

            var pointsHeader = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(5d, 10d, 20d, 0d),
                VerticalOptions = LayoutOptions.Center
            };
            pointsHeader.SetBinding(IsVisibleProperty, "IsPointPanelVisible");

            ButtonSelectAllPoints = new DisablingButton();
            ButtonSelectAllPoints.SetBinding(Button.TextProperty, "SelectAllPointsText");
            ButtonSelectAllPoints.SetBinding(Button.CommandProperty, "SelectAllPointsClicked");
            pointsHeader.Children.Add(ButtonSelectAllPoints);

            var pointsSwitchLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = switchPadding
            };
            AutomationProperties.SetIsInAccessibleTree(pointsSwitchLayout, true);
            AutomationProperties.SetName(pointsSwitchLayout, AppResources.TurnOnOrOffPoints);

            var pointsSwitch = new Switch
            {
                Scale = 1.2,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            AutomationProperties.SetIsInAccessibleTree(pointsSwitch, false);
            pointsSwitch.SetBinding(Switch.IsToggledProperty, "ShowAllPoints");
            pointsSwitch.Toggled += OnSwitchPointToggled;
            pointsSwitchLayout.Children.Add(pointsSwitch);
            pointsHeader.Children.Add(pointsSwitchLayout);
            pointsContent.Children.Add(pointsHeader);

            pointsContent.Children.Add(new BoxView
            {
                HeightRequest = 1d,
                Color = (Color)Application.Current.Resources["BelmetecLightBlue"]
            });

            PointsListView = new ListView { HasUnevenRows = true };
            PointsListView.ItemSelected += OnPointSelected;
            AutomationProperties.SetIsInAccessibleTree(PointsListView, false);
            AutomationProperties.SetName(PointsListView, AppResources.PointsList);
            PointsListView.ItemTemplate = new DataTemplate(LoadPointItemTemplate);
            pointsContent.Children.Add(PointsListView);

            var pointsActions = new FlexLayout
            {
                JustifyContent = FlexJustify.SpaceEvenly,
                Padding = new Thickness(10d)
            };

            var pointShowButton = CreateActionButton("show.png", AppResources.Zoom);
            pointShowButton.SetBinding(ImageButton.CommandProperty, "PointShowClicked");
            pointShowButton.SetBinding(IsEnabledProperty, "IsPointSelected");
            pointsActions.Children.Add(pointShowButton);

            var pointEditButton = CreateActionButton("edit.png", AppResources.Edit);
            pointEditButton.SetBinding(ImageButton.CommandProperty, "PointEditClicked");
            pointEditButton.SetBinding(IsEnabledProperty, "IsPointSelected");
            pointsActions.Children.Add(pointEditButton);

            var pointPhotosButton = CreateActionButton("aparat.png", AppResources.EditPhotos);
            pointPhotosButton.SetBinding(ImageButton.CommandProperty, "PointEditPhotosClicked");
            pointPhotosButton.SetBinding(IsEnabledProperty, "IsPointSelected");
            pointsActions.Children.Add(pointPhotosButton);

            var pointDeleteButton = CreateActionButton("kosz.png", AppResources.Delete);
            pointDeleteButton.Clicked += OnPointDeleteClicked;
            pointDeleteButton.SetBinding(IsEnabledProperty, "ArePointsSelected");
            pointsActions.Children.Add(pointDeleteButton);

            var pointSendButton = CreateActionButton("share.png", AppResources.Send);
            pointSendButton.SetBinding(ImageButton.CommandProperty, "PointSendClicked");
            pointSendButton.SetBinding(IsEnabledProperty, "ArePointsSelected");
            pointsActions.Children.Add(pointSendButton);

            pointsContent.Children.Add(pointsActions);
            PointsPage.Content = pointsContent;
            Children.Add(PointsPage);

            // Routes tab
            RoutesPage = new ContentPage
            {
                IconImageSource = "routes.png",
                Title = AppResources.Routes
            };

            var routesContent = new StackLayout();

            var routesHeader = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(5d, 10d, 20d, 0d)
            };
            routesHeader.SetBinding(IsVisibleProperty, "IsRoutePanelVisible");

            ButtonSelectAllRoutes = new DisablingButton();
            ButtonSelectAllRoutes.SetBinding(Button.TextProperty, "SelectAllRoutesText");
            ButtonSelectAllRoutes.SetBinding(Button.CommandProperty, "SelectAllRoutesClicked");
            routesHeader.Children.Add(ButtonSelectAllRoutes);

            var routesSwitchLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = switchPadding
            };
            AutomationProperties.SetIsInAccessibleTree(routesSwitchLayout, true);
            AutomationProperties.SetName(routesSwitchLayout, AppResources.TurnOnOrOffRoutes);

            var routesSwitch = new Switch
            {
                Scale = 1.2,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            AutomationProperties.SetIsInAccessibleTree(routesSwitch, false);
            routesSwitch.SetBinding(Switch.IsToggledProperty, "ShowAllRoutes");
            routesSwitch.Toggled += OnSwitchRouteToggled;
            routesSwitchLayout.Children.Add(routesSwitch);
            routesHeader.Children.Add(routesSwitchLayout);
            routesContent.Children.Add(routesHeader);

            routesContent.Children.Add(new BoxView
            {
                HeightRequest = 1d,
                Color = (Color)Application.Current.Resources["BelmetecLightBlue"]
            });

            RoutesListView = new ListView { HasUnevenRows = true };
            RoutesListView.ItemSelected += OnRouteSelected;
            AutomationProperties.SetIsInAccessibleTree(RoutesListView, false);
            AutomationProperties.SetName(RoutesListView, AppResources.RoutesList);
            RoutesListView.ItemTemplate = new DataTemplate(LoadRouteItemTemplate);
            routesContent.Children.Add(RoutesListView);

            var routesActions = new FlexLayout
            {
                JustifyContent = FlexJustify.SpaceEvenly,
                Padding = new Thickness(10d)
            };

            var routeShowButton = CreateActionButton("show.png", AppResources.Zoom);
            routeShowButton.SetBinding(ImageButton.CommandProperty, "RouteShowClicked");
            routeShowButton.SetBinding(IsEnabledProperty, "IsRouteSelected");
            routesActions.Children.Add(routeShowButton);

            var routeEditButton = CreateActionButton("edit.png", AppResources.Edit);
            routeEditButton.SetBinding(ImageButton.CommandProperty, "RouteEditClicked");
            routeEditButton.SetBinding(IsEnabledProperty, "IsRouteSelected");
            routesActions.Children.Add(routeEditButton);

            var routePhotosButton = CreateActionButton("aparat.png", AppResources.EditPhotos);
            routePhotosButton.SetBinding(ImageButton.CommandProperty, "RouteEditPhotosClicked");
            routePhotosButton.SetBinding(IsEnabledProperty, "IsRouteSelected");
            routesActions.Children.Add(routePhotosButton);

            var routeDeleteButton = CreateActionButton("kosz.png", AppResources.Delete);
            routeDeleteButton.HeightRequest = 48d;
            routeDeleteButton.Clicked += OnRouteDeleteClicked;
            routeDeleteButton.SetBinding(IsEnabledProperty, "AreRoutesSelected");
            routesActions.Children.Add(routeDeleteButton);

            var routeSendButton = CreateActionButton("share.png", AppResources.Send);
            routeSendButton.SetBinding(ImageButton.CommandProperty, "RouteSendClicked");
            routeSendButton.SetBinding(IsEnabledProperty, "AreRoutesSelected");
            routesActions.Children.Add(routeSendButton);

            routesContent.Children.Add(routesActions);
            RoutesPage.Content = routesContent;
            Children.Add(RoutesPage);
        }

        void OnPointSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is BPoint point)
            {
                if (BindingContext is PointsAndRoutesViewModel PointsAndRoutesViewModel)
                {
                    PointsAndRoutesViewModel.ShowPoint(point);
                }
            }
            // Clearing the selection lets the same row be tapped again to raise ItemSelected once
            // more; this assignment re-enters the handler with a null item, which the type test
            // skips.
            PointsListView.SelectedItem = null;
        }


        void OnRouteSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is BRoute route)
            {
                if (BindingContext is PointsAndRoutesViewModel PointsAndRoutesViewModel)
                {
                    PointsAndRoutesViewModel.ShowRoute(route);
                }
            }
            // Cleared for the same reason as the points list: a repeat tap on one route must fire
            // again, and the null re-entry is ignored.
            RoutesListView.SelectedItem = null;
        }

        public void OnSwitchPointToggled(object sender, ToggledEventArgs e)
        {
        }


        public void OnSwitchRouteToggled(object sender, ToggledEventArgs e)
        {
        }

        protected override bool OnBackButtonPressed()
        {
            if (BindingContext is PointsAndRoutesViewModel viewModel)
            {
                // With either selection panel open, back clears the check boxes instead of
                // leaving.
                if (viewModel.IsRoutePanelVisible || viewModel.IsPointPanelVisible)
                {
                    viewModel.IsCheckBoxSelectedFalse();
                }
                else
                {
                    viewModel.IsPointPanelVisible = true;
                }
            }
            // Always returning true keeps the page open; back only clears check boxes or reopens
            // the point panel.
            return true;
        }
    }
}
