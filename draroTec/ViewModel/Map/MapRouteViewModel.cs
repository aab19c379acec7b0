using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using NetTopologySuite.Geometries;
using draroTec.Model.DatabaseItems;
using Mapsui.Layers;
using System.Threading.Tasks;
using Mapsui.Extensions;
using System.Diagnostics;
using draroTec.ViewModel.Shapefile;
using Mapsui.Styles;
using Mapsui;
using System.Timers;
using draroTec.Views.PointsAndRoutes;
using draroTec.Services;
using draroTec.Services.Gps;
using NetTopologySuite.Utilities;
using NetTopologySuite.IO;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Color = Mapsui.Styles.Color;

namespace draroTec.ViewModel.Map
{
    /// <summary>
    /// Drives recording of the current route and drawing of all visible stored routes on the map.
    /// On iOS the routes are drawn through a rasterizing wrapper, so every draw and hit-test path
    /// branches on the platform.
    /// </summary>
    public class MapRouteViewModel
    {
        private readonly IGpsService _gpsService;
        private readonly ILocationService _locationService;
        public BelmetecRoute CurrentBelmetecRoute { get; set; }
        public MemoryLayer RoutesLayern { get; set; }
        public RasterizingLayer RoutesRasterizingLayer { get; set; }
        public Command StartRegisteringRouteCommand { get; set; }
        public Command StopRegisteringRouteCommand { get; set; }
        private DateTime _registeringRouteStartTime;

        /// <summary>
        /// Shared list of the drawn features. It is cleared and refilled on each refresh, and the
        /// layer's Features is set to this same list.
        /// </summary>
        private readonly IList<GeometryFeature> _routeFeatures = new List<GeometryFeature>();
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog("D:\\draroTec\\draroTec\\ViewModel\\Map\\MapRouteViewModel.cs");

        public MapRouteViewModel(IGpsService gpsService)
        {
            _gpsService = gpsService;
            _locationService = DependencyService.Get<ILocationService>();

            // Starts listening again after the route has been added. Listening that is already
            // running is stopped first, so StartListening(true) always begins from a stopped
            // service.
            StartRegisteringRouteCommand = new Command(async (e) =>
            {
                if (App.Locator.Map.IsLocation) //symbol GPS na mapě je viditelný
                {
                    if (App.Locator.Map.LocationState == LocationState.On) //aktuální pozice GPS není lokována
                    {
                        App.Locator.Map.MapLocationViewModel.ZoomToLocation();
                        App.Locator.Map.LocationState = LocationState.Locked;
                    }
                    await App.Locator.PointsAndRoutes.AddRoute(CurrentBelmetecRoute);
                    //nechat znovu naslouchat GPS
                    if (_gpsService.IsListening()) await _gpsService.StopListening();
                    await _gpsService.StartListening(true);
                    // If listening failed to start, the recording is ended and the menu item
                    // deselected. The route is already added, so the flag is set for the end
                    // routine to stop it and delete the one-point route, and the timer, which
                    // shows the panel, is not started.
                    if (_gpsService.IsListening())
                    {
                        App.Locator.Map.IsRouteRegistering = true;
                        StartRegisteringRouteTimer();
                    }
                    else
                    {
                        App.Locator.Map.IsRouteRegistering = true;
                        EndRegisteringRoute(false); //debug je tady OK, release zpřeskakuje, možná kvůli Await? 
                        App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
                    }
                    MapViewModel.FirstLocationPoint = true; //neudělá se HACK v LocationOnMapPositionChanged a nezobrazí se Snackbar po prvním volání při touchMove 
                }
                else
                {
                    // The GPS symbol is not shown, so a position is requested first. Recording
                    // starts only if one is obtained; otherwise location is turned off and the
                    // recording is ended.
                    App.Locator.Map.LocationState = LocationState.Wait;

                    bool result = await App.Locator.Map.MapLocationViewModel.ShowAndGetLocation(true);
                    if (result)
                    {
                        App.Locator.Map.LocationState = LocationState.Locked;
                        await App.Locator.PointsAndRoutes.AddRoute(CurrentBelmetecRoute);
                        StartRegisteringRouteTimer();
                        App.Locator.Map.IsRouteRegistering = true;
                    }
                    else
                    {
                        App.Locator.Map.LocationState = LocationState.Off;
                        EndRegisteringRoute(false);
                        App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
                    }
                }
            });

            StopRegisteringRouteCommand = new Command((e) =>
            {
                // The command parameter asks for a prompt only when it is a boxed true. Null or
                // any other value ends the recording silently.
                EndRegisteringRouteWork(e is bool promptUser && promptUser);
            });
        }

        /// <summary>
        /// Adds the "routes" layer only once, checked by name. If the layer is already on the map,
        /// RoutesLayern and RoutesRasterizingLayer are not reassigned.
        /// </summary>
        private void CreateRoutesLayer()
        {
            if (!App.Locator.Map.IsLayerOnMap("routes"))
            {
                RoutesLayern = new MemoryLayer { Style = CreateSymbolStyleForRoute(Color.Red) };
                RoutesLayern.Name = "routes";
                if (Device.RuntimePlatform == Device.iOS)
                {
                    RoutesRasterizingLayer = new RasterizingLayer(RoutesLayern);
                    App.Locator.Map.MapControl.Map.Layers.Add(RoutesRasterizingLayer);
                }
                else
                {
                    App.Locator.Map.MapControl.Map.Layers.Add(RoutesLayern);
                }
            }
        }

        private LabelStyle CreateLabelStyleForRoute(string routeName)
        {
            var labelStyle = new LabelStyle { Text = routeName };
            labelStyle.Opacity = 0.75f;

            return labelStyle;
        }

        private VectorStyle CreateSymbolStyleForRoute(Color color)
        {
            return new VectorStyle
            {
                Line = new Pen(color, 2)
            };
        }

        public async Task EditRoute(BelmetecRoute belmetecRoute)
        {
            if (belmetecRoute == null)
            {
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error, Resources.Localization.AppResources.OperationFailed, "OK");
                return;
            }

            //Úprava atributů
            var routePage = new PointOrRoutePage(belmetecRoute);
            // The matching feature is found by comparing its geometry with a LineString rebuilt
            // from the route's points. If the points have changed since the last refresh, nothing
            // matches and the styles stay as they were.
            routePage.RouteEdited += async (object sender, EventArgs args) => { await App.Locator.PointsAndRoutes.SaveEditedRoute(belmetecRoute); var routeFeature = _routeFeatures.FirstOrDefault(x => x.Geometry.Equals(new LineString(belmetecRoute.LinePoints.ToArray()))); if (routeFeature != null) { routeFeature.Styles.Clear(); routeFeature.Styles.Add(CreateSymbolStyleForRoute(belmetecRoute.RouteColorAsColor)); routeFeature.Styles.Add(CreateLabelStyleForRoute(belmetecRoute.Name)); App.Locator.Map.MapControl.RefreshGraphics(); } };
            // Cancelling reloads the routes from the database, so edits made on the page without
            // saving are dropped.
            routePage.Cancelled += (object sender, EventArgs args) => { App.Locator.PointsAndRoutes.RefreshRoutesFromDatabase(); };
            if (Application.Current.MainPage is FlyoutPage mainPage)
                await mainPage.Detail.Navigation.PushModalAsync(routePage, true);
        }

        public async Task DeleteRoute(BelmetecRoute belmetecRoute)
        {
            if (belmetecRoute == null)
            {
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error, Resources.Localization.AppResources.OperationFailed, "OK");
                return;
            }

            await App.Locator.PointsAndRoutes.DeleteRoute(belmetecRoute);
        }

        public async Task EditRoutePhotos(BelmetecRoute belmetecRoute)
        {
            if (belmetecRoute == null)
            {
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error, Resources.Localization.AppResources.OperationFailed, "OK");
                return;
            }

            //Editace fotek
            var routePage = new PointOrRoutePhotosPage(belmetecRoute);
            routePage.RouteEdited += async (object sender, EventArgs args) => { await App.Locator.PointsAndRoutes.SaveEditedRoute(belmetecRoute); };
            routePage.Cancelled += (object sender, EventArgs args) => { App.Locator.PointsAndRoutes.RefreshRoutesFromDatabase(); };
            if (Application.Current.MainPage is FlyoutPage mainPage)
                await mainPage.Detail.Navigation.PushModalAsync(routePage, true);
        }

        public async Task ShareRoute(BelmetecRoute belmetecRoute)
        {
            if (belmetecRoute == null)
            {
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error, Resources.Localization.AppResources.OperationFailed, "OK");
                return;
            }

            //Export trasy - do jakého souboru?
            var filenameInputPage = new FilenameInputPage(belmetecRoute.Name, belmetecRoute.HasPhotos);
            filenameInputPage.FilenameEntered += async (bool oneFile, string fileName, FileTypes fileType, bool exportPhotos) =>
            {
                // An empty file name means nothing is shared.
                if (fileName != "")
                {
                    await App.Locator.PointsAndRoutes.ShareRoutes(oneFile, new List<BelmetecRoute> { belmetecRoute }, fileName, fileType, exportPhotos);
                }
            };
            if (Application.Current.MainPage is FlyoutPage mainPage)
            {
                await mainPage.Detail.Navigation.PushModalAsync(filenameInputPage, true);
            }
        }


        /// <summary>
        /// Rebuilds all features from PointsAndRoutes.Routes. Call it after any change to the route
        /// list or to a route's points.
        /// </summary>
        public void RefreshRoutesOnMap()
        {
            CreateRoutesLayer();
            _routeFeatures.Clear();
            foreach (var route in App.Locator.PointsAndRoutes.Routes)
            {
                if (route.Visible)
                {
                    // A LineString needs at least 2 points, so routes with 0 or 1 points are
                    // skipped rather than drawn.
                    if (route.LinePoints.Count >= 2) //0 a 1 je vadná nakonfigurace tras v databázi nebo nepovedený export shapefile trasy
                    {
                        var feature = new GeometryFeature
                        {
                            Geometry = new LineString(route.LinePoints.ToArray()),
                        };
                        feature.Styles.Add(CreateSymbolStyleForRoute(route.RouteColorAsColor));
                        feature.Styles.Add(CreateLabelStyleForRoute(route.Name));
                        _routeFeatures.Add(feature);
                    }
                }
            }
            // On iOS the data lives in the source layer of the rasterizing wrapper and needs
            // RefreshData to re-rasterize. The plain layer only needs a graphics refresh.
            if (Device.RuntimePlatform == Device.iOS)
            {
                ((MemoryLayer)RoutesRasterizingLayer.SourceLayer).Features = _routeFeatures;
                App.Locator.Map.MapControl.RefreshData();
            }
            else
            {
                RoutesLayern.Features = _routeFeatures;
                App.Locator.Map.MapControl.RefreshGraphics();
            }
        }

        /// <summary>
        /// Restyles one route without rebuilding its geometry. It matches by point-for-point
        /// geometry equality, so it does nothing if the points differ from those last drawn.
        /// </summary>
        public void RefreshRouteOnMap(BelmetecRoute route)
        {
            var routeFeature = _routeFeatures.FirstOrDefault(x => x.Geometry.Equals(new LineString(route.LinePoints.ToArray())));
            if (routeFeature != null)
            {
                routeFeature.Styles.Clear();
                routeFeature.Styles.Add(CreateSymbolStyleForRoute(route.RouteColorAsColor));
                routeFeature.Styles.Add(CreateLabelStyleForRoute(route.Name));
                App.Locator.Map.MapControl.RefreshGraphics();
            }
        }

        public IFeature RouteFeatureClicked(MPoint worldPosition)
        {
            double resolution = App.Locator.Map.GetClosestResolutionLessThanCurrent(); //top-right resolution pro clustering (panel s informacemi)
            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS hits are queried through the rasterizing wrapper. The result is null if
                // the layer was never created.
                return RoutesRasterizingLayer?.GetFeatures(new MRect(worldPosition.X, worldPosition.Y), resolution).FirstOrDefault();
            }
            else
            {
                return RoutesLayern?.GetFeatures(new MRect(worldPosition.X, worldPosition.Y), resolution).FirstOrDefault();
            }
        }

        /// <summary>
        /// Appends a position to the route being recorded, then saves it and redraws. async void
        /// means the caller cannot await it, so failures are only logged here.
        /// </summary>
        public async void RefreshCurrentRoute(MPoint point)
        {
            try
            {
                //lze registrovat i kratší čáru, jen má méně než x bodů, tj. nemá být c, viz. issue #557, pokud je 1 bod, je c. Akceptovat dokud si sám nesmaže trasu
                if (!CurrentBelmetecRoute.LinePoints.Any(p => p.X == point.X && p.Y == point.Y)) //blokneme zbytečné překreslování, pokud je okamžitá rychlost rovna nule, tj myslíme, že jsme na místě
                {
                    CurrentBelmetecRoute.LinePoints.Add(new Coordinate(point.X, point.Y));
                    await App.Database.SaveRouteAsync(CurrentBelmetecRoute);
                    RefreshRoutesOnMap();
                }
            }
            catch (Exception e)
            {
                await Logger.Error(e, "RefreshCurrentRoute");
            }
        }

        public bool AfterSettings { get; set; }
        public async Task<bool> StartRegisteringRoute()
        {
            // Returns true without doing anything while a recording is already running.
            if (App.Locator.Map.IsRouteRegistering) return true;

            //google, umožňuje background location
            if (Device.RuntimePlatform == Device.Android && AfterSettings || Device.RuntimePlatform == Device.iOS)
            {
                return await StartRegisteringCommon();
            }

            return true;
        }

        /// <summary>
        /// Updates duration and length once a second. The timer stops itself on the first tick
        /// after IsRouteRegistering becomes false.
        /// </summary>
        public void StartRegisteringRouteTimer()
        {
            App.Locator.Map.RouteRegisteringPanelVisible = true;
            _registeringRouteStartTime = DateTime.Now;
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                DateTime t = DateTime.Now;
                TimeSpan diff = t - _registeringRouteStartTime;
                // Hours are not wrapped into days; a span of 26 h prints its Hours part, e.g.
                // 02:00:00.
                App.Locator.Map.RouteDuration = $"{diff.Hours:00}:{diff.Minutes:00}:{diff.Seconds:00}";

                double s = App.Locator.Map.MapMeasureViewModel.CalculateDistance(CurrentBelmetecRoute.LinePoints); //km
                // The distance is in km. Below 1 km it is shown in whole metres, e.g. 0.4567
                // becomes "457 m". From 1 km up it is rounded to two decimals, e.g. 1.2345 becomes
                // "1.23 km".
                if (s < 1)
                    App.Locator.Map.RouteLength = Math.Round(s * 1000).ToString() + " m";
                else
                    App.Locator.Map.RouteLength = Math.Round(s, 2).ToString() + " km";

                CurrentBelmetecRoute.Duration = App.Locator.Map.RouteDuration; //updateuju, kdyby mě třeba zničil systém při registraci v pozadí

                return App.Locator.Map.IsRouteRegistering; //pokračuje, pokud stále nahráváme pozici
            });
        }

        //timer se nemusí zastavovat, ukončí se, když se neregistruje trasa
        private void StopRegisteringRouteTimer()
        {
            App.Locator.Map.RouteRegisteringPanelVisible = false;
        }

        /// <summary>
        /// Gets a fix, starts listening and opens the page for the new route. It returns false if
        /// there is no position, or if listening fails on iOS. IdentifyRunning must be reset on
        /// every exit.
        /// </summary>
        private async Task<bool> StartRegisteringCommon()
        {
            App.Locator.Map.IdentifyRunning = true;
            var currentPosition = await _gpsService.GetCurrentPosition();
            if (currentPosition == null)
            {
                await Application.Current.MainPage.DisplayAlert("", Resources.Localization.AppResources.GpsOff, "OK");
                App.Locator.Map.IdentifyRunning = false;
                return false;
            }
            // On iOS a false result ends the start. On other platforms the result is ignored.
            bool resultSignificantForiOS = await _gpsService.StartListening(true);
            if (Device.RuntimePlatform == Device.iOS && !resultSignificantForiOS) //uživatel nepovolil background práci
            {
                App.Locator.Map.IdentifyRunning = false;
                return false;
            }
            CreateRoutesLayer();

            //nově vytvořený záznam má jen počáteční bod, další se přidávají v MapViewModel, po procesu SaveState/Restore (pokud app ukončí někdo jiný - mně nedojde v onSleep nic...)
            var point = SphericalMercator.FromLonLat(currentPosition.Longitude, currentPosition.Latitude).ToCoordinate();
            CurrentBelmetecRoute = new BelmetecRoute { LinePoints = new List<Coordinate> { point } };
            var routePage = new PointOrRoutePage(CurrentBelmetecRoute);
            routePage.RouteAdded += async (object sender, EventArgs args) =>
            {
                // On Android the location service drives the recording. Other platforms start it
                // directly below.
                if (Device.RuntimePlatform == Device.Android) await _locationService.StartLocationService();
                if (Device.RuntimePlatform != Device.Android)
                {
                    if (App.Locator.Map.IsLocation) //symbol GPS na mapě je viditelný
                    {
                        if (App.Locator.Map.LocationState == LocationState.On) //aktuální pozice GPS není lokována
                        {
                            App.Locator.Map.MapLocationViewModel.ZoomToLocation();
                            App.Locator.Map.LocationState = LocationState.Locked;
                        }
                        await App.Locator.PointsAndRoutes.AddRoute(CurrentBelmetecRoute);
                        //nechat znovu naslouchat GPS
                        if (_gpsService.IsListening()) await _gpsService.StopListening();
                        await _gpsService.StartListening(true);
                        if (_gpsService.IsListening())
                        {
                            App.Locator.Map.IsRouteRegistering = true;
                            StartRegisteringRouteTimer();
                        }
                        else
                        {
                            App.Locator.Map.IsRouteRegistering = true;
                            EndRegisteringRoute(false); //debug je tady OK, release zpřeskakuje, možná kvůli Await? 
                            App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
                        }
                        MapViewModel.FirstLocationPoint = true; //neudělá se HACK v LocationOnMapPositionChanged a nezobrazí se Snackbar po prvním volání při touchMove 
                    }
                    else
                    {
                        App.Locator.Map.LocationState = LocationState.Wait;

                        bool result = await App.Locator.Map.MapLocationViewModel.ShowAndGetLocation(true);
                        if (result)
                        {
                            App.Locator.Map.LocationState = LocationState.Locked;
                            await App.Locator.PointsAndRoutes.AddRoute(CurrentBelmetecRoute);
                            StartRegisteringRouteTimer();
                            App.Locator.Map.IsRouteRegistering = true;
                        }
                        else
                        {
                            App.Locator.Map.LocationState = LocationState.Off;
                            EndRegisteringRoute(false);
                            App.Locator.MasterMenu.DeselectRegisterRouteMenuItem();
                        }
                    }
                }
            };
            // Cancelling clears AfterSettings, so a later start on Android needs it set again.
            routePage.Cancelled += (object sender, EventArgs args) => { App.Locator.MasterMenu.DeselectRegisterRouteMenuItem(); AfterSettings = false; };
            App.Locator.Map.IdentifyRunning = false;
            if (Application.Current.MainPage is FlyoutPage mainPage) //nové View musí být FlyoutPage, jinak debug crash: Xamarin.Forms.Application.MainPage is Xamarin.Forms.FlyoutPage 
            {
                AfterSettings = false;
                await mainPage.Detail.Navigation.PushModalAsync(routePage, true);
            }
            return true;
        }

        /// <summary>
        /// Callers that do not await it continue before the save has finished. It does nothing
        /// unless a recording is running.
        /// </summary>
        public async Task EndRegisteringRoute(bool promptUser = true)
        {
            if (App.Locator.Map.IsRouteRegistering)
            {
                await App.Database.SaveRouteAsync(CurrentBelmetecRoute); //nedojde logicky, nikdy, ale na wp se mi stalo.. 
                StopRegisteringRouteTimer();
                // On Android the location service is stopped with the prompt flag. Other platforms
                // finish here at once.
                if (Device.RuntimePlatform == Device.Android) _locationService.StopLocationService(promptUser);
                else EndRegisteringRouteWork(promptUser); //iOs
            }
        }

        /// <summary>
        /// Clears the recording flag before anything else, so the duration timer stops on its next
        /// tick.
        /// </summary>
        public void EndRegisteringRouteWork(bool promptUser = true)
        {
            App.Locator.Map.IsRouteRegistering = false;
            App.Locator.Map.GpsServiceStopListening();
            if (promptUser)
            {
                //surpise, Android vyvolává error "Can't display alert because there is no current Activity"
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (CurrentBelmetecRoute.LinePoints.Count == 0 || CurrentBelmetecRoute.LinePoints.Count == 1) //pokud by byl dialogbox zobrazen příliš brzo (např. v Esri, kde request proběhne pomaleji, pak je databáze již rozpracovaná ...)
                    {
                        await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Information, Resources.Localization.AppResources.CannotSaveRoute, "OK"); //"OK" nepřeložené
                    }
                });
            }
            // A route with fewer than 2 points cannot be drawn as a line, so it is deleted. This
            // runs whether or not the user was prompted.
            Device.BeginInvokeOnMainThread(async () => //pokud by byl dialogbox zobrazen příliš brzo (např. v Esri, kde request proběhne pomaleji, pak je databáze již rozpracovaná ...)
            {
                if (CurrentBelmetecRoute.LinePoints.Count == 0 || CurrentBelmetecRoute.LinePoints.Count == 1)
                {
                    await App.Locator.PointsAndRoutes.DeleteRoute(CurrentBelmetecRoute);
                }
            });
        }

        //Nemazat - ZoomToFeature(SelectedPath); - výrobní trasy v boxu na mapě
        public void ZoomToFeature(BelmetecRoute selectedRoute)
        {
            // show layer too
            if (!selectedRoute.Visible)
                selectedRoute.Visible = true;

            // An empty route has no extent. The points are taken as a multipoint, which one point
            // may form (a line may not), and the box is grown by 100 map units, so a single point
            // gets a box around it.
            if (selectedRoute.LinePoints.Count == 0)
                return;

            //projde i case, kdy je trasa jen z počátečních souřadnic (aktive), ale ZoomToFeature provádím už i v Export shapefile trasy (Handling.cs - ale to ošetřeno na >=2)
            App.Locator.Map.MapStateViewModel.NavigateToBoundingBox(GeometryFactory.Default.CreateMultiPointFromCoords(selectedRoute.LinePoints.ToArray()).ToFeature().Extent.Grow(100));
        }
    }
}
