using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using draroTec.Views.PointsAndRoutes;
using draroTec.Views.Measure;
using draroTec.ViewModel.Map;
using draroTec.Views.StandDescription;
using draroTec.Views.Popups;
using draroTec.Model.MasterMenu;
using draroTec.Services;
using draroTec.ViewModel;
using draroTec.Model;
using Rg.Plugins.Popup.Services;
using CommunityToolkit.Mvvm.DependencyInjection;
using draroTec.Services.Wms;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.UI.Forms;
using draroTec.Views.Identify;
using Mapsui;
using Mapsui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using draroTec.Services.Utilities;
using NetTopologySuite.Geometries;
using Mapsui.Projections;
using draroTec.Resources.Localization;

namespace draroTec.Views
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        /// <summary>
        /// Stays null if no IGeometryHelpersService is registered; the offline stand description
        /// path calls it without a null check.
        /// </summary>
        private readonly IGeometryHelpersService _geometryHelpersService;
        private readonly IWmsService _wmsService;

        /// <summary>
        /// Last single-finger screen position from TouchMove. It stays null until the first move,
        /// so touch end and fling do nothing before any drag.
        /// </summary>
        private MPoint _moveEndScreenPoint;
        /// <summary>
        /// True while a measure vertex is being dragged. Tap handling reads it to decide whether a
        /// vertex tap opens the point menu or ends the edit.
        /// </summary>
        private bool _editingPoint;
        /// <summary>
        /// Vertex being dragged. TouchMove replaces it with a new PointFeature at every step, so
        /// the view model always gets the point it drew last.
        /// </summary>
        private PointFeature _pointToMove;

        public MapPage()
        {
            try
            {
                InitializeComponent();

                App.Locator.Map.Navigation = Navigation;
                BindingContext = App.Locator.Map;

                _wmsService = Ioc.Default.GetService<IWmsService>();
                _geometryHelpersService = Ioc.Default.GetService<IGeometryHelpersService>();

                // These subscriptions are never removed, so this page must not be built more than
                // once against the same view model.
                App.Locator.Map.MapOfflineViewModel.OfflineModeOn += Map_OfflineModeOn;
                App.Locator.Map.MapOfflineViewModel.OfflineModeOff += Map_OfflineModeOff;
                App.Locator.Map.MapWmsViewModel.WmsConnectedChanged += (_, message) =>
                {
                    // Message is trimmed before the check, so a message of only whitespace raises
                    // no alert. A null message throws inside the handler.
                    if (!string.IsNullOrEmpty(message.Trim()))
                    {
                        DisplayAlert(AppResources.Error, message, "OK");
                    }
                };

                // Labels with text set in code do not follow bindings, so they are reset here
                // whenever the language changes.
                App.Locator.Map.LanguageChanged += (_, _) =>
                {
                    MeasureDistanceLabel.Text = AppResources.MeasureResult;
                    DistanceLabel.Text = AppResources.Distance;
                    MeasureAreaLabel.Text = AppResources.MeasureResult;
                    BlockLabel.Text = AppResources.Block;
                };
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        /// <summary>
        /// async void, so an exception from StartRegisteringRoute is not caught here.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Starts route recording once on return from the settings page. AfterSettings is
            // cleared afterwards, so a later OnAppearing does not start it again.
            if (App.Locator.Map.MapRouteViewModel.AfterSettings && !App.Locator.Map.IsRouteRegistering)
            {
                var gpsSucceeded = await App.Locator.Map.MapRouteViewModel.StartRegisteringRoute();
                if (!gpsSucceeded)
                {
                    // Recording could not start, so the menu item is deselected to keep it from
                    // showing recording as active.
                    App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
                }

                App.Locator.Map.MapRouteViewModel.AfterSettings = false;
            }
        }

        /// <summary>
        /// Always returns true, which stops the default back navigation. The exit question then
        /// runs later on the main thread.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                string question = AppResources.ExitAppQuestion;
                if (App.Locator.Map.IsRouteRegistering)
                {
                    question = AppResources.ExitAppQuestionRoute;
                }

                var result = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(AppResources.Question,
                    question,
                    AppResources.Yes, AppResources.No);

                if (result)
                {
                    // Route recording is ended without awaiting it. CloseMainWindow runs at once,
                    // so this work may not finish.
                    _ = App.Locator.Map.MapRouteViewModel.EndRegisteringRoute(false);
                    System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
                }
            });

            return true;
        }

        /// <summary>
        /// isFromMenu tells whether the change came from the menu switch. The toast is shown only
        /// when it did not.
        /// </summary>
        private void Map_OfflineModeOff(object sender, bool isFromMenu)
        {
            var menuItem = App.Locator.MasterMenu.MasterMenuItems.FirstOrDefault(x => x.IsOfflineModeElement);
            if (menuItem is null)
                return;

            // Both branches clear the switch and set the icon. Only this one also shows the online
            // toast.
            if (!App.Locator.Map.IsOffline && !isFromMenu && menuItem.IsSwitchToggled)
            {
                menuItem.IsSwitchToggled = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    OfflineModeToolbarItem.Source = "offlinemode_off.png";
                    MessageService.ShortAlert(AppResources.AppIsOnline);
                });
            }
            else
            {
                menuItem.IsSwitchToggled = false;
                Device.BeginInvokeOnMainThread(() =>
                    OfflineModeToolbarItem.Source = "offlinemode_off.png");
            }
        }

        private void Map_OfflineModeOn(object sender, bool isFromMenu)
        {
            var menuItem = App.Locator.MasterMenu.MasterMenuItems.FirstOrDefault(x => x.IsOfflineModeElement);
            if (menuItem is null)
                return;

            // Mirrors Map_OfflineModeOff. Here the toast is shown off the main thread, while the
            // icon change is marshalled onto it.
            if (App.Locator.Map.IsOffline && !isFromMenu && !menuItem.IsSwitchToggled)
            {
                menuItem.IsSwitchToggled = true;
                Device.BeginInvokeOnMainThread(() => OfflineModeToolbarItem.Source = "offlinemode.png");
                MessageService.ShortAlert(AppResources.AppIsOffline);
            }
            else
            {
                menuItem.IsSwitchToggled = true;
                Device.BeginInvokeOnMainThread(() => OfflineModeToolbarItem.Source = "offlinemode.png");
            }
        }

        /// <summary>
        /// Must run before the map takes taps, because the click handlers read
        /// App.Locator.Map.MapControl and the state restored here.
        /// </summary>
        public async Task CreateMap(Uri uri)
        {
            MapControl.UseDoubleTap = true;
            App.Locator.Map.MapControl = MapControl;
            await App.Locator.Map.MapStateViewModel.RestoreMapState(uri);

            ConnectMapClickedEvent();
            // Removing the handler before adding it keeps repeated calls from stacking duplicate
            // SizeChanged handlers.
            MapControl.SizeChanged -= MapControlSizeChanged;
            MapControl.SizeChanged += MapControlSizeChanged;
        }

        public async Task ShowTutorial()
        {
            // Uses a dedicated "tutorial" shared store. Any non-empty stored value counts as
            // already shown.
            string tutorial = Preferences.Get("tutorial", string.Empty, "tutorial");

            if (string.IsNullOrEmpty(tutorial))
            {
                // The flag is saved before the page is pushed, so the tutorial shows once even if
                // navigation fails.
                Preferences.Set("tutorial", "visited", "tutorial");

                var tutorialPage = new TutorialPage();
                await Navigation.PushAsync(tutorialPage);
            }
        }

        private void ConnectMapClickedEvent()
        {
            // Removing each handler before adding it makes this method safe to call again after
            // DisconnectMapClickedEvent.
            MapControl.MapClicked -= MapControlMapClicked;
            MapControl.MapClicked += MapControlMapClicked;
            MapControl.TouchMove -= MapControl_TouchMove;
            MapControl.TouchMove += MapControl_TouchMove;
            MapControl.TouchStarted -= MapControl_TouchStarted;
            MapControl.TouchStarted += MapControl_TouchStarted;
            MapControl.TouchEnded -= MapControl_TouchEnded;
            MapControl.TouchEnded += MapControl_TouchEnded;
            MapControl.Fling -= MapControl_Fling;
            MapControl.Fling += MapControl_Fling;
        }

        /// <summary>
        /// A touch end unlocks pan and zoom, but a fling does not.
        /// </summary>
        private void MapControl_TouchEnded(object sender, Mapsui.UI.TouchedEventArgs e)
        {
            MapControl_TouchEnded_Fling(true);
        }

        private void MapControl_Fling(object sender, Mapsui.UI.SwipedEventArgs e)
        {
            MapControl_TouchEnded_Fling(false);
        }

        private void MapControl_TouchEnded_Fling(bool unlockMapGestures)
        {
            // Nothing happens unless a single-finger move has been seen. _moveEndScreenPoint is
            // never reset, so a later touch reuses the last position.
            if (_moveEndScreenPoint != null)
            {
                var moveEndPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(_moveEndScreenPoint);
                if (App.Locator.Map.MeasureAreaActive)
                {
                    // The final move passes false, which commits the vertex; TouchMove passes true
                    // for in-progress moves. Area clears the flag before the call, while distance
                    // clears it after.
                    if (_editingPoint && _pointToMove != null)
                    {
                        _editingPoint = false;
                        App.Locator.Map.MapMeasureViewModel.MoveMeasurePoint(_pointToMove, moveEndPoint, false);
                        _pointToMove = null;
                    }

                    if (unlockMapGestures)
                        UnlockMapGestures();
                }
                else if (App.Locator.Map.MeasureDistanceActive)
                {
                    if (_editingPoint && _pointToMove != null)
                    {
                        App.Locator.Map.MapMeasureViewModel.MoveMeasureDistancePoint(_pointToMove, moveEndPoint, false);
                        _editingPoint = false;
                        _pointToMove = null;
                    }

                    if (unlockMapGestures)
                        UnlockMapGestures();
                }
            }
        }
        /// <summary>
        /// Locking pan and zoom keeps a vertex drag from moving the map.
        /// </summary>
        private void LockMapGestures()
        {
            MapControl.PanLock = true;
            MapControl.ZoomLock = true;
        }

        private void UnlockMapGestures()
        {
            MapControl.PanLock = false;
            MapControl.ZoomLock = false;
        }

        private void MapControl_TouchStarted(object sender, Mapsui.UI.TouchedEventArgs e)
        {
            if (e.ScreenPoints.Count == 1)
            {
                var screenPoint = e.ScreenPoints[0];
                // The converted point is not used here.
                var startPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(screenPoint);
            }
        }

        private void MapControl_TouchMove(object sender, Mapsui.UI.TouchedEventArgs e)
        {
            if (e.ScreenPoints.Count == 1)
            {
                // Only single-finger moves are tracked, so pinch gestures never move a vertex.
                _moveEndScreenPoint = e.ScreenPoints[0];
                if (_editingPoint && _pointToMove != null)
                {
                    if (App.Locator.Map.MeasureAreaActive)
                    {
                        var moveEndPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(_moveEndScreenPoint);

                        // The order matters. A temporary point is added at the new spot, the
                        // vertex moves there, the tracked point is replaced, and then the previous
                        // temporary point is deleted, so only one ghost point remains.
                        App.Locator.Map.MapMeasureViewModel.AddMoveMeasureAreaPoint(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.MoveMeasurePoint(_pointToMove, moveEndPoint, true);
                        _pointToMove = new PointFeature(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.DeletePreviousPoint();
                    }
                    else if (App.Locator.Map.MeasureDistanceActive)
                    {
                        var moveEndPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(_moveEndScreenPoint);

                        App.Locator.Map.MapMeasureViewModel.AddMoveMeasureDistancePoint(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.MoveMeasureDistancePoint(_pointToMove, moveEndPoint, true);
                        _pointToMove = new PointFeature(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.DeletePreviousMeasureDistancePoint();
                    }
                }
            }
        }

        private void DisconnectMapClickedEvent()
        {
            MapControl.MapClicked -= MapControlMapClicked;
        }

        /// <summary>
        /// async void event handler. The catch keeps exceptions from reaching the UI thread. A tap
        /// goes to the first active mode, checked in this order: stand description, identify,
        /// navigation, coordinates, distance, area, then feature menus.
        /// </summary>
        private async void MapControlMapClicked(object sender, Mapsui.UI.Forms.MapClickedEventArgs e)
        {
            try
            {
                // A double tap only zooms in and skips all mode handling.
                if (e.NumOfTaps == 2)
                {
                    App.Locator.Map.ZoomIn.Execute(null);
                }
                else
                {
                    var clickedPoint = e.Point.ToMapsui();
                    if (App.Locator.Map.StandDescriptionActive)
                    {
                        // Further taps are detached while the lookup runs so a lookup cannot run
                        // twice. They are reattached only on the "no subarea" path here; other
                        // paths leave that to code elsewhere.
                        DisconnectMapClickedEvent();

                        App.Locator.Map.MapSearchViewModel.ClearSearchLayer();
                        if (App.Locator.Map.IsOffline)
                        {
                            Device.BeginInvokeOnMainThread(() => App.Locator.Map.MapActivityIndicatorViewModel.StartActivityIndicator());
                            var offlineStandDescription = await App.Database.GetClickedDownloadedSubarea(clickedPoint);
                            if (offlineStandDescription != null)
                            {
                                var standDescriptionPage = GetStandDescriptionPage();
                                standDescriptionPage.CreateStandDescription(offlineStandDescription);
                                // The geometry is looked up by the address that
                                // CreateStandDescription stores on the StandDescription view
                                // model, so this call must come after it.
                                var subareaGeometry =
                                    await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, true, App.Locator.StandDescription.GetForestType);
                                if (subareaGeometry != null)
                                    _geometryHelpersService.AddSubareaGraphicToMap(subareaGeometry);
                                ShowStandDescriptionPage(standDescriptionPage);
                            }
                            else
                            {
                                await DisplayAlert("", AppResources.NoLPSubarea, "OK");
                                ConnectMapClickedEvent();
                            }
                            Device.BeginInvokeOnMainThread(() => App.Locator.Map.MapActivityIndicatorViewModel.StopActivityIndicator());
                        }
                        else
                        {
                            RequestOnlineStandDescription(clickedPoint.MRect);
                        }
                    }
                    else if (App.Locator.Map.IdentifyActive)
                    {
                        // Identify needs a network connection. Without one, taps stay connected so
                        // the user can try again.
                        if (!App.Locator.Map.IsOnline())
                        {
                            await DisplayAlert("", AppResources.IdentifyRequiresInternet, "OK");
                        }
                        else
                        {
                            DisconnectMapClickedEvent();
                            App.Locator.Map.MapIdentifyShowCoordinatesViewModel.AddIdentifyPoint(clickedPoint);
                            RequestIdentify(clickedPoint);
                        }
                    }
                    else if (App.Locator.Map.NavigationActive)
                    {
                        if (!App.Locator.Map.BlockNavigationPoint)
                            await App.Locator.Map.MapNavigationViewModel.StartNavigating(clickedPoint);
                    }
                    else if (App.Locator.Map.ShowCoordinatesActive)
                    {
                        // On Android, a system font scale above 1.5 would overflow one row, so the
                        // coordinate bar grows from 50 to 70 and wraps.
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            if (FontService.GetSystemFontScale() > 1.5)
                            {
                                ShowCoordinatesFlexLayout.HeightRequest = 70;
                                ShowCoordinatesFlexLayout.Wrap = FlexWrap.Wrap;
                            }
                            else
                            {
                                ShowCoordinatesFlexLayout.HeightRequest = 50;
                                ShowCoordinatesFlexLayout.Wrap = FlexWrap.NoWrap;
                            }
                        }
                        App.Locator.Map.MapIdentifyShowCoordinatesViewModel.AddShowCoordinatesPoint(clickedPoint);
                        // Map coordinates are spherical mercator, converted to degrees. Rounding
                        // to 6 decimals keeps about 0.1 m. Example: 21.0122287 becomes
                        // "21.012229", with a dot under any culture.
                        var pointLonLat = SphericalMercator.ToLonLat(clickedPoint.X, clickedPoint.Y).ToMPoint();
                        App.Locator.Map.ShowCoordinatesPoint = pointLonLat;
                        App.Locator.Map.CoordinateX = Math.Round(pointLonLat.X, 6).ToString(CultureInfo.InvariantCulture);
                        App.Locator.Map.CoordinateY = Math.Round(pointLonLat.Y, 6).ToString(CultureInfo.InvariantCulture);
                    }
                    else if (App.Locator.Map.MeasureDistanceActive)
                    {
                        var featureClicked =
                            App.Locator.Map.MapMeasureViewModel.MeasureDistanceVertexClicked(clickedPoint);

                        // Tapping a vertex while not editing opens the delete/edit/insert menu.
                        // Otherwise a tap ends an edit or adds a point.
                        if (featureClicked != null && !_editingPoint)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.DeletePoint);
                            listActionList.Add(AppResources.EditPoint);
                            listActionList.Add(AppResources.InsertPoint);

                            int popupCount = 0;
                            PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                            // This handler is added to the shared Popped event and never removed,
                            // so one is added for every menu opened. popupCount makes it act only
                            // on the second pop it sees.
                            PopupNavigation.Instance.Popped += (_, _) =>
                                {
                                    if (popupCount == 1)
                                    {
                                        _editingPoint = false;
                                        App.Locator.Map.MapMeasureViewModel.RefreshMeasureDistance(true);
                                    }
                                    popupCount++;
                                };
                            await PopupNavigation.Instance.PushAsync(newPopupPage, true);

                            // Runs only after PushAsync returns, which can be before the user
                            // picks an option.
                            App.Locator.Map.MapMeasureViewModel.SelectMeasureDistancePoint(featureClicked, true);
                        }
                        else
                        {
                            if (_editingPoint)
                            {
                                _editingPoint = false;
                                App.Locator.Map.MapMeasureViewModel.RefreshMeasureDistance(false);
                            }
                            else
                                App.Locator.Map.MapMeasureViewModel.RefreshMeasureDistance(clickedPoint);
                        }
                    }
                    else if (App.Locator.Map.MeasureAreaActive)
                    {
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            if (FontService.GetSystemFontScale() > 1.5)
                            {
                                MeasureAreasFlexLayout.HeightRequest = 70;
                                MeasureAreasFlexLayout.Wrap = FlexWrap.Wrap;
                            }
                            else
                            {
                                MeasureAreasFlexLayout.HeightRequest = 50;
                                MeasureAreasFlexLayout.Wrap = FlexWrap.NoWrap;
                            }
                        }

                        // Uses e.Point.ToMapsui() again instead of clickedPoint. The value is the
                        // same.
                        var featureClicked =
                            App.Locator.Map.MapMeasureViewModel.MeasureAreaVertexClicked(e.Point.ToMapsui());


                        if (featureClicked != null && !_editingPoint)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.DeletePoint);
                            listActionList.Add(AppResources.EditPoint);
                            listActionList.Add(AppResources.InsertPoint);

                            int popupCount = 0;
                            PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                            PopupNavigation.Instance.Popped += (_, _) =>
                                {
                                    if (popupCount == 1)
                                    {
                                        _editingPoint = false;
                                        App.Locator.Map.MapMeasureViewModel.RefreshMeasureArea(true);
                                    }

                                    popupCount++;
                                };
                            await PopupNavigation.Instance.PushAsync(newPopupPage, true);

                            App.Locator.Map.MapMeasureViewModel.SelectMeasureAreaPoint(featureClicked, true);
                        }
                        else
                        {
                            if (_editingPoint)
                            {
                                _editingPoint = false;
                                App.Locator.Map.MapMeasureViewModel.RefreshMeasureArea(false);
                            }
                            else
                                App.Locator.Map.MapMeasureViewModel.RefreshMeasureArea(e.Point.ToMapsui());
                        }
                    }
                    else
                    {
                        // Feature checks go in priority order: saved point, my location, route,
                        // search hit, then shapefile point. Points, routes and search hits return
                        // early, but the my-location menu does not.
                        var feature = App.Locator.Map.MapPointViewModel.PointFeatureClicked(clickedPoint);
                        if (feature != null)
                        {
                            // Despite its name, this holds lon/lat degrees. FindPoint is given
                            // degrees, while FindRoute gets the mercator point.
                            var mercatorPoint = SphericalMercator.ToLonLat(clickedPoint.X, clickedPoint.Y).ToMPoint();

                            var foundPoint = App.Locator.PointsAndRoutes.FindPoint(mercatorPoint);
                            if (foundPoint != null)
                            {
                                var listActionList = new List<string>();
                                listActionList.Add(AppResources.NavigateTo);
                                listActionList.Add(AppResources.EditPoint);
                                listActionList.Add(AppResources.DeletePoint);
                                listActionList.Add(AppResources.EditPhotos);
                                listActionList.Add(AppResources.SharePoint);

                                int popupCount = 0;
                                PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                                PopupNavigation.Instance.Popped += (_, _) =>
                                {
                                    if (popupCount == 1) RefreshOnStart();
                                    popupCount++;
                                };
                                await PopupNavigation.Instance.PushAsync(newPopupPage, true);
                            }

                            return;
                        }
                        feature = App.Locator.Map.MapLocationViewModel.MyLocationFeatureClicked(clickedPoint);
                        if (feature != null)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.SavePoint);

                            int popupCount = 0;
                            PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                            PopupNavigation.Instance.Popped += (_, _) =>
                            {
                                if (popupCount == 1) RefreshOnStart();
                                popupCount++;
                            };
                            await PopupNavigation.Instance.PushAsync(newPopupPage, true);
                        }
                        feature = App.Locator.Map.MapRouteViewModel.RouteFeatureClicked(clickedPoint);
                        if (feature != null)
                        {
                            var foundRoute = App.Locator.PointsAndRoutes.FindRoute(clickedPoint);
                            if (foundRoute != null)
                            {
                                var listActionList = new List<string>();
                                listActionList.Add(AppResources.NavigateTo);
                                listActionList.Add(AppResources.EditRoute);
                                listActionList.Add(AppResources.DeleteRoute);
                                listActionList.Add(AppResources.EditPhotos);
                                listActionList.Add(AppResources.ShareRoute);

                                int popupCount = 0;
                                PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                                PopupNavigation.Instance.Popped += (_, _) =>
                                {
                                    if (popupCount == 1)
                                    {
                                        RefreshOnStart();
                                    }
                                    popupCount++;
                                };
                                await PopupNavigation.Instance.PushAsync(newPopupPage, true);
                            }

                            return;
                        }

                        feature = App.Locator.Map.MapSearchViewModel.FeatureSearchClicked(clickedPoint);
                        if (feature != null)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.ClearSelection);
                            var popupPage = new PopupMenuPage(listActionList.ToArray());
                            popupPage.OptionSelected += (_, _) =>
                            {
                                App.Locator.Map.MapSearchViewModel.ClearSearchLayer();
                            };
                            await PopupNavigation.Instance.PushAsync(popupPage, true);
                            return;
                        }

                        var shpFeature = App.Locator.Map.MapShpViewModel.ShpClicked(clickedPoint);

                        // Pattern match both checks for null and captures the value, so the
                        // navigation callback uses the tapped point even after later taps.
                        if (shpFeature is { } point)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.NavigateTo);
                            var popupPage = new PopupMenuPage(listActionList.ToArray());
                            popupPage.OptionSelected += async (_, _) =>
                            {
                                await App.Locator.Map.MapNavigationViewModel.StartNavigating(point);
                            };
                            await PopupNavigation.Instance.PushAsync(popupPage, true);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                await Logger.Error(exception);
            }
        }

        private void MapControlSizeChanged(object sender, EventArgs e)
        {
            // Portrait puts the zoom icons lower, at 0.7 of the height instead of 0.5. Width and
            // height of -1 keep the control's own size in proportional layout.
            if (Height > Width)
            {
                Rectangle zoomRectangle = new Rectangle(0.95, 0.7, -1, -1);
                App.Locator.Map.ZoomIconRectangle = zoomRectangle;
            }
            else
            {
                Rectangle zoomRectangle = new Rectangle(0.95, 0.5, -1, -1);
                App.Locator.Map.ZoomIconRectangle = zoomRectangle;
            }
        }

        private StandDescriptionPage GetStandDescriptionPage()
        {
            return new StandDescriptionPage();
        }

        private IdentifyPage GetIdentifyPage()
        {
            return new IdentifyPage();
        }
    }
}
