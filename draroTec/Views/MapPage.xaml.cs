/*
 * Drives the main map screen: it binds to the shared map view model in App.Locator, mirrors its
 * offline, WMS and language events in the UI, and hands each tap on the Mapsui control to the
 * first active tool or, with none active, to a popup menu for the tapped feature. Single-finger
 * moves drag a measuring vertex after its edit option is chosen. Stand description and identify
 * send remote requests whose callbacks open result pages; meanwhile the tap handler is detached,
 * and it is reattached when a page opens, nothing is found or a request fails. CreateMap must run
 * first, as it connects the touch handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using draroTec.Views.PointsAndRoutes;
using GeometryUtils;
using draroTec.ViewModel.Wms;
using draroTec.ViewModel.Map;
using draroTec.Views.StandDescription;
using draroTec.Views.Popups;
using draroTec.Model.MasterMenu;
using draroTec.Services;
using draroTec.ViewModel;
using draroTec.Model;
using Rg.Plugins.Popup.Events;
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
        /// These three services are resolved once from the Xamarin.Forms DependencyService, when
        /// the class is first used, and every MapPage instance shares them. MessageService shows
        /// the short online and offline notices, and FontService supplies the system font scale
        /// used to size the coordinate and area bars.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog("D:\\draroTec\\draroTec\\Views\\MapPage.xaml.cs");
        private static readonly IMessageService MessageService = DependencyService.Get<IMessageService>();
        private static readonly IFontService FontService = DependencyService.Get<IFontService>();

        /// <summary>
        /// Both are taken from the Ioc container in the constructor. The geometry service fetches
        /// and draws a stand's subarea outline. The WMS service is asked for a service's version
        /// and GetFeatureInfo formats when an identify finds them not yet known.
        /// </summary>
        private readonly IGeometryHelpersService _geometryHelpersService;
        private readonly IWmsService _wmsService;

        /// <summary>
        /// Drag state for measuring vertices. _moveEndScreenPoint holds the last single-finger
        /// screen position seen by TouchMove and is not reset afterwards. _editingPoint is raised
        /// by StartEditingPoint and lowered when the touch ends or the next tap lands. _pointToMove
        /// is the vertex being dragged, replaced on each move by a feature at the new position.
        /// </summary>
        private MPoint _moveEndScreenPoint;
        private bool _editingPoint;
        private PointFeature _pointToMove;

        /// <summary>
        /// Everything is inside one try, so construction never throws: a failure, even in
        /// InitializeComponent, is only logged, and the subscriptions made before it stay in place.
        /// </summary>
        public MapPage()
        {
            try
            {
                InitializeComponent();

                // The view model gets this page's Navigation so it can push pages itself. The same
                // App.Locator.Map instance becomes the binding context, so XAML bindings and the
                // code below read and write one shared state.
                App.Locator.Map.Navigation = Navigation;
                BindingContext = App.Locator.Map;

                _wmsService = Ioc.Default.GetService<IWmsService>();
                _geometryHelpersService = Ioc.Default.GetService<IGeometryHelpersService>();

                // The offline handlers keep the menu's offline switch and the toolbar icon in step
                // with the mode the view model reports.
                App.Locator.Map.MapOfflineViewModel.OfflineModeOn += Map_OfflineModeOn;
                App.Locator.Map.MapOfflineViewModel.OfflineModeOff += Map_OfflineModeOff;
                App.Locator.Map.MapWmsViewModel.WmsConnectedChanged += (_, message) =>
                {
                    // A message of only spaces trims to empty and raises no alert, so only
                    // messages with visible text are shown.
                    if (!string.IsNullOrEmpty(message.Trim()))
                    {
                        DisplayAlert(AppResources.Error, message, "OK");
                    }
                };

                App.Locator.Map.LanguageChanged += (_, _) =>
                {
                    // These five labels are given their text here in code, so after a language
                    // change they are set again from AppResources; labels not listed here are not
                    // refreshed by this handler.
                    MeasureDistanceLabel.Text = AppResources.MeasureResult;
                    DistanceLabel.Text = AppResources.Distance;
                    MeasureAreaLabel.Text = AppResources.MeasureResult;
                    BlockLabel.Text = AppResources.Block;
                    NoInternetBanner.Text = AppResources.NoInternet;
                };
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Route recording starts here only while AfterSettings is set and no recording is
            // running yet. The flag is cleared whatever the GPS outcome, so later appearances do
            // not try again; a failed GPS start turns the menu's route item back off.
            if (App.Locator.Map.MapRouteViewModel.AfterSettings && !App.Locator.Map.IsRouteRegistering)
            {
                var gpsSucceeded = await App.Locator.Map.MapRouteViewModel.StartRegisteringRoute();
                if (!gpsSucceeded)
                {
                    App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
                }

                App.Locator.Map.MapRouteViewModel.AfterSettings = false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press at once. The exit question is asked
            // afterwards on the main thread, because DisplayAlert has to be awaited and this
            // override must return synchronously.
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

                // On Yes the route recording is ended without waiting for the returned task, which
                // is discarded, and the main window is closed straight away.
                if (result)
                {
                    _ = App.Locator.Map.MapRouteViewModel.EndRegisteringRoute(false);
                    System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
                }
            });

            return true;
        }

        private void Map_OfflineModeOff(object sender, bool isFromMenu)
        {
            // Nothing happens when the menu has no offline item. Both branches turn the switch and
            // icon off; the toast is added only when the app now reports online, the change did
            // not come from the menu and the switch was still on. Example: IsOffline false,
            // isFromMenu false and switch on gives the toast; the same with isFromMenu true only
            // updates the switch and icon.
            var menuItem = App.Locator.MasterMenu.MasterMenuItems.FirstOrDefault(x => x.IsOfflineModeElement);
            if (menuItem is null)
                return;

            if (!App.Locator.Map.IsOffline && !isFromMenu && menuItem.IsSwitchToggled)
            {
                menuItem.IsSwitchToggled = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Image and toast go through the main thread, so the handler works on
                    // whichever thread raised the event.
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

            // Mirror of the online case: the offline toast needs IsOffline true, a change not from
            // the menu and a switch still off. Every other case only switches the item on and sets
            // the icon. Here the toast is shown directly, not through the main thread.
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

        public async Task CreateMap(Uri uri)
        {
            // Order matters: the control goes to the view model before the saved map state is
            // restored for the given uri, and the tap and touch handlers are connected only after
            // that restore has finished. Removing the size handler before adding it keeps a single
            // subscription when CreateMap runs again.
            MapControl.UseDoubleTap = true;
            App.Locator.Map.MapControl = MapControl;
            await App.Locator.Map.MapStateViewModel.RestoreMapState(uri);

            ConnectMapClickedEvent();
            MapControl.SizeChanged -= MapControlSizeChanged;
            MapControl.SizeChanged += MapControlSizeChanged;
        }

        public async Task ShowTutorial()
        {
            // The flag is kept in the preferences shared name "tutorial" under key "tutorial", and
            // an empty value means the tutorial was never shown. It is written before the push, so
            // the tutorial opens at most once even if the push fails.
            string tutorial = Preferences.Get("tutorial", string.Empty, "tutorial");

            if (string.IsNullOrEmpty(tutorial))
            {
                Preferences.Set("tutorial", "visited", "tutorial");

                var tutorialPage = new TutorialPage();
                await Navigation.PushAsync(tutorialPage);
            }
        }

        private void ConnectMapClickedEvent()
        {
            // Each handler is removed before it is added. However often this runs (after result
            // pages, alerts and failed requests), one subscription remains; without the removal a
            // single tap would run the handler several times.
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
        /// A lifted finger ends a vertex drag and unlocks pan and zoom. A fling ends the drag the
        /// same way but passes false, which leaves the gestures locked.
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
            // Nothing runs until a single-finger move has been recorded. The last moved-to screen
            // point is turned into world coordinates. If the area or distance tool is active with
            // a drag running, the vertex move is committed with false as its last argument, and
            // the drag state is cleared.
            if (_moveEndScreenPoint != null)
            {
                var moveEndPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(_moveEndScreenPoint.X, _moveEndScreenPoint.Y);
                if (App.Locator.Map.MeasureAreaActive)
                {
                    if (_editingPoint && _pointToMove != null)
                    {
                        _editingPoint = false;
                        App.Locator.Map.MapMeasureViewModel.MoveMeasurePoint(_pointToMove, moveEndPoint, false);
                        _pointToMove = null;
                    }

                    // Gestures are unlocked whenever the tool is active and the call came from
                    // TouchEnded, even if no drag was running.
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
        /// While a vertex is dragged the map must not pan or zoom, otherwise the finger's movement
        /// would shift the map instead of the vertex.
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
                var startPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(screenPoint.X, screenPoint.Y);
            }
        }

        private void MapControl_TouchMove(object sender, Mapsui.UI.TouchedEventArgs e)
        {
            // Two-finger moves are ignored. Every single-finger move is recorded, even outside a
            // drag, so TouchEnded knows where the finger last was.
            if (e.ScreenPoints.Count == 1)
            {
                _moveEndScreenPoint = e.ScreenPoints[0];
                if (_editingPoint && _pointToMove != null)
                {
                    if (App.Locator.Map.MeasureAreaActive)
                    {
                        // Each step of a drag adds a point at the new position and moves the
                        // dragged vertex there with true as its last argument. _pointToMove then
                        // becomes a feature at that position, and the previous point is deleted.
                        // Replacing _pointToMove means the next move, and the final TouchEnded,
                        // start from where the vertex now is rather than where the drag began.
                        var moveEndPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(_moveEndScreenPoint.X, _moveEndScreenPoint.Y);

                        App.Locator.Map.MapMeasureViewModel.AddMoveMeasureAreaPoint(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.MoveMeasurePoint(_pointToMove, moveEndPoint, true);
                        _pointToMove = new PointFeature(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.DeletePreviousPoint();
                    }
                    else if (App.Locator.Map.MeasureDistanceActive)
                    {
                        // Same sequence for the distance tool, using its own add, move and delete
                        // calls.
                        var moveEndPoint = MapControl.Map.Navigator.Viewport.ScreenToWorld(_moveEndScreenPoint.X, _moveEndScreenPoint.Y);

                        App.Locator.Map.MapMeasureViewModel.AddMoveMeasureDistancePoint(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.MoveMeasureDistancePoint(_pointToMove, moveEndPoint, true);
                        _pointToMove = new PointFeature(moveEndPoint);
                        App.Locator.Map.MapMeasureViewModel.DeletePreviousMeasureDistancePoint();
                    }
                }
            }
        }

        /// <summary>
        /// Only the tap handler is removed. The touch handlers stay connected, so dragging still
        /// works while taps are ignored until ConnectMapClickedEvent runs again.
        /// </summary>
        private void DisconnectMapClickedEvent()
        {
            MapControl.MapClicked -= MapControlMapClicked;
        }

        private async void MapControlMapClicked(object sender, Mapsui.UI.Forms.MapClickedEventArgs e)
        {
            // Everything is wrapped because an exception leaving an async void event handler is
            // rethrown on the UI synchronization context and can end the app.
            try
            {
                // A double tap zooms in whatever tool is active. Otherwise the branches below are
                // tried in order and the first active tool takes the tap, so with two flags set
                // only the earlier one applies.
                if (e.NumOfTaps == 2)
                {
                    App.Locator.Map.ZoomIn.Execute(null);
                }
                else
                {
                    // clickedPoint is in map (spherical mercator) coordinates; it is converted to
                    // lon/lat only where degrees are needed.
                    var clickedPoint = e.Point.ToMapsui();
                    if (App.Locator.Map.StandDescriptionActive)
                    {
                        // The tap handler is detached first so a second tap cannot start another
                        // lookup. It is reattached when the result page opens, after the
                        // no-subarea alert, or by a request's failure path or the catch block.
                        DisconnectMapClickedEvent();

                        App.Locator.Map.MapSearchViewModel.ClearSearchLayer();
                        if (App.Locator.Map.IsOffline)
                        {
                            // Offline, the subarea is looked up in the downloaded data, and the
                            // activity indicator is started and stopped through the main thread
                            // around the lookup. A found subarea fills a new page, and its outline
                            // is fetched with true as the second argument and drawn only if one
                            // comes back. The page is then pushed.
                            Device.BeginInvokeOnMainThread(() => App.Locator.Map.MapActivityIndicatorViewModel.StartActivityIndicator());
                            var offlineStandDescription = await App.Database.GetClickedDownloadedSubarea(clickedPoint);
                            if (offlineStandDescription != null)
                            {
                                var standDescriptionPage = GetStandDescriptionPage();
                                standDescriptionPage.CreateStandDescription(offlineStandDescription);
                                var subareaGeometry =
                                    await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, true, App.Locator.StandDescription.GetForestType);
                                if (subareaGeometry != null)
                                    _geometryHelpersService.AddSubareaGraphicToMap(subareaGeometry);
                                ShowStandDescriptionPage(standDescriptionPage);
                            }
                            else
                            {
                                // No downloaded subarea lies under the tap: the user is told, and
                                // taps are reconnected right away, as no page will open.
                                await DisplayAlert("", AppResources.NoLPSubarea, "OK");
                                ConnectMapClickedEvent();
                            }
                            Device.BeginInvokeOnMainThread(() => App.Locator.Map.MapActivityIndicatorViewModel.StopActivityIndicator());
                        }
                        else
                        {
                            // Online, the tap becomes a rectangle with equal minimum and maximum
                            // corners, a single point, for the chain of remote lookups.
                            RequestOnlineStandDescription(new MRect(clickedPoint.X, clickedPoint.Y, clickedPoint.X, clickedPoint.Y));
                        }
                    }
                    else if (App.Locator.Map.IdentifyActive)
                    {
                        // Identify is refused without internet, and taps stay connected so the
                        // user can tap again once online. When online, the tapped point goes to
                        // AddIdentifyPoint and taps are detached until the identify page opens or
                        // the request fails.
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
                        // With BlockNavigationPoint set, a tap does not start navigating to a new
                        // target.
                        if (!App.Locator.Map.BlockNavigationPoint)
                            await App.Locator.Map.MapNavigationViewModel.StartNavigating(clickedPoint);
                    }
                    else if (App.Locator.Map.ShowCoordinatesActive)
                    {
                        // On Android the coordinate bar is resized on each tap to suit the system
                        // font scale: above 1.5 it gets height 70 and wraps, otherwise height 50
                        // on one line. Example: scale 1.3 gives 50 and NoWrap, and 2.0 gives 70
                        // and Wrap. Other platforms keep the XAML layout.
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
                        // The point is marked in map coordinates but shown in lon/lat, rounded to
                        // six decimals and formatted with the invariant culture so the decimal
                        // separator is always a dot. Example: 21.01222871 becomes "21.012229".
                        var pointLonLat = SphericalMercator.ToLonLat(clickedPoint.X, clickedPoint.Y).ToMPoint();
                        App.Locator.Map.ShowCoordinatesPoint = pointLonLat;
                        App.Locator.Map.CoordinateX = Math.Round(pointLonLat.X, 6).ToString(CultureInfo.InvariantCulture);
                        App.Locator.Map.CoordinateY = Math.Round(pointLonLat.Y, 6).ToString(CultureInfo.InvariantCulture);
                    }
                    else if (App.Locator.Map.MeasureDistanceActive)
                    {
                        // Tapping an existing distance vertex while no drag is running opens a
                        // vertex menu. Its delete option removes the vertex, and its edit option
                        // starts a drag through StartEditingPoint. The vertex is selected once the
                        // popup has been pushed.
                        var featureClicked =
                            App.Locator.Map.MapMeasureViewModel.MeasureDistanceVertexClicked(clickedPoint);

                        if (featureClicked != null && !_editingPoint)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.DeletePoint);
                            listActionList.Add(AppResources.EditPoint);
                            listActionList.Add(AppResources.InsertPoint);

                            PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                            newPopupPage.OptionSelected += (option, _) =>
                            {
                                if (Equals(option, AppResources.DeletePoint))
                                    App.Locator.Map.MapMeasureViewModel.DeleteMeasureVertex(featureClicked);
                                else if (Equals(option, AppResources.EditPoint))
                                    StartEditingPoint(featureClicked);
                            };
                            await PopupNavigation.Instance.PushAsync(newPopupPage, true);

                            App.Locator.Map.MapMeasureViewModel.SelectMeasureDistancePoint(featureClicked, true);
                        }
                        else
                        {
                            // Any other tap while a drag is active ends edit mode, and
                            // RefreshMeasureDistance gets false instead of a point. Otherwise the
                            // tapped point is passed on to the distance measurement.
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
                        // Same font-scale sizing as the coordinate bar, applied here to the area
                        // bar: height 70 and wrapping above scale 1.5, else height 50 on one line.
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

                        // e.Point.ToMapsui() yields the same world point as clickedPoint. The area
                        // branch then follows the distance branch: a vertex menu on an existing
                        // vertex, edit mode ended by a tap during a drag, otherwise the tap goes
                        // to the area measurement.
                        var featureClicked =
                            App.Locator.Map.MapMeasureViewModel.MeasureAreaVertexClicked(e.Point.ToMapsui());


                        if (featureClicked != null && !_editingPoint)
                        {
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.DeletePoint);
                            listActionList.Add(AppResources.EditPoint);
                            listActionList.Add(AppResources.InsertPoint);

                            PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                            newPopupPage.OptionSelected += (option, _) =>
                            {
                                if (Equals(option, AppResources.DeletePoint))
                                    App.Locator.Map.MapMeasureViewModel.DeleteMeasureAreaVertex(featureClicked);
                                else if (Equals(option, AppResources.EditPoint))
                                    StartEditingPoint(featureClicked);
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
                        // search hit, then shapefile point. Each menu shown returns early, so one
                        // tap opens one menu.
                        var feature = App.Locator.Map.MapPointViewModel.PointFeatureClicked(clickedPoint);
                        if (feature != null)
                        {
                            // FindPoint is given lon/lat degrees, while FindRoute gets the
                            // mercator point.
                            var lonLatPoint = SphericalMercator.ToLonLat(clickedPoint.X, clickedPoint.Y).ToMPoint();

                            var foundPoint = App.Locator.PointsAndRoutes.FindPoint(lonLatPoint);
                            if (foundPoint != null)
                            {
                                var listActionList = new List<string>();
                                listActionList.Add(AppResources.NavigateTo);
                                listActionList.Add(AppResources.EditPoint);
                                listActionList.Add(AppResources.DeletePoint);
                                listActionList.Add(AppResources.EditPhotos);
                                listActionList.Add(AppResources.SharePoint);

                                // Popped is a shared event of PopupNavigation that fires for any
                                // popup closing. The handler skips the first pop it sees and
                                // refreshes points and routes on the second: pop one leaves the
                                // count at 1, and pop two calls RefreshOnStart and raises the
                                // count to 2.
                                int popupCount = 0;
                                PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                                // onPopped is declared as null first so the lambda assigned to it
                                // can refer to itself when it unsubscribes. C# does not let a
                                // lambda use the variable its own declaration is initializing.
                                EventHandler<PopupNavigationEventArgs> onPopped = null;
                                onPopped = (_, _) =>
                                {
                                    if (popupCount == 1)
                                    {
                                        RefreshOnStart();
                                        // Once it has acted it leaves the shared event.
                                        PopupNavigation.Instance.Popped -= onPopped;
                                    }
                                    popupCount++;
                                };
                                PopupNavigation.Instance.Popped += onPopped;
                                newPopupPage.OptionSelected += async (option, _) =>
                                {
                                    // foundPoint holds lon/lat degrees, so it is projected back to
                                    // map coordinates before navigation, matching the points the
                                    // navigation branch passes.
                                    if (Equals(option, AppResources.NavigateTo))
                                        await App.Locator.Map.MapNavigationViewModel.StartNavigating(SphericalMercator.FromLonLat(foundPoint.X, foundPoint.Y).ToMPoint());
                                    else if (Equals(option, AppResources.EditPoint))
                                        await App.Locator.Map.MapPointViewModel.EditPoint(foundPoint);
                                    else if (Equals(option, AppResources.DeletePoint))
                                        await App.Locator.Map.MapPointViewModel.DeletePoint(foundPoint);
                                    else if (Equals(option, AppResources.EditPhotos))
                                        await App.Locator.Map.MapPointViewModel.EditPointPhotos(foundPoint);
                                    else if (Equals(option, AppResources.SharePoint))
                                        await App.Locator.Map.MapPointViewModel.SharePoint(foundPoint);
                                };
                                await PopupNavigation.Instance.PushAsync(newPopupPage, true);
                            }

                            // The return runs whether or not a saved point was found, so a tap on
                            // a point feature never reaches the route, search or shapefile checks.
                            return;
                        }
                        feature = App.Locator.Map.MapLocationViewModel.MyLocationFeatureClicked(clickedPoint);
                        if (feature != null)
                        {
                            // My location has a single option, so the handler ignores which option
                            // was chosen and saves a point at the current location. The same
                            // two-pop refresh follows.
                            var listActionList = new List<string>();
                            listActionList.Add(AppResources.SavePoint);

                            int popupCount = 0;
                            PopupMenuPage newPopupPage = new PopupMenuPage(listActionList.ToArray());
                            EventHandler<PopupNavigationEventArgs> onPopped = null;
                            onPopped = (_, _) =>
                            {
                                if (popupCount == 1)
                                {
                                    RefreshOnStart();
                                    PopupNavigation.Instance.Popped -= onPopped;
                                }
                                popupCount++;
                            };
                            PopupNavigation.Instance.Popped += onPopped;
                            newPopupPage.OptionSelected += async (_, _) => await App.Locator.Map.MapLocationViewModel.SavePointWithMyLocation();
                            await PopupNavigation.Instance.PushAsync(newPopupPage, true);
                            return;
                        }
                        feature = App.Locator.Map.MapRouteViewModel.RouteFeatureClicked(clickedPoint);
                        if (feature != null)
                        {
                            var foundRoute = App.Locator.PointsAndRoutes.FindRoute(clickedPoint);
                            // No menu opens if FindRoute matches no route, and the return below
                            // still ends the checks here.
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
                                EventHandler<PopupNavigationEventArgs> onPopped = null;
                                onPopped = (_, _) =>
                                {
                                    if (popupCount == 1)
                                    {
                                        RefreshOnStart();
                                        PopupNavigation.Instance.Popped -= onPopped;
                                    }
                                    popupCount++;
                                };
                                PopupNavigation.Instance.Popped += onPopped;
                                // The route's first point is passed as stored, without the
                                // FromLonLat projection a saved point gets.
                                newPopupPage.OptionSelected += async (option, _) =>
                                {
                                    // A route is navigated to from its first point.
                                    if (Equals(option, AppResources.NavigateTo))
                                        await App.Locator.Map.MapNavigationViewModel.StartNavigating(new MPoint(foundRoute.LinePoints[0].X, foundRoute.LinePoints[0].Y));
                                    else if (Equals(option, AppResources.EditRoute))
                                        await App.Locator.Map.MapRouteViewModel.EditRoute(foundRoute);
                                    else if (Equals(option, AppResources.DeleteRoute))
                                        await App.Locator.Map.MapRouteViewModel.DeleteRoute(foundRoute);
                                    else if (Equals(option, AppResources.EditPhotos))
                                        await App.Locator.Map.MapRouteViewModel.EditRoutePhotos(foundRoute);
                                    else if (Equals(option, AppResources.ShareRoute))
                                        await App.Locator.Map.MapRouteViewModel.ShareRoute(foundRoute);
                                };
                                await PopupNavigation.Instance.PushAsync(newPopupPage, true);
                            }

                            return;
                        }

                        feature = App.Locator.Map.MapSearchViewModel.FeatureSearchClicked(clickedPoint);
                        if (feature != null)
                        {
                            // A search hit offers only clearing the search layer. No Popped
                            // handler is added, so points and routes are not redrawn afterwards.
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

                        // The property pattern with empty braces both tests the result for null
                        // and names it point. Its only option navigates to that point as
                        // ShpClicked returned it. This is the last check, so it needs no return.
                        var shpFeature = App.Locator.Map.MapShpViewModel.ShpClicked(clickedPoint);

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
                // A tap that failed half way (a stand description lookup, say) must not leave the
                // map deaf to taps or the activity indicator running.
                ConnectMapClickedEvent();
                App.Locator.Map.MapActivityIndicatorViewModel.StopActivityIndicator();
            }
        }

        /// <summary>
        /// This uses the page's Height and Width, not the map control's. Portrait (taller than
        /// wide) puts the zoom icons at 0.95, 0.7 and landscape at 0.95, 0.5, with width and height
        /// kept at -1. Example: a 400 by 800 page gives Y 0.7, an 800 by 400 page gives 0.5, and a
        /// square page counts as landscape.
        /// </summary>
        private void MapControlSizeChanged(object sender, EventArgs e)
        {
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

        /// <summary>
        /// Redraws the saved points and routes once a point, my-location or route menu has closed,
        /// so an edit or delete chosen there shows on the map.
        /// </summary>
        private void RefreshOnStart()
        {
            App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();
            App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();
        }

        /// <summary>
        /// "Edit point" in a vertex menu: the vertex follows the finger until the touch ends, with pan
        /// and zoom locked meanwhile.
        /// </summary>
        private void StartEditingPoint(PointFeature vertex)
        {
            // The popup's option handler calls this. The drag itself starts with the next
            // single-finger TouchMove, since moves act only while both fields are set.
            _editingPoint = true;
            _pointToMove = vertex;
            LockMapGestures();
        }

        /// <summary>
        /// Switches the stand description tool on or off, as its command on the view model does.
        /// </summary>
        private void ToggleStandDescriptionVisiblity_Clicked(object sender, EventArgs e)
        {
            App.Locator.Map.StandDescription.Execute(null);
        }

        /// <summary>
        /// The area details stay open only while the area button is held down.
        /// </summary>
        private void ShowAreaLabel_OnPressed(object sender, EventArgs e)
        {
            MeasureAreaExpander.IsExpanded = true;
        }

        private void ShowAreaLabel_OnReleased(object sender, EventArgs e)
        {
            MeasureAreaExpander.IsExpanded = false;
        }

        /// <summary>
        /// The route panel's stop button turns the menu's route switch off, as the user would; the
        /// switch's command then ends and saves the recording and hides the panel.
        /// </summary>
        private void StopRouteButton_Clicked(object sender, EventArgs e)
        {
            App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
        }

        /// <summary>
        /// Runs an identify against the current map server and, once it returns results, a
        /// GetFeatureInfo on each connected WMS service; the results page opens only after every
        /// service has answered, failed or thrown. An answer with no results shows an error.
        /// </summary>
        private void RequestIdentify(MPoint point)
        {
            var identify = new ArcGISRequests("https://gis.example");
            identify.IdentifyFinished += (sender, info) =>
            {
                if (info.Results.Length > 0)
                {
                    try
                    {
                        // The view's extent, its pixel size and the tapped point's screen position
                        // are read once here, so every GetFeatureInfo request describes the same
                        // view even if the map moves while answers are awaited.
                        var extent = MapControl.Map.Navigator.Viewport.ToExtent();
                        var width = MapControl.Map.Navigator.Viewport.Width;
                        var height = MapControl.Map.Navigator.Viewport.Height;
                        var x = MapControl.Map.Navigator.Viewport.WorldToScreen(point).X;
                        var y = MapControl.Map.Navigator.Viewport.WorldToScreen(point).Y;

                        // Includes "ortofotomapa" services, which send no request; they count as answered
                        // from the start, before any answer of another service is counted, so that the
                        // counter can still reach this total.
                        var connectedServicesCount = App.Locator.Wms.WmsServices.Count(x => x.Service.Connected);
                        var connectedServicesCounter = App.Locator.Wms.WmsServices.Count(x => x.Service.Connected && x.DisplayedName.ToLowerInvariant().Contains("ortofotomapa"));

                        // Example: three connected services, one of them "ortofotomapa", give a
                        // total of 3 and a counter starting at 1. The page opens when the second
                        // of the two sent requests has answered or failed, taking the counter to
                        // 3. Answers are keyed by the service name they come back with.
                        IDictionary<string, FeatureInfo> featureInfos = new Dictionary<string, FeatureInfo>();

                        // With no connected services, or only "ortofotomapa" ones, no GetFeatureInfo
                        // callback will ever fire, so the page has to be shown here or it would never open.
                        if (connectedServicesCounter == connectedServicesCount)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                var id = GetIdentifyPage();
                                id.RefreshIdentify(info.Results, featureInfos);
                                ShowIdentifyPage(id);
                            });
                        }

                        foreach (var wmsService in App.Locator.Wms.WmsServices)
                        {
                            if (!wmsService.Service.Connected || wmsService.DisplayedName.ToLowerInvariant().Contains("ortofotomapa")) continue;

                            var getFeatureInfo = new GetFeatureInfo(null);

                            // Counting happens inside a main-thread callback, so answers arriving
                            // together are counted one at a time. The page opens when the last one
                            // brings the counter to the total.
                            getFeatureInfo.IdentifyFinished += (wmsServiceName, featureInfo) =>
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    connectedServicesCounter++;
                                    // When two services return the same name, only the first
                                    // answer is kept.
                                    if (!featureInfos.ContainsKey(wmsServiceName.ToString()))
                                        featureInfos[wmsServiceName.ToString()] = featureInfo;

                                    if (connectedServicesCount == connectedServicesCounter)
                                    {
                                        var id = GetIdentifyPage();
                                        id.RefreshIdentify(info.Results, featureInfos);
                                        ShowIdentifyPage(id);
                                    }
                                });

                            };

                            // A failed request still counts as answered, so the page opens with
                            // whatever answers have arrived instead of never opening.
                            getFeatureInfo.IdentifyFailed += (s, featureInfo) =>
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    connectedServicesCounter++;
                                    if (connectedServicesCount == connectedServicesCounter)
                                    {
                                        var id = GetIdentifyPage();
                                        id.RefreshIdentify(info.Results, featureInfos);
                                        ShowIdentifyPage(id);
                                    }
                                });
                            };

                            try
                            {
                                // Version and GetFeatureInfo formats are fetched only when unknown
                                // (an empty version or zero formats) and then stored on the
                                // service object, so later identifies reuse them. Both lookups
                                // return their results directly, so they finish before the request
                                // is built.
                                var tempWmsVersion = wmsService.Service.Version;

                                if (string.IsNullOrEmpty(tempWmsVersion))
                                {
                                    tempWmsVersion = _wmsService.GetWmsVersion(wmsService.Service.AddressWithProxyIfNeeded);
                                    wmsService.Service.Version = tempWmsVersion;
                                }

                                var tempWmsFeatureInfoFormats = wmsService.Service.FeatureInfoFormats;

                                if (tempWmsFeatureInfoFormats.Count == 0)
                                {
                                    tempWmsFeatureInfoFormats = _wmsService.GetFeatureInfoFormats(wmsService.Service.AddressWithProxyIfNeeded);
                                    wmsService.Service.FeatureInfoFormats = tempWmsFeatureInfoFormats;
                                }

                                // The request asks in EPSG:3857 with the current view as its box.
                                // Layers are the service's connected sub-layers, trimmed and
                                // comma-joined: " roads" and "rivers " become "roads,rivers".
                                // Screen position and view size are cut to whole pixels, so x
                                // 120.8 is sent as 120.
                                getFeatureInfo.Request(wmsService.DisplayedName,
                                    wmsService.Service.AddressWithProxyIfNeeded,
                                    tempWmsVersion,
                                    tempWmsFeatureInfoFormats,
                                    "EPSG:3857",
                                    string.Join(",", wmsService.Where(x => x.Connected).Select(x => x.InnerName.Trim())),
                                    extent.MinX,
                                    extent.MinY,
                                    extent.MaxX,
                                    extent.MaxY,
                                    (int)x,
                                    (int)y,
                                    (int)width,
                                    (int)height);
                            }
                            catch (Exception e)
                            {
                                // If preparing the request throws, the service counts as answered,
                                // so the page can still open with the other services' results.
                                Logger.Error(e);
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    connectedServicesCounter++;
                                    if (connectedServicesCount == connectedServicesCounter)
                                    {
                                        var id = GetIdentifyPage();
                                        id.RefreshIdentify(info.Results, featureInfos);
                                        ShowIdentifyPage(id);
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // This handles a failure while setting up the WMS part: taps are
                        // reconnected, an error is shown and the running flag is cleared, all on
                        // the main thread.
                        Logger.Error(e);

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            ConnectMapClickedEvent();
                            await DisplayAlert(AppResources.Error, AppResources.IdentifyError, "OK");
                            App.Locator.Map.IdentifyRunning = false;
                        });
                    }
                }
                else
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // An identify with no results sends no WMS requests and opens no page. The
                        // user sees the same error and can tap again.
                        ConnectMapClickedEvent();
                        await DisplayAlert(AppResources.Error, AppResources.IdentifyError, "OK");
                        App.Locator.Map.IdentifyRunning = false;
                    });
            };
            identify.IdentifyFailed += (sender, message) =>
            {
                // A failed identify only clears the flag, reconnects taps and logs. No alert is
                // shown, and the call is not queued to the main thread.
                App.Locator.Map.IdentifyRunning = false;
                ConnectMapClickedEvent();
                Logger.Error(new Exception("IdentifyFailed"), message);
            };

            // The map server address comes from the current map's name, and all handlers above are
            // attached before the request is sent below, so no answer arrives unhandled.
            var url = CreateUrlForIdentify();

            var mRect = new MRect(point.X, point.Y, point.X, point.Y);

            // Example: a point at (1000, 2000) gives a zero-size box. When the address contains
            // "turystyczna", the box is grown by 100 map units on every side, to (900, 1900) and
            // (1100, 2100).
            if (url.Contains("turystyczna")) mRect = mRect.Grow(100, 100);

            identify.Identify(url, 2, null, mRect,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
                false, 102100, App.GetDeviceInfo());

            // The flag is cleared again in ShowIdentifyPage, on an answer with no results or on the failure paths.
            App.Locator.Map.IdentifyRunning = true;
        }

        /// <summary>
        /// Clears the identify flag, awaits the push of the results page and only then reconnects
        /// taps, so the map ignores taps while the page is being shown.
        /// </summary>
        private async void ShowIdentifyPage(IdentifyPage identifyPage)
        {
            App.Locator.Map.IdentifyRunning = false;
            await Navigation.PushAsync(identifyPage);

            ConnectMapClickedEvent();
        }

        /// <summary>
        /// Same for stand description: taps come back only after the page has been pushed, while
        /// StandDescriptionRunning is cleared by the request callbacks instead.
        /// </summary>
        private async void ShowStandDescriptionPage(StandDescriptionPage standDescriptionPage)
        {
            await Navigation.PushAsync(standDescriptionPage);

            ConnectMapClickedEvent();
        }

        private string CreateUrlForIdentify()
        {
            // The map's name serves as the server address; a name with neither segment below is
            // used as is. A "/tile" segment and everything after it is cut. A "/wmsserver" segment
            // is cut too, and "rest/" is then inserted 7 characters after "arcgis", just past its
            // slash. Matching ignores case, but the cut keeps the original casing. When both
            // segments occur, the second cut wins. Example:
            // ".../arcgis/services/A/MapServer/WMSServer" becomes
            // ".../arcgis/rest/services/A/MapServer".
            var index = App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant().IndexOf("/tile", StringComparison.Ordinal);
            var url = App.Locator.Map.CurrentBelmetecMap.Name;
            if (index > -1)
            {
                url = App.Locator.Map.CurrentBelmetecMap.Name.Remove(index);
            }

            index = App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant().IndexOf("/wmsserver", StringComparison.Ordinal);
            if (index > -1)
            {
                url = App.Locator.Map.CurrentBelmetecMap.Name.Remove(index);
                url = url.Insert(url.IndexOf("arcgis", StringComparison.Ordinal) + 7, "rest/");
            }

            return url;
        }

        /// <summary>
        /// Looks the tapped area up in three remote services in turn. The second is asked only when
        /// the first returns no results, and the third only when the second returns none. The first
        /// result found fills a new stand description page. StandDescriptionRunning is raised after
        /// each request is sent and lowered when its answer or failure arrives.
        /// </summary>
        private void RequestOnlineStandDescription(MRect clickedRect)
        {
            var identify = new ArcGISRequests("https://gis.example");
            identify.IdentifyFinished += (sender, info) =>
            {
                App.Locator.Map.StandDescriptionRunning = false;
                // Only the first result is used. The page is created and filled on the main
                // thread, and its outline is fetched with false as the second argument, unlike the
                // offline path.
                if (info.Results.Length > 0)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            var standDescriptionPage = GetStandDescriptionPage();
                            standDescriptionPage.CreateStandDescription(info.Results[0]);
                            var geometry = await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, false, App.Locator.StandDescription.GetForestType);
                            // Here a missing outline is reported as an error before the page
                            // opens. The two fallback services open their pages without an alert
                            // in that case.
                            if (geometry == null) await DisplayAlert(AppResources.Error, AppResources.GeometryError, "OK");
                            else _geometryHelpersService.AddSubareaGraphicToMap(geometry);
                            ShowStandDescriptionPage(standDescriptionPage);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);

                            // The alert is queued behind the current main-thread work, so taps are
                            // reconnected before it appears.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert(AppResources.Error, AppResources.StandDescError, "OK");
                            });

                            ConnectMapClickedEvent();
                        }
                    });

                    return;
                }

                // The first service gave no result, so the same tap area is sent to the second
                // service.
                var identifyLnpModel = new ArcGISRequests("https://gis.example");
                identifyLnpModel.IdentifyFinished += (sender2, info2) =>
                {
                    App.Locator.Map.StandDescriptionRunning = false;
                    if (info2.Results.Length > 0)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                                var standDescriptionPage = GetStandDescriptionPage();
                                standDescriptionPage.CreateStandDescription(info2.Results[0]);
                                var geometry = await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, false, App.Locator.StandDescription.GetForestType);
                                if (geometry != null) _geometryHelpersService.AddSubareaGraphicToMap(geometry);
                                ShowStandDescriptionPage(standDescriptionPage);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e);

                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await DisplayAlert(AppResources.Error, AppResources.StandDescError, "OK");
                                });

                                ConnectMapClickedEvent();
                            }
                        });

                        return;
                    }

                    // Still nothing, so the third and last service is tried.
                    var identifyDiagnSubarea = new ArcGISRequests("https://gis.example");
                    identifyDiagnSubarea.IdentifyFinished += (sender3, info3) =>
                    {
                        App.Locator.Map.StandDescriptionRunning = false;
                        if (info3.Results.Length > 0)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                try
                                {
                                    var standDescriptionPage = GetStandDescriptionPage();
                                    standDescriptionPage.CreateStandDescription(info3.Results[0]);
                                    var geometry = await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, false, App.Locator.StandDescription.GetForestType);
                                    if (geometry != null) _geometryHelpersService.AddSubareaGraphicToMap(geometry);
                                    ShowStandDescriptionPage(standDescriptionPage);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error(e);

                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        await DisplayAlert(AppResources.Error, AppResources.StandDescError, "OK");
                                    });

                                    ConnectMapClickedEvent();
                                }
                            });
                        }
                        else
                        {
                            // None of the three services returned a result: the user is told no
                            // subarea was found, and taps are reconnected.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert("", AppResources.NoSubarea, "OK");
                            });

                            ConnectMapClickedEvent();
                        }
                    };
                    identifyDiagnSubarea.IdentifyFailed += (sender3, message3) =>
                    {
                        App.Locator.Map.StandDescriptionRunning = false;
                        ConnectMapClickedEvent();
                        Logger.Error(new Exception("IdentifyFailed"), message3);
                    };

                    identifyDiagnSubarea.Identify("https://gis.example/arcgis/rest/services/Mobile/Opis_taksacyjny_98_draroTec/MapServer", 2, new[] { "0" }, clickedRect,
                        App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
                        App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
                        App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
                        true, 102100, App.GetDeviceInfo());

                    // The flag is raised again for each request in the chain after it is sent,
                    // since the previous callback lowered it on arrival.
                    App.Locator.Map.StandDescriptionRunning = true;

                };

                // Like the final fallback, these failure handlers reconnect the map click handler, so
                // another place can be tapped.
                identifyLnpModel.IdentifyFailed += (sender2, message2) =>
                {
                    App.Locator.Map.StandDescriptionRunning = false;
                    ConnectMapClickedEvent();
                    Logger.Error(new Exception("IdentifyFailed"), message2);
                };

                identifyLnpModel.Identify("https://gis.example/arcgis/rest/services/Mobile/Opis_taksacyjny_lnp_draroTec/MapServer", 2, new[] { "0" }, clickedRect,
                    App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
                    App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
                    App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
                    true, 102100, App.GetDeviceInfo());

                App.Locator.Map.StandDescriptionRunning = true;
            };

            // A failure of the first service ends the chain, and the fallback services are never
            // asked.
            identify.IdentifyFailed += (sender, message) =>
            {
                App.Locator.Map.StandDescriptionRunning = false;
                ConnectMapClickedEvent();
                Logger.Error(new Exception("IdentifyFailed"), message);
            };

            // The first request is sent only after all its handlers are attached, so its answer
            // cannot arrive unhandled. The fallbacks are created and sent from inside its
            // callback.
            identify.Identify("https://gis.example/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer", 2, new[] { "0" }, clickedRect,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
                true, 102100, App.GetDeviceInfo());

            App.Locator.Map.StandDescriptionRunning = true;
        }

        /// <summary>
        /// Each call builds a new page instance; nothing is reused between results.
        /// </summary>
        private StandDescriptionPage GetStandDescriptionPage()
        {
            return new StandDescriptionPage();
        }

        /// <summary>
        /// Likewise, a new identify page is built for each result.
        /// </summary>
        private IdentifyPage GetIdentifyPage()
        {
            return new IdentifyPage();
        }
    }

    /// <summary>
    /// Plain data holder with a settable background image and text, and no logic of its own.
    /// </summary>
    public class TutorialItem
    {
        public string BackgroundImage { get; set; }

        public string TutorialText { get; set; }
    }
}
