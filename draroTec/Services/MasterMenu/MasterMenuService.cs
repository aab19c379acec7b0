/*
 * Builds the flyout menu as a list of items, each holding a text, an icon, and either a page to
 * open or a switch command. Two switch items run their commands on the main thread. Route
 * recording starts or ends through MapRouteViewModel, and on Android it first shows a
 * battery-restriction popup. Offline mode disables the first two map items and tells
 * MapOfflineViewModel. _gpsSucceeded links the start and stop sides of the route switch: turning
 * the switch off ends a recording only if the last start counted as a success. Each build replaces
 * the stored list, which the offline command always reads from the field.
 */
using Xamarin.Forms;
using draroTec.Model.MasterMenu;
using draroTec.Resources.Localization;
using System;
using System.Collections.ObjectModel;
using draroTec.Views.PointsAndRoutes;
using draroTec.Views.BaseMaps;
using draroTec.Views.Wms;
using draroTec.Views.BelmetecMaps;
using draroTec.Views.OfflineData;
using draroTec.Views.Popups;
using draroTec.Views.Shapefiles;
using draroTec.Services.Utilities;
using draroTec.Views.About;
using Rg.Plugins.Popup.Services;

namespace draroTec.Services.MasterMenu
{
    public class MasterMenuService : IMasterMenuService
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly IBatteryInfo BatteryService = DependencyService.Get<IBatteryInfo>();
        private static readonly ISoapService SoapService = DependencyService.Get<ISoapService>();

        /// <summary>
        /// Written by each start attempt and by the popup handlers, and read when the route switch
        /// turns off; being a field of the service, it survives rebuilding the menu.
        /// </summary>
        private bool _gpsSucceeded;
        private ObservableCollection<MasterMenuItemModel> _masterMenuItems = new ObservableCollection<MasterMenuItemModel>();

        /// <summary>
        /// Assigning this replaces the list whose first two items the offline switch changes by
        /// index.
        /// </summary>
        public ObservableCollection<MasterMenuItemModel> MasterMenuItems { get => _masterMenuItems; set => _masterMenuItems = value; }


        /// <summary>
        /// When restored is true, the points-and-routes and offline-data items reuse pages from the
        /// locator instead of new ones; a build error is logged and rethrown.
        /// </summary>
        public ObservableCollection<MasterMenuItemModel> GetMastrMenuItems(bool restored)
        {
            try
            {
                // Each call makes a new collection, so a list returned earlier is no longer
                // touched by the offline switch.
                _masterMenuItems = new ObservableCollection<MasterMenuItemModel>();
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.BelmetecMaps,
                    MenuImageName = "menu_bdlmaps.png",
                    NavigationPage = new BelmetecMapsPage(),
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.BasemapMaps,
                    MenuImageName = "menu_basemaps.png",
                    NavigationPage = new BaseMapsPage(),
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.WmsMaps,
                    MenuImageName = "menu_wms.png",
                    NavigationPage = new WmsServicesPage(),
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                });
                // With no page, this item acts only through its switch command.
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.RegisterRoute,
                    MenuImageName = "menu_track.png",
                    NavigationPage = null,
                    IsSwitchVisible = true,
                    GroupStart = true,
                    SwitchCommand = new Command(sender =>
                    {
                        // The try/catch of GetMastrMenuItems covers only building the list;
                        // exceptions thrown inside this posted async lambda do not reach it.
                        Device.BeginInvokeOnMainThread( async () =>
                        {
                            // A sender that is not a menu item makes the command do nothing.
                            var menuItem = sender as MasterMenuItemModel;
                            if (menuItem != null)
                            {
                                // The menu closes before either starting or ending a recording.
                                HideMenu();
                                if (menuItem.IsSwitchToggled)
                                {
                                    // Tool use is recorded before any popup or start, so it is
                                    // saved even when recording then fails.
                                    SoapService.SaveUsedTool(8, "");
                                    if (Device.RuntimePlatform == Device.Android)
                                    {
                                        // The popup appears only when Android reports a background
                                        // restriction and the "backgroundInfoShowMessage"
                                        // preference in the "doNotShow" store is not true (it
                                        // defaults to false).
                                        bool isBackgroundRestricted = BatteryService
                                            .CheckIsBackgroundRestricted();
                                        bool doNotShow = Xamarin.Essentials.Preferences.Get("backgroundInfoShowMessage", false, "doNotShow");
                                        if (isBackgroundRestricted && !doNotShow)
                                        {
                                            var popup = new PopupSavingBatteryPage(beforeRegisteringRoute: true);
                                            var buttonClicked = false;
                                            // Recording starts only after Continue; if the start
                                            // fails, or the popup is closed without a button, the
                                            // switch is turned back off so the menu matches the
                                            // real state.
                                            popup.ContinueClicked += async (action, evt) =>
                                            {
                                                buttonClicked = true;
                                                // AfterSettings is set true on both Android paths
                                                // before a start, but the non-Android path leaves it
                                                // alone.
                                                App.Locator.Map.MapRouteViewModel.AfterSettings = true;
                                                _gpsSucceeded = await App.Locator.Map.MapRouteViewModel.StartRegisteringRoute();
                                                if (!_gpsSucceeded)
                                                {
                                                    _gpsSucceeded = false;
                                                    menuItem.IsSwitchToggled = false;
                                                }
                                            };
                                            // This path sets _gpsSucceeded to true without calling
                                            // StartRegisteringRoute, so a later switch-off calls
                                            // EndRegisteringRoute.
                                            popup.OpenSettingsClicked += (action, evt) =>
                                            {
                                                buttonClicked = true;
                                                App.Locator.Map.MapRouteViewModel.AfterSettings = true;
                                                BatteryService.OpenAppSettings();
                                                _gpsSucceeded = true;
                                            };
                                            // No route was opened, so an earlier recording's
                                            // success must not make the switch-off end one.
                                            popup.Disappearing += (action, evt) =>
                                            {
                                                if (buttonClicked) return;
                                                _gpsSucceeded = false;
                                                menuItem.IsSwitchToggled = false;
                                            };
                                            // Awaiting only shows the popup; the handlers above
                                            // run later, when the user acts.
                                            await PopupNavigation.Instance.PushAsync(popup);
                                        }
                                        else
                                        {
                                            // With no restriction, or once the user has hidden the
                                            // message, recording starts straight away without a
                                            // popup.
                                            App.Locator.Map.MapRouteViewModel.AfterSettings = true;
                                            _gpsSucceeded = await App.Locator.Map.MapRouteViewModel
                                                .StartRegisteringRoute();
                                            if (!_gpsSucceeded)
                                            {
                                                _gpsSucceeded = false;
                                                menuItem.IsSwitchToggled = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // On other platforms recording starts with no battery
                                        // check; a failure turns the switch back off.
                                        _gpsSucceeded = await App.Locator.Map.MapRouteViewModel
                                            .StartRegisteringRoute();
                                        if (!_gpsSucceeded)
                                        {
                                            _gpsSucceeded = false;
                                            menuItem.IsSwitchToggled = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // A switch-off after a failed or cancelled start does nothing.
                                    // When the last start succeeded, the negated AdditionalInfoSet
                                    // is passed to EndRegisteringRoute and the flag is then reset,
                                    // so the next recording begins with it false.
                                    if (_gpsSucceeded)
                                    {
                                        App.Locator.Map.MapRouteViewModel
                                            .EndRegisteringRoute(!menuItem.AdditionalInfoSet);
                                        menuItem.AdditionalInfoSet = false;
                                    }
                                }
                            }
                        });
                    }),
                    IsItemEnabled = true,
                    IsRouteRegisterElement = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.SaveLocalizationPoint,
                    MenuImageName = "menu_mylocalization_new.png",
                    NavigationPage = null,
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                    IsLocalizationElement = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.ShareMyLocation,
                    MenuImageName = "menu_share_mylocation.png",
                    NavigationPage = null,
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                    IsSharingLocationElement = true,
                });
                // On a restore the shared page instance is reused, so state kept in that page
                // carries over.
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.PointsAndRoutes,
                    MenuImageName = "menu_mydata.png",
                    NavigationPage = restored
                        ? App.Locator.PointsAndRoutes.GetPointsAndRoutesPage()
                        : new PointsAndRoutesPage(),
                    IsSwitchVisible = false,
                    GroupStart = true,
                    IsItemEnabled = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.OfflineData,
                    MenuImageName = "menu_offlinedata.png",
                    NavigationPage = restored
                        ? App.Locator.OfflineData.GetOfflineDataPage()
                        : new OfflineDataPage(),
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.Shapefiles,
                    MenuImageName = "menu_wms.png",
                    NavigationPage = new ShapefilesPage(),
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                });
                // Like the route switch, the offline item has no page and works only through its
                // command.
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.WorkOffline,
                    MenuImageName = "menu_offlinemode.png",
                    NavigationPage = null,
                    IsSwitchVisible = true,
                    GroupStart = true,
                    SwitchCommand = new Command(sender =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var menuItem = sender as MasterMenuItemModel;
                            // A sender that is null or not a menu item takes the else branch,
                            // which re-enables the map items and ends offline mode.
                            if (menuItem != null && menuItem.IsSwitchToggled)
                            {
                                // The offline switch addresses items by index, so the BelmetecMaps and
                                // Basemap entries must stay first and second; reordering the adds
                                // above breaks this.
                                _masterMenuItems[0].IsItemEnabled = false;
                                _masterMenuItems[1].IsItemEnabled = false;
                                _masterMenuItems[0].MenuImageName = "menu_bdlmaps_off.png";
                                _masterMenuItems[1].MenuImageName = "menu_basemaps_off.png";
                                // The first two items get greyed icons and cannot be chosen while
                                // offline mode runs.
                                App.Locator.Map.MapOfflineViewModel.StartOfflineMode(true);
                            }
                            else
                            {
                                _masterMenuItems[0].IsItemEnabled = true;
                                _masterMenuItems[1].IsItemEnabled = true;
                                _masterMenuItems[0].MenuImageName = "menu_bdlmaps.png";
                                _masterMenuItems[1].MenuImageName = "menu_basemaps.png";
                                App.Locator.Map.MapOfflineViewModel.EndOfflineMode(true);
                            }
                            // The menu closes after either branch, once the items and the offline
                            // mode have been updated.
                            HideMenu();
                        });
                    }),
                    IsItemEnabled = true,
                    IsOfflineModeElement = true,
                });
                _masterMenuItems.Add(new MasterMenuItemModel()
                {
                    MenuText = AppResources.Help,
                    MenuImageName = "menu_help.png",
                    NavigationPage = new HelpPage(),
                    IsSwitchVisible = false,
                    IsItemEnabled = true,
                });

                // The same collection is kept in _masterMenuItems, so later offline toggles edit
                // the items the caller received.
                return _masterMenuItems;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

       
        /// <summary>
        /// Does nothing unless the main page is a FlyoutPage.
        /// </summary>
        private void HideMenu()
        {
            if (Application.Current.MainPage is FlyoutPage flyout) flyout.IsPresented = false;
        }
    }
}
