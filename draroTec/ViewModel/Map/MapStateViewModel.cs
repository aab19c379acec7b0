/*
 * Saves the map view to Xamarin.Essentials Preferences, restores it, and applies incoming portal
 * links to the map. The saved view covers center, resolution, rotation, north lock, offline mode,
 * base and BELMETEC map choice, and tourist layer visibility. SaveMapState writes the keys that
 * RestoreMapState reads back. RestoreMapState builds a new map, applies defaults and then the
 * saved values, and either centers on the saved view or passes a valid link to AppLinkStarted. The
 * viewport handler swaps the OpenStreetMap layer at a zoom threshold, mirrors rotation to the map
 * view model, and releases location tracking when a locked view is panned or pinched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Services.BaseMaps;
using draroTec.Services.BelmetecMaps;
using draroTec.Model.BaseMaps;
using draroTec.Model.BelmetecMaps;
using draroTec.Services;
using draroTec.Views.BelmetecMaps;
using Mapsui;
using Mapsui.ArcGIS.DynamicProvider;
using Mapsui.Extensions;
using Mapsui.Projections;
using Mapsui.UI.Forms;
using Mapsui.Widgets;
using Mapsui.Widgets.ScaleBar;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace draroTec.ViewModel.Map
{

    /// <summary>
    /// Holds no map of its own: every member reads and writes the map control reached through
    /// App.Locator.Map, so each call acts on whatever map RestoreMapState installed last.
    /// </summary>
    public class MapStateViewModel
    {
        /// <summary>
        /// Shared by all instances; failures in saving, restoring and link handling are logged here
        /// instead of being rethrown to the caller.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>()
            .GetLog(
            @"D:\draroTec\draroTec\ViewModel\Map\MapStateViewModel.cs");

        private readonly IBelmetecMapsService _belmetecMapsService;
        private readonly IBaseMapsService _baseMapsService;
        /// <summary>
        /// Zero means no resolution has been recorded yet; IsUserPinchUpdate treats it as that
        /// sentinel.
        /// </summary>
        private double _oldResolution;

        /// <summary>
        /// Raised with a null sender and EventArgs.Empty once the BELMETEC map choice has been
        /// applied. On the tourist-map path this can happen later, from a legend-page event.
        /// </summary>
        public event EventHandler MapRestored;

        /// <summary>
        /// Steps one level finer in the navigator's resolution list, keeping the current center.
        /// </summary>
        public Command ZoomIn { get; set; }
        /// <summary>
        /// Steps one level coarser, or past the coarsest level when none is left.
        /// </summary>
        public Command ZoomOut { get; set; }

        //Key - id of portal map, Value - DRAROTEC map
        IDictionary<int, int> PortalMapsMappedToDRAROTECMaps = new Dictionary<int, int>()
        {
            {0, 0},
            {1, 3},
            {2, 1},
            {3, 5},
            {4, 2},
            {5, 4},
            {6, 8},
            {7, 7},
            {8, 6}
        };

        /// <summary>
        /// The commands look up the map control each time they run instead of capturing it here, so
        /// they keep working after RestoreMapState replaces the map.
        /// </summary>
        public MapStateViewModel(IBelmetecMapsService belmetecMapsService,
            IBaseMapsService baseMapsService)
        {
            _belmetecMapsService = belmetecMapsService;
            _baseMapsService = baseMapsService;

            ZoomIn = new Command(sender =>
            {
                IReadOnlyList<double> resolutions = App.Locator.Map.MapControl.Map.Navigator.Resolutions;
                double currentResolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;
                // Takes the first entry, in list order, that is finer than the current resolution.
                // With list [100, 50, 25] and current 60, it zooms to 50. If no entry is smaller,
                // nothing happens.
                foreach (double resolution in resolutions)
                {
                    if (resolution < currentResolution)
                    {
                        MPoint center = new MPoint(App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX, App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY);
                        App.Locator.Map.MapControl.Map.Navigator.CenterOnAndZoomTo(center, resolution);
                        return;
                    }
                }
            });

            ZoomOut = new Command(sender =>
            {
                IReadOnlyList<double> resolutions = App.Locator.Map.MapControl.Map.Navigator.Resolutions;
                double currentResolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;
                //just to make zoom out work indefinetely
                MPoint center = new MPoint(App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX, App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY);
                // The center was read before this move, so both zoom steps keep the same point in
                // view. With current 100 and no coarser level, the map stays at 300.
                App.Locator.Map.MapControl.Map.Navigator.CenterOnAndZoomTo(center, currentResolution + 200);
                //then continue with normal zoom resolution max
                for (int i = resolutions.Count - 1; i >= 0; i--)
                {
                    if (resolutions[i] > currentResolution)
                    {
                        App.Locator.Map.MapControl.Map.Navigator.CenterOnAndZoomTo(center, resolutions[i]);
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// Lets other view models raise MapRestored, as AppLinkStarted does after it switches maps.
        /// </summary>
        public void InvokeMapRestored()
        {
            MapRestored?.Invoke(null, EventArgs.Empty);
        }

        public void SaveMapState()
        {
            // A failure partway through is logged, and the keys already written stay stored.
            try
            {
                // Clears every stored key first, so a key skipped on this save (basemap, belmetec and
                // touristIds while offline) reads back as its default on restore.
                Preferences.Clear();
                // Center, resolution and rotation are stored in the map's projected units, which
                // RestoreMapState reads back without conversion.
                double centerX = App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX;
                Preferences.Set("centerX", centerX);

                double centerY = App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY;
                Preferences.Set("centerY", centerY);

                double resolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;
                Preferences.Set("resolution", resolution);

                double rotation = App.Locator.Map.MapControl.Map.Navigator.Viewport.Rotation;
                Preferences.Set("rotation", rotation);

                Preferences.Set("offline", App.Locator.Map.IsOffline);

                bool northLocked = App.Locator.Map.MapControl.Map.Navigator.RotationLock;
                Preferences.Set("northLocked", northLocked);

                App.Locator.Map.SaveCurrentCultureSetting();

                if (!App.Locator.Map.IsOffline)
                {
                    // A missing base map is stored as "brak", which RestoreMapState turns back
                    // into a null base map.
                    Preferences.Set("basemap", App.Locator.Map.CurrentBasemap != null ? App.Locator.Map.CurrentBasemap.Name : "brak");

                    // RestoreMapState passes this stored name to GetBelmetecMapByUrl, or to
                    // RestoreTouristMap when it contains "turystyczna".
                    Preferences.Set("belmetec", App.Locator.Map.CurrentBelmetecMap.Name);

                    if (App.Locator.Map.CurrentBelmetecMap.Name.Contains("turystyczna"))
                    {
                        BelmetecMapItem belmetecMapItem = App.Locator.BelmetecMaps.SelectedBelmetecMapItem;
                        if (belmetecMapItem.Capabilities != null)
                        {
                            // Stores the ids of the visible layers as a comma-separated list, for
                            // example "0,3,5". When Capabilities is null, no key is written, and
                            // restore falls back to a plain lookup by name.
                            string layerIds = string.Join(",", belmetecMapItem.Capabilities.layers.Where(x => x.defaultVisibility).Select(x => x.id));
                            Preferences.Set("touristIds", layerIds);
                        }
                    }

                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
        }

        /// <summary>
        /// Rebuilds the map from scratch on every call: a new EPSG:3857 map, the OpenStreetMap base
        /// layer and the basic BELMETEC map come first as defaults, and saved preferences then override
        /// them. Any exception is logged, and the refresh steps after the try block still run.
        /// </summary>
        public async Task RestoreMapState(Uri uri = null)
        {
            try
            {
                Mapsui.Map map = new Mapsui.Map
                {
                    CRS = "EPSG:3857"
                };
                // Replacing the control's map drops all earlier layers and widgets, which is why
                // the scale bar is added again and the overlays are refreshed at the end.
                App.Locator.Map.MapControl.Map = map;

                App.Locator.Map.CurrentBasemap = _baseMapsService.CreateOpenStreetMapLayer();

                App.Locator.Map.CurrentBelmetecMap = _belmetecMapsService.GetBasicBelmetecMap();

                var widgets = App.Locator.Map.MapControl.Map.Widgets;
                var scaleBar = new ScaleBarWidget(App.Locator.Map.MapControl.Map)
                {
                    TextAlignment = Alignment.Center
                };
                scaleBar.HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Left;
                scaleBar.VerticalAlignment = Mapsui.Widgets.VerticalAlignment.Bottom;
                widgets.Add(scaleBar);

                // The upper bound of 3500 matches the default resolution used when nothing was
                // saved.
                App.Locator.Map.MapControl.Map.Navigator.OverrideZoomBounds = new MMinMax(0, 3500);

                // Removing before adding leaves at most one subscription of this handler on the
                // navigator.
                App.Locator.Map.MapControl.Map.Navigator.ViewportChanged -= Viewport_ViewportChanged;
                App.Locator.Map.MapControl.Map.Navigator.ViewportChanged += Viewport_ViewportChanged;

                (double, double) centerPointDefault =
                    SphericalMercator.FromLonLat(19.48031, 52.069338);

                MPoint center = new MPoint(Preferences.Get("centerX", centerPointDefault.Item1),
                    Preferences.Get("centerY", centerPointDefault.Item2));

                double resolution = Preferences.Get("resolution", 3500d);

                // Rotation is applied right away, while the center and resolution wait until the
                // link check below.
                App.Locator.Map.MapControl.Map.Navigator.RotateTo(Preferences.Get("rotation", 0d));

                bool northLocked = Preferences.Get("northLocked", false);
                // A saved north lock is restored by running the same command as the go-north long
                // press.
                if (northLocked)
                    App.Locator.Map.GoNorthLongPress.Execute(null);

                bool isOffline = Preferences.Get("offline", false);

                // The offline path hands over to StartOfflineMode and restores no base or BELMETEC
                // map choice, since those keys are not saved while offline.
                if (isOffline)
                {
                    App.Locator.Map.IsOffline = false; //default - it will be changed later
                    App.Locator.Map.MapOfflineViewModel.StartOfflineMode(false);
                }
                else
                {
                    // An empty value means the key was never stored, so the OpenStreetMap default
                    // set above stays in place.
                    string basemap = Preferences.Get("basemap", string.Empty);
                    if (!string.IsNullOrEmpty(basemap))
                    {
                        if (basemap.Equals("brak"))
                            App.Locator.Map.CurrentBasemap = null;
                        else
                            App.Locator.Map.CurrentBasemap = basemap.Equals("OpenStreetMap") ? _baseMapsService.CreateOpenStreetMapLayer() : _baseMapsService.GetBaseMapByName(basemap);
                    }

                    string belmetec = Preferences.Get("belmetec", string.Empty);
                    // The tourist path raises MapRestored itself, possibly later. This flag keeps
                    // it from also being raised here.
                    bool touristMapRestored = false;
                    
                    if (!string.IsNullOrEmpty(belmetec))
                    {
                        if (belmetec.Contains("turystyczna"))
                        {
                            touristMapRestored = true;
                            RestoreTouristMap(belmetec);
                        }
                        else
                        {
                            App.Locator.Map.CurrentBelmetecMap = _belmetecMapsService.GetBelmetecMapByUrl(belmetec);
                        }
                    }
                    
                    // Raised here for a plain BELMETEC map and also when no map was saved, in
                    // which case the basic map stays current.
                    if (!touristMapRestored)
                        MapRestored?.Invoke(null, EventArgs.Empty);
                }


                // If there is no external link to app - do normal initialization.
                if (uri == null || !IsAppLinkValid(uri))
                {
                    // With no valid portal link, the map opens at the saved or default center and
                    // resolution. A valid link sets the view itself instead.
                    map.Navigator.CenterOnAndZoomTo(center, resolution);
                }
                else
                {
                    // Link handling queues its map and view changes on the main thread, so they
                    // run after this method has continued.
                    AppLinkStarted(uri);
                }
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }

            // These refresh steps sit outside the try block, so points, routes, WMS services and
            // shapefiles are added to the new map even when the restore failed.
            App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();
            App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();
            await App.Locator.Map.MapWmsViewModel.RefreshWmsServicesOnMap();
            App.Locator.Map.MapShpViewModel.RefreshShapefilesOnMap();

            await App.Locator.Map.HideToolsPanel();

            // Location always starts switched off after a restore, whatever the state was before.
            App.Locator.Map.LocationState = LocationState.Off;
        }

        /// <summary>
        /// The link is valid only when the host ends with the portal domain, the path has exactly
        /// three segments, and the query is not empty. For a path "/a/b", Segments is ["/", "a/",
        /// "b"]. Any exception counts as invalid.
        /// </summary>
        private bool IsAppLinkValid(Uri uri)
        {
            try
            {
                if (uri.Host.EndsWith("forestmaps.example", StringComparison.OrdinalIgnoreCase) &&
                    uri.Segments.Length == 3)
                {
                    // Query keeps its leading '?', so "?map=2" splits to ["map=2"]. An empty query
                    // yields no parts and fails the check.
                    string[] queryParams = uri.Query.Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
                    if (queryParams.Length != 0)
                        return true;
                }
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// Repeats the checks from IsAppLinkValid because it is public and can be called with a
        /// link that has not been checked. Pairs with the same key overwrite earlier ones. A parse
        /// error stops the method before any map or view change is queued.
        /// </summary>
        public void AppLinkStarted(Uri uri)
        {
            try
            {
                // At this time we support only external link to map and location.
                if (uri.Host.EndsWith("forestmaps.example", StringComparison.OrdinalIgnoreCase) &&
                      uri.Segments.Length == 3)
                {
                    string[] queryParams = uri.Query.Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries);

                    if (queryParams.Length != 0)
                    {
                        double lon = 0,
                               lat = 0,
                               scale = 0; // meters
                        int mapIndex = -1;
                        foreach (string query in queryParams)
                        {
                            // Each pair must contain exactly one '='. Other pairs are skipped, and
                            // unknown keys are ignored.
                            string[] elements = query.Split('&');
                            // read map Id and point to show
                            foreach (string element in elements)
                            {
                                string[] keyValue = element.Split('=');
                                if (keyValue.Length == 2)
                                {
                                    if (keyValue[0].Equals("location"))
                                    {
                                        // Both "location" and "ll" hold "lon,lat" in that order.
                                        string[] location = keyValue[1].Split(',');
                                        lon = double.Parse(location[0], NumberStyles.Any, CultureInfo.InvariantCulture);
                                        lat = double.Parse(location[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                                    }
                                    else if (keyValue[0].Equals("ll"))
                                    {
                                        string[] location = keyValue[1].Split(',');
                                        lon = double.Parse(location[0], NumberStyles.Any, CultureInfo.InvariantCulture);
                                        lat = double.Parse(location[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                                    }
                                    else if (keyValue[0].Equals("scale"))
                                    {
                                        scale = double.Parse(keyValue[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                                    }
                                    else if (keyValue[0].Equals("map"))
                                    {
                                        string[] map = keyValue[1].Split(',');
                                        // Only the first comma-separated value of "map" is used.
                                        // It is a portal id that the table translates to an index
                                        // into BelmetecMapItems. For example, map=2 gives index 1.
                                        // An id missing from the table leaves mapIndex at -1, and
                                        // the map is not switched.
                                        if (int.TryParse(map[0], NumberStyles.Any, CultureInfo.InvariantCulture, out int value) &&
                                            PortalMapsMappedToDRAROTECMaps.ContainsKey(value))
                                        {
                                            mapIndex = PortalMapsMappedToDRAROTECMaps[value];
                                        }
                                    }
                                }
                            }
                        }

                        if (mapIndex > -1)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                _belmetecMapsService.SetBelmetecMap(App.Locator.BelmetecMaps.BelmetecMapItems[mapIndex]);
                                App.Locator.Map.MapStateViewModel.InvokeMapRestored();
                            });
                        }

                        // A coordinate of exactly zero counts as not given, so both must be
                        // nonzero for the view to move.
                        if (lon != 0 && lat != 0)
                        {
                            // Position takes latitude first, while the link gives longitude first.
                            MPoint clickedPoint = new Position(lat, lon).ToMapsui();

                            // Resolution = Scale(m) / (DPI / 0.0254 m per inch)
                            // If there is no scale, we don't change current zoom level and only set location on map
                            if (scale == 0)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    App.Locator.Map.MapLocationViewModel.AddMyLocationPoint(clickedPoint);
                                });
                            }
                            else
                            {
                                // At 96 DPI, one screen meter holds 96 / 0.0254 ≈ 3779.5 pixels. A
                                // scale of 10000 therefore gives 10000 / 3779.5 ≈ 2.65 meters per
                                // pixel.
                                double resolution = scale / (96 / 0.0254);

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    App.Locator.Map.MapControl.Map.Navigator.CenterOnAndZoomTo(clickedPoint, resolution);
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Restores the tourist BELMETEC map with the layer visibility saved in "touristIds". When
        /// no ids were saved, it looks the map up by the saved name instead.
        /// </summary>
        private void RestoreTouristMap(string layerName)
        {
            string layerIdsStr = Preferences.Get("touristIds", string.Empty);
            if (!string.IsNullOrEmpty(layerIdsStr))
            {
                List<string> layerIds = layerIdsStr.Split(',').ToList();

                // Takes the first item whose legend URL contains "turystyczna". If there is none,
                // nothing is applied and MapRestored is not raised.
                BelmetecMapItem touristMapItem = App.Locator.BelmetecMaps.BelmetecMapItems.FirstOrDefault(x => x.UrlForLegend.Contains("turystyczna"));

                if (touristMapItem != null)
                {
                    // An existing legend page means the capabilities were loaded earlier, so the
                    // saved visibility is applied at once.
                    if (touristMapItem.LegendPage != null)
                    {
                        if (touristMapItem.Capabilities != null)
                        {
                            foreach (ArcGISLayer arcgisLayer in touristMapItem.Capabilities.layers)
                            {
                                // Each layer is visible only if its id is in the saved list. With
                                // saved "0,3", layer 3 is shown and layer 1 is hidden.
                                arcgisLayer.defaultVisibility = layerIds.Contains(arcgisLayer.id.ToString());
                            }

                            _belmetecMapsService.SetBelmetecMap(touristMapItem);
                            MapRestored?.Invoke(null, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        // Without a legend page, a new one is created, and the method waits for
                        // its event before touching capabilities. MapRestored is then raised from
                        // the handler, after this method has returned.
                        FullLegendPage touristLegendPage = new FullLegendPage(touristMapItem);
                        touristLegendPage.CapabilitiesAndLegendReceived += (sender, args) =>
                        {
                            // Storing the page lets later restores take the direct path above.
                            touristMapItem.LegendPage = touristLegendPage;
                            if (touristMapItem.Capabilities != null)
                            {
                                foreach (ArcGISLayer arcgisLayer in touristMapItem.Capabilities.layers)
                                {
                                    arcgisLayer.defaultVisibility = layerIds.Contains(arcgisLayer.id.ToString());
                                }

                                _belmetecMapsService.SetBelmetecMap(touristMapItem);
                                MapRestored?.Invoke(null, EventArgs.Empty);
                            }
                        };
                    }
                }
            }
            else
            {
                // Without saved ids, the saved name is used for a plain lookup, as for other
                // BELMETEC maps.
                App.Locator.Map.CurrentBelmetecMap = _belmetecMapsService.GetBelmetecMapByUrl(layerName);
                MapRestored?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The last viewport center seen by the pan check. It is null until the first check while
        /// tracking is locked.
        /// </summary>
        public MPoint OldCenter { get; set; }

        /// <summary>
        /// Reports a pan of the locked view: the center moved more than 15 pixels on iOS or 30
        /// elsewhere since the last event. The first call only records the center. At 2 meters per
        /// pixel, a 40 m shift is 20 px, which counts as a pan on iOS but not on other platforms.
        /// </summary>
        private bool IsUserPanUpdate()
        {
            if (App.Locator.Map.LocationState != LocationState.Locked)
                return false;

            double thr = Device.RuntimePlatform == Device.iOS ? 15 : 30;

            if (OldCenter == null)
            {
                OldCenter = new MPoint(App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX,
                    App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY);
                return false;
            }

            // Both centers are converted with the current viewport, so the distance is measured in
            // screen pixels at the present zoom.
            var oldCenterPixels =
                App.Locator.Map.MapControl.Map.Navigator.Viewport.WorldToScreen(OldCenter);

            MPoint newCenter = new MPoint(App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX,
                App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY);

            var newCenterPixels =
                App.Locator.Map.MapControl.Map.Navigator.Viewport.WorldToScreen(newCenter);

            bool distanceChanged = (newCenterPixels.Distance(oldCenterPixels) > thr);

            // The reference moves on every call, so each event is measured against the one before
            // it and small steps never add up.
            OldCenter.X = App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX;
            OldCenter.Y = App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY;

            return distanceChanged;
        }

        /// <summary>
        /// Reports any change in resolution while tracking is locked. Any difference at all counts
        /// as a pinch. The first call only records the resolution.
        /// </summary>
        private bool IsUserPinchUpdate()
        {

            if (App.Locator.Map.LocationState != LocationState.Locked)
                return false;
            if (_oldResolution == 0)
            {
                _oldResolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;
                return false;
            }
            bool resolutionChanged = (App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution != _oldResolution);

            _oldResolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;

            if (resolutionChanged)
            {
                // Re-anchors the pan reference at the current center whenever the zoom changed.
                OldCenter.X = App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterX;
                OldCenter.Y = App.Locator.Map.MapControl.Map.Navigator.Viewport.CenterY;
            }

            return resolutionChanged;
        }
        /// <summary>
        /// Identified by the base map's name, so a null base map counts as not OpenStreetMap.
        /// </summary>
        private bool IsCurrentBaseMapOpenStreet => App.Locator.Map.CurrentBasemap != null &&
                                                   App.Locator.Map.CurrentBasemap.Name.Equals("OpenStreetMap");

        /// <summary>
        /// Starts at zero, which is below any threshold, so the first event above the threshold
        /// also rebuilds the layer.
        /// </summary>
        private double _prevResolution = 0;
        /// <summary>
        /// Runs on every viewport change of the current map. It handles the OpenStreetMap layer
        /// swap, the rotation display and the release of location tracking.
        /// </summary>
        private void Viewport_ViewportChanged(object sender, PropertyChangedEventArgs e)
        {

            if (IsCurrentBaseMapOpenStreet && !App.Locator.Map.IsOffline)
            {
                IReadOnlyList<double> resolutions = App.Locator.Map.MapControl.Map.Navigator.Resolutions;
                double thresholdResolution = 0;
                // The threshold is the 13th resolution level, or the last one when the list is
                // shorter.
                if (resolutions.Count > 12)
                    thresholdResolution = resolutions[12];
                else
                    thresholdResolution = resolutions[resolutions.Count - 1];
                double resolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;

                // The layer is rebuilt only when the resolution crosses the threshold in either
                // direction. With threshold 38, going from 50 to 30 rebuilds it, while going from
                // 30 to 20 does not.
                if ((resolution <= thresholdResolution && _prevResolution > thresholdResolution)
                        || ((resolution > thresholdResolution && _prevResolution <= thresholdResolution)))
                    App.Locator.Map.CurrentBasemap = _baseMapsService.CreateOpenStreetMapLayer();
                _prevResolution = resolution;
            }

            double rotation = App.Locator.Map.MapControl.Map.Navigator.Viewport.Rotation;
            // Only a nonzero rotation changes the go-north button image here.
            if (rotation != 0)
                App.Locator.Map.SetGoNorthButtonImage(false);
            App.Locator.Map.MapRotation = rotation;
            App.Locator.Map.ChangeProperty("MapRotation");

            // Gestures are checked only for changes not made through the navigation methods below,
            // while tracking is locked, and either outside navigation or during navigation with
            // CanTrack set.
            if (_navigateToByApp == false
                && App.Locator.Map.LocationState == LocationState.Locked
                && (!App.Locator.Map.IsNavigating || (App.Locator.Map.IsNavigating && App.Locator.Map.CanTrack)))

            {
                // Both checks run every time, even when the first returns true, so both reference
                // values stay current.
                bool userPan = IsUserPanUpdate();
                bool userPinch = IsUserPinchUpdate();

                if (userPan || userPinch)
                {
                    // A user pan or pinch stops location tracking and drops the state from locked
                    // to plain on.
                    MapViewModel.TrackLocation = false;
                    App.Locator.Map.LocationState = LocationState.On;
                }
            }
        }

        /// <summary>
        /// Starts true, so until one of the methods below runs and resets it, viewport changes are
        /// never checked for user gestures.
        /// </summary>
        private bool _navigateToByApp = true;

        /// <summary>
        /// Sets the flag only while the call runs. Viewport changes raised during the call count as
        /// app moves, and any raised after it are checked as possible user gestures.
        /// </summary>
        public void NavigateToPoint(MPoint point, double resolution)
        {
            _navigateToByApp = true;
            App.Locator.Map.MapControl.Map.Navigator.CenterOnAndZoomTo(point, resolution);
            _navigateToByApp = false;
        }

        public void NavigateToBoundingBox(MRect boundingBox)
        {
            _navigateToByApp = true;
            App.Locator.Map.MapControl.Map.Navigator.ZoomToBox(boundingBox);
            _navigateToByApp = false;
        }

        /// <summary>
        /// Centers on the location layer's current position and keeps the present resolution.
        /// </summary>
        public void NavigateToLocation()
        {
            _navigateToByApp = true;
            App.Locator.Map.MapControl.Map.Navigator.CenterOn(
                App.Locator.Map.MapControl.MyLocationLayer.MyLocation.ToMapsui());
            _navigateToByApp = false;
        }

        /// <summary>
        /// Rotates under the same flag, so a rotation made by the app does not release location
        /// tracking.
        /// </summary>
        public void RotateToAngle(double angle)
        {
            _navigateToByApp = true;
            App.Locator.Map.MapControl.Map.Navigator.RotateTo(angle);
            _navigateToByApp = false;
        }
    }
}
