/*
 * Builds in code a two-tab page (points, then routes) over the shared PointsAndRoutes view model:
 * each tab has a select-all button, a show-all switch, a list whose rows can be selected and
 * switched visible, and a bar of action buttons bound to view-model commands. The constructor
 * first builds the views, then attaches to the view model's update and tab events and assigns the
 * list sources. Tapping a row flips the item's Selected flag, refreshes the view model's
 * properties and rebuilds that list. Delete asks for confirmation before running its command.
 * OnAppearing and the update events rebuild both lists by resetting ItemsSource.
 */
using System;

using draroTec.Controls;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.PointsAndRoutes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointsAndRoutesPage : TabbedPage
    {
        /// <summary>
        /// These view fields are null until InitializeComponent fills them, and the handlers, the
        /// row templates and the language callback all read them afterwards.
        /// </summary>
        private Label LabelTitle;
        private ContentPage PointsPage;
        private DisablingButton ButtonSelectAllPoints;
        private ListView PointsListView;
        private ContentPage RoutesPage;
        private DisablingButton ButtonSelectAllRoutes;
        private ListView RoutesListView;

        /// <summary>
        /// The order matters: the views must exist before ItemsSource is assigned and before any
        /// view-model event can reach a handler that touches them.
        /// </summary>
        public PointsAndRoutesPage()
        {
            // This is the page's own builder below, not generated XAML code, so every field used
            // after it is assigned here.
            InitializeComponent();

            // The view model is shared, so it keeps the Navigation of the most recently
            // constructed page.
            App.Locator.PointsAndRoutes.Navigation = Navigation;
            // Every string path in the SetBinding calls resolves against this object, including
            // the row template's command binding through the list's BindingContext.
            BindingContext = App.Locator.PointsAndRoutes;

            // Unsubscribing first keeps this page's handler attached at most once to the shared
            // view model.
            App.Locator.PointsAndRoutes.PointUpdateNeeded -= OnPointUpdateNeeded;
            App.Locator.PointsAndRoutes.PointUpdateNeeded += OnPointUpdateNeeded;

            App.Locator.PointsAndRoutes.RouteUpdateNeeded -= OnRouteUpdateNeeded;
            App.Locator.PointsAndRoutes.RouteUpdateNeeded += OnRouteUpdateNeeded;

            App.Locator.PointsAndRoutes.SelectTab -= PointsAndRoutes_SelectTab;
            // SelectTab carries an int, which PointsAndRoutes_SelectTab uses as a tab index.
            App.Locator.PointsAndRoutes.SelectTab += PointsAndRoutes_SelectTab;

            // ItemsSource is assigned directly, not bound, which is why the refresh methods can
            // rebuild rows by clearing and reassigning it.
            PointsListView.ItemsSource = App.Locator.PointsAndRoutes.Points;
            RoutesListView.ItemsSource = App.Locator.PointsAndRoutes.Routes;

            // Tab titles are set in code, so they are reassigned here when the language changes.
            App.Locator.Map.LanguageChanged += delegate
            {
                // These texts were read from AppResources once in InitializeComponent, so they
                // keep the old language until reassigned here.
                LabelTitle.Text = AppResources.PointsAndRoutes;
                PointsPage.Title = AppResources.Points;
                RoutesPage.Title = AppResources.Routes;
                // The view model's point and route properties are refreshed too, in the same way
                // as after a row's selection changes.
                App.Locator.PointsAndRoutes.RefreshPointsProperty();
                App.Locator.PointsAndRoutes.RefreshRoutesProperty();
            };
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

        /// <summary>
        /// Children holds PointsPage at 0 and RoutesPage at 1, in the order InitializeComponent
        /// adds them, so 0 shows points and 1 shows routes.
        /// </summary>
        void PointsAndRoutes_SelectTab(object sender, int e)
        {
            // e is an index into Children; a value outside the tab count throws.
            CurrentPage = Children[e];
        }

        /// <summary>
        /// Raised by the view model through PointUpdateNeeded; the handler only rebuilds the rows
        /// from the current Points collection.
        /// </summary>
        void OnPointUpdateNeeded(object sender, EventArgs e)
        {
            RefreshPointsListView();
        }

        /// <summary>
        /// Called from the update event, from a row tap and from OnAppearing; the collection itself
        /// is never replaced here, only re-read.
        /// </summary>
        void RefreshPointsListView()
        {
            // Clearing ItemsSource before reassigning the same collection makes the ListView
            // rebuild its rows. Assigning the same reference again would not redraw rows whose
            // items changed in place.
            PointsListView.ItemsSource = null;
            PointsListView.ItemsSource = App.Locator.PointsAndRoutes.Points;
        }

        /// <summary>
        /// Route counterpart of OnPointUpdateNeeded, raised through RouteUpdateNeeded.
        /// </summary>
        void OnRouteUpdateNeeded(object sender, EventArgs e)
        {
            RefreshRoutesListView();
        }

        void RefreshRoutesListView()
        {
            // Same null-then-reassign step as for points, so rows of routes changed in place are
            // drawn again.
            RoutesListView.ItemsSource = null;
            RoutesListView.ItemsSource = App.Locator.PointsAndRoutes.Routes;
        }

        /// <summary>
        /// The delete button uses Clicked rather than a bound command so the page can show the
        /// confirmation dialog before deleting anything.
        /// </summary>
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
            // The question text is the routes variant; the flow matches the point deletion above.
            bool answer = await DisplayAlert(
                AppResources.Question,
                AppResources.DeleteRoutesQuestion,
                AppResources.Yes,
                AppResources.No);
            // Only Yes runs the command; No leaves the routes and their selection as they were.
            if (answer)
                App.Locator.PointsAndRoutes.RouteDeleteClicked.Execute(null);
        }

        void OnPointSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // SelectedItem is reset to null below so the same row can be tapped again. That reset
            // raises this event again with null, which the type check skips.
            if (args.SelectedItem is BelmetecPoint item)
            {
                // Toggling means a second tap on the same row deselects it: false becomes true,
                // then true becomes false again.
                item.Selected = !item.Selected;
                // The view model is updated first, and the rebuild that follows redraws the row
                // with its Selected-bound background.
                App.Locator.PointsAndRoutes.RefreshPointsProperty();
                RefreshPointsListView();
            }
            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// Toggled fires whenever IsToggled changes, so a ShowAllPoints change arriving through the
        /// binding also runs this command with the new value.
        /// </summary>
        void OnSwitchPointToggled(object sender, ToggledEventArgs e)
        {
            // The switch's new on/off state is the command parameter.
            App.Locator.PointsAndRoutes.ShowAllPointsCommand.Execute(e.Value);
        }

        void OnRouteSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Same toggle as for points; the null raised by the reset below fails this type check
            // and is skipped.
            if (args.SelectedItem is BelmetecRoute item)
            {
                item.Selected = !item.Selected;
                // View-model refresh precedes the list rebuild, in the same order as for points.
                App.Locator.PointsAndRoutes.RefreshRoutesProperty();
                RefreshRoutesListView();
            }
            ((ListView)sender).SelectedItem = null;
        }

        void OnSwitchRouteToggled(object sender, ToggledEventArgs e)
        {
            // The routes switch passes its new state the same way as the points switch.
            App.Locator.PointsAndRoutes.ShowAllRoutesCommand.Execute(e.Value);
        }

        protected override void OnAppearing()
        {
            // The lists are rebuilt on every reappearance to show changes made on other screens.
            RefreshPointsListView();
            RefreshRoutesListView();

            // The base call comes after both rebuilds, so anything hooked to appearing sees the
            // fresh rows.
            base.OnAppearing();
        }

        /// <summary>
        /// Builds one list row per call, so each cell gets its own views and bindings.
        /// </summary>
        private object LoadPointItemTemplate()
        {
            // A fresh ViewCell and fresh views are made on each call, since the ListView asks the
            // template for a new cell per row.
            ViewCell viewCell = new ViewCell();

            StackLayout rowLayout = new StackLayout
            {
                Padding = new Thickness(5.0, 0.0, 15.0, 0.0),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Row background follows the Selected flag through a converter, so a selected row
            // gets its highlight without code in the page.
            rowLayout.SetBinding(VisualElement.BackgroundColorProperty,
                new Binding("Selected", converter: (IValueConverter)FindResource("BoolToBackgroundColorConverter")));
            // The whole row is one accessible element named after the point, so its children
            // are not read out separately.
            AutomationProperties.SetIsInAccessibleTree(rowLayout, true);
            // The bound Name updates the accessible name whenever the point is renamed, with no
            // rebuild of the cell.
            rowLayout.SetBinding(AutomationProperties.NameProperty, new Binding("Name"));

            StackLayout textLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center
            };

            Label nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            textLayout.Children.Add(nameLabel);

            Label descriptionLabel = new Label();
            // The italic description line is shown only when IsDescriptionVisible is true, not
            // based on Description being empty.
            descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDescriptionVisible"));
            descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));
            // FindResource returns object, so each cast requires the resource to hold that type; a
            // differently typed value throws InvalidCastException when the cell is built.
            descriptionLabel.FontSize = (double)FindResource("ListViewFontSizeSmaller");
            descriptionLabel.FontAttributes = FontAttributes.Italic;
            descriptionLabel.TextColor = (Color)FindResource("BelmetecDarkOrange");
            textLayout.Children.Add(descriptionLabel);

            rowLayout.Children.Add(textLayout);

            StackLayout switchLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            AutomationProperties.SetIsInAccessibleTree(switchLayout, true);
            // PointSwitchDescription supplies the spoken text for the switch area; the switch
            // itself is removed from the tree below.
            switchLayout.SetBinding(AutomationProperties.NameProperty, new Binding("PointSwitchDescription"));
            // Extra padding applies only on iOS; other platforms keep the default spacing.
            if (Device.RuntimePlatform == Device.iOS)
            {
                // Left 5, top 5, right 20 and bottom 10 pad the switch area on iOS only.
                switchLayout.Padding = new Thickness(5.0, 5.0, 20.0, 10.0);
            }

            Image photoImage = new Image
            {
                Source = ImageSource.FromFile("aparat.png"),
                HeightRequest = 30.0,
                WidthRequest = 30.0,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // The camera icon shows only when HasPhotos is true; the switch stays in place
            // either way.
            photoImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPhotos"));
            switchLayout.Children.Add(photoImage);

            Switch visibleSwitch = new Switch();
            // The switch itself is hidden from accessibility so screen readers announce the
            // surrounding layout once, named by PointSwitchDescription, instead of a bare
            // unnamed toggle.
            AutomationProperties.SetIsInAccessibleTree(visibleSwitch, false);
            // IsToggled binds two-way by default, so flipping the switch writes the point's
            // Visible flag without any handler in the page.
            visibleSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Visible"));
            visibleSwitch.HorizontalOptions = LayoutOptions.EndAndExpand;
            visibleSwitch.VerticalOptions = LayoutOptions.CenterAndExpand;
            switchLayout.Children.Add(visibleSwitch);

            rowLayout.Children.Add(switchLayout);
            viewCell.View = rowLayout;
            return viewCell;
        }

        /// <summary>
        /// Builds one route row per call: name and description, length and duration, a tappable
        /// colour sample that runs the list's PickColorCommand, and the photo marker with the
        /// visibility switch.
        /// </summary>
        private object LoadRouteItemTemplate()
        {
            var viewCell = new ViewCell();

            var rowLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(5, 0, 15, 0)
            };
            // Row background follows the item's Selected flag through a converter from the
            // resources.
            rowLayout.SetBinding(VisualElement.BackgroundColorProperty,
                new Binding("Selected", converter: (IValueConverter)FindResource("BoolToBackgroundColorConverter")));
            // The whole row is exposed to screen readers under the route name, so the labels
            // inside do not each need to be read.
            AutomationProperties.SetIsInAccessibleTree(rowLayout, true);
            rowLayout.SetBinding(AutomationProperties.NameProperty, new Binding("Name"));

            var infoLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center
            };

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            infoLayout.Children.Add(nameLabel);

            var descriptionLabel = new Label();
            // The description label is hidden when the route has no description, so empty rows
            // keep no gap.
            descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDescriptionVisible"));
            descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));
            descriptionLabel.FontSize = (double)FindResource("ListViewFontSizeSmaller");
            descriptionLabel.FontAttributes = FontAttributes.Italic;
            descriptionLabel.TextColor = (Color)FindResource("BelmetecDarkOrange");
            infoLayout.Children.Add(descriptionLabel);

            var statsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            // The length and duration icons are image buttons with no command; tapping them
            // does nothing.
            statsLayout.Children.Add(new ImageButton
            {
                Aspect = Aspect.Fill,
                WidthRequest = 28,
                HeightRequest = 28,
                Source = "length.png",
                BackgroundColor = Color.Transparent
            });

            // Length and Duration are bound as they stand; any formatting comes from those
            // properties, not from the label.
            var lengthLabel = new Label { TextColor = Color.Red };
            lengthLabel.SetBinding(Label.TextProperty, new Binding("Length"));
            statsLayout.Children.Add(lengthLabel);

            statsLayout.Children.Add(new ImageButton
            {
                Aspect = Aspect.Fill,
                WidthRequest = 28,
                HeightRequest = 28,
                Source = "duration.png",
                BackgroundColor = Color.Transparent
            });

            var durationLabel = new Label { TextColor = Color.Red };
            durationLabel.SetBinding(Label.TextProperty, new Binding("Duration"));
            statsLayout.Children.Add(durationLabel);

            infoLayout.Children.Add(statsLayout);

            // The whole frame is the tap target, so tapping the text or the colour bar both open
            // the colour picker.
            var colorFrame = new Frame
            {
                CornerRadius = 5,
                BackgroundColor = (Color)FindResource("BoxViewColor"),
                Padding = new Thickness(5)
            };

            var pickColorTap = new TapGestureRecognizer();
            // The command lives on the list's binding context, not on the row item, so the
            // binding reaches it through the list view named "RoutesListView"; the tapped
            // route itself is passed as the parameter.
            pickColorTap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.PickColorCommand", source: RoutesListView));
            // The path "." binds the row's own BindingContext, which is the route, so the command
            // receives the tapped route.
            pickColorTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            colorFrame.GestureRecognizers.Add(pickColorTap);

            var colorLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = (Color)FindResource("BoxViewColor")
            };

            colorLayout.Children.Add(new Label
            {
                TextColor = (Color)FindResource("BelmetecBlueDarker"),
                Text = AppResources.ChangeColor,
                FontAttributes = FontAttributes.Italic,
                BackgroundColor = (Color)FindResource("BoxViewColor")
            });

            // A 100 by 10 bar with rounded corners; only its colour comes from the route.
            var colorBox = new BoxView
            {
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 10,
                WidthRequest = 100,
                CornerRadius = new CornerRadius(5)
            };
            // The colour sample shows the route colour as a Xamarin.Forms colour, so it
            // updates with the route when the picker changes it.
            colorBox.SetBinding(BoxView.ColorProperty, new Binding("RouteColorAsXamarinFormsColor"));
            colorLayout.Children.Add(colorBox);

            colorFrame.Content = colorLayout;
            infoLayout.Children.Add(colorFrame);
            rowLayout.Children.Add(infoLayout);

            var switchLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // The switch area is read with its own description, while the switch itself is
            // hidden from the accessibility tree so it is not announced twice.
            AutomationProperties.SetIsInAccessibleTree(switchLayout, true);
            switchLayout.SetBinding(AutomationProperties.NameProperty, new Binding("RouteSwitchDescription"));
            // On iOS only, extra right padding keeps the switch away from the cell edge.
            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the switch area gets 20 units of right padding, matching the header
                // switch padding set in InitializeComponent.
                switchLayout.Padding = new Thickness(0, 0, 20, 0);
            }

            var photosImage = new Image
            {
                Source = "aparat.png",
                HeightRequest = 30,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // The camera marker appears only for routes that have photos.
            photosImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPhotos"));
            switchLayout.Children.Add(photosImage);

            // The photo marker is added before this switch, so a hidden marker never shifts the
            // switch's order in the layout.
            var visibleSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            AutomationProperties.SetIsInAccessibleTree(visibleSwitch, false);
            // Toggling the switch writes back to the route's Visible flag, which shows or
            // hides the route on the map.
            visibleSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Visible"));
            switchLayout.Children.Add(visibleSwitch);

            rowLayout.Children.Add(switchLayout);

            // As with points, a new cell is returned on each call, so no views are shared between
            // rows.
            viewCell.View = rowLayout;
            return viewCell;
        }

        /// <summary>
        /// Resolves a resource the way XAML lookup would: the page's Resources first, then
        /// application resources. A key found nowhere makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private object FindResource(string key)
        {
            // A null page dictionary is skipped instead of queried, so lookup falls through to the
            // application resources.
            if (Resources != null && Resources.TryGetValue(key, out object value))
            {
                return value;
            }

            // When the page has no entry for the key, the application dictionary is used; its
            // indexer throws for a key found in neither place.
            return Application.Current.Resources[key];
        }
    }
}
