/*
 * Switches the map between online and offline display and starts downloads of the visible area.
 * Offline mode removes the current online layers, adds a country-wide MBTiles layer and then
 * stacks layers for each visible downloaded extent and inspectorate. The layers are grouped under
 * the names "polska", "extent" and "inspectorate", so the refresh and end methods find and remove
 * them by name. Both refresh methods do nothing outside offline mode. The download command checks
 * the map and the area, asks for a name and then hands the viewport extent to the offline data
 * page.
 */
using System;
using System.IO;
using System.Linq;
using BruTile;
using BruTile.MbTiles;
using BruTile.Predefined;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using Mapsui.Widgets;
using Mapsui.Widgets.ScaleBar;
using draroTec.Model.OfflineData;
using draroTec.Services;
using draroTec.Services.Utilities;
using draroTec.Views.OfflineData;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draroTec.ViewModel.Map
{
    public class MapOfflineViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly ISoapService SoapService = DependencyService.Get<ISoapService>();

        public Command DownloadExtent { get; set; }
        public Command CancelDownloadingExtent { get; set; }

        public MapOfflineViewModel()
        {
            DownloadExtent = new Command(async sender =>
            {
                if (Application.Current.MainPage is FlyoutPage mainPage)
                {
                    // Maps whose name contains either substring are refused with a warning.
                    if (App.Locator.Map.CurrentBelmetecMap.Name.Contains("zakazow_wstepu") ||
                        App.Locator.Map.CurrentBelmetecMap.Name.Contains("pozarowego"))
                    {
                        await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Warning,
                            Resources.Localization.AppResources.WrongMap, "OK");
                        return;
                    }
                    // Captured before the name dialog opens, so the download covers the view at
                    // the moment of the tap.
                    MRect extentToDownload = App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent();

                    //wyliczanie powierzchni widoku mapy w hektarach
                    double area = extentToDownload.GetArea() / 10000;
                    // The extent area in squared map units is divided by 10000. Example: a 10 × 10
                    // km view gives 10000 and is allowed, while a 15 × 15 km view gives 22500 and
                    // is refused.
                    if (area > 20000)
                    {
                        await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Warning,
                            Resources.Localization.AppResources.TooLargeArea, "OK");
                        return;
                    }
                    BelmetecDownloadedExtent newExtent = new BelmetecDownloadedExtent();

                    EditNamePage editNamePage = new EditNamePage(newExtent);
                    // Runs after the name dialog. An empty or null name cancels the download.
                    editNamePage.NameEdited += async (o, args) =>
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(newExtent.Name))
                            {
                                App.Locator.Map.DownloadButtonVisible = true;
                                OfflineDataPage offlineDataPage = App.Locator.OfflineData.GetOfflineDataPage();
                                await mainPage.Detail.Navigation.PushAsync(offlineDataPage);
                                App.Locator.Map.DownloadButtonVisible = false;
                                SoapService.SaveUsedTool(12);

                                // Downloads the extent captured earlier under the entered name.
                                await offlineDataPage.DownloadExtent(extentToDownload, newExtent.Name);
                            }
                        }
                        catch (Exception e)
                        {
                            await Logger.Error(e);
                        }
                    };
                    await mainPage.Detail.Navigation.PushModalAsync(editNamePage);
                }
            });
            // Hides the download button and returns to the offline data page.
            CancelDownloadingExtent = new Command(async sender =>
            {
                App.Locator.Map.DownloadButtonVisible = false;
                if (Application.Current.MainPage is FlyoutPage mainPage)
                {
                    OfflineDataPage offlineDataPage = App.Locator.OfflineData.GetOfflineDataPage();
                    await mainPage.Detail.Navigation.PushAsync(offlineDataPage);
                }
            });
        }

        public event OfflineModeEventHandler OfflineModeOn;
        public event OfflineModeEventHandler OfflineModeOff;

        /// <summary>
        /// isFromMenu passes on whether the switch was requested from the menu.
        /// </summary>
        public delegate void OfflineModeEventHandler(object sender, bool isFromMenu);

        /// <summary>
        /// The search and identify layers are cleared even when the map is already offline. The
        /// early return keeps country layers from being added twice.
        /// </summary>
        public void StartOfflineMode(bool isFromMenu = false)
        {
            App.Locator.Map.MapSearchViewModel.ClearSearchLayer();
            App.Locator.Map.MapIdentifyShowCoordinatesViewModel.ClearIdentifyLayer();
            if (App.Locator.Map.IsOffline) return;

            if (App.Locator.Map.CurrentBasemap != null)
                App.Locator.Map.MapControl.Map.Layers.Remove(App.Locator.Map.CurrentBasemap);
            App.Locator.Map.MapControl.Map.Layers.Remove(App.Locator.Map.CurrentBelmetecMap);

            App.Locator.Map.IsOffline = true;
            string path = DependencyService.Get<ISQLiteService>().GetPathToPolandTiles();
            //tworzenie zewnętrznej warstwy, która obejmie cały zasięg polski
            BaseLayer tileLayer = CreateMbTilesLayer(path, "polska");
            // Hides the country layer once the map is zoomed in past a resolution of 80, where the
            // downloaded layers take over.
            tileLayer.MinVisible = 80;

            // Index 0 is drawn first, so this layer lies beneath all others.
            App.Locator.Map.MapControl.Map.Layers.Insert(0, tileLayer);
            RefreshDownloadedExtentsOnMap();
            RefreshDownloadedInspectoratesOnMap();

            OfflineModeOn?.Invoke(this, isFromMenu);
        }

        /// <summary>
        /// The schema covers zoom levels 6 to 17. On failure it returns an empty MemoryLayer with
        /// the same name, so callers can still insert it and later remove it by name.
        /// </summary>
        private static BaseLayer CreateMbTilesLayer(string url, string layerName)
        {
            try
            {
                GlobalSphericalMercator schema = new GlobalSphericalMercator(YAxis.OSM, 6, 17);
                
                MbTilesTileSource tileSource = new MbTilesTileSource(new SQLiteConnectionString(url, true), schema);
                TileLayer tileLayer = new TileLayer(tileSource)
                {
                    Name = layerName
                };
                return tileLayer;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new MemoryLayer(layerName);
            }
        }

        private void RemoveMbTilesLayers(string layerName)
        {
            // The matches are copied to a list first so that removing them does not change the
            // collection being enumerated.
            var layers = App.Locator.Map.MapControl.Map.Layers.Where(x => x.Name.Equals(layerName)).ToList();
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                App.Locator.Map.MapControl.Map.Layers.Remove(layers[i]);
            }
        }

        public void RefreshDownloadedExtentsOnMap()
        {
            if (!App.Locator.Map.IsOffline) return;
            RemoveMbTilesLayers("extent");
            // Each visible extent adds two files. Every insert at index 0 goes beneath the
            // existing layers, so the OSM layer lies under its extent's tiles and both lie under
            // the country layer.
            var visibleExtents = App.Locator.OfflineData.DownloadedExtents.Where(x => x.Visible);
            foreach (BelmetecDownloadedExtent downloadedExtent in visibleExtents)
            {
                string path = DependencyService.Get<ISQLiteService>().GetPath(downloadedExtent.Name + ".mbtiles");
                App.Locator.Map.MapControl.Map.Layers.Insert(0, CreateMbTilesLayer(path, "extent"));

                string osmPath = DependencyService.Get<ISQLiteService>()
                    .GetPath(downloadedExtent.Name + "OSM.mbtiles");

                BaseLayer osmLayer = CreateMbTilesLayer(osmPath, "extent");
                osmLayer.Attribution = new Mapsui.Widgets.ButtonWidgets.HyperlinkWidget { Text = "© OpenStreetMap contributors" };
                App.Locator.Map.MapControl.Map.Layers.Insert(0, osmLayer);
            }
        }

        public void RefreshDownloadedInspectoratesOnMap()
        {
            if (!App.Locator.Map.IsOffline) return;
            RemoveMbTilesLayers("inspectorate");
            var visibleInspectorates = App.Locator.OfflineData.DownloadedInspectorates.Where(x => x.Visible);
            foreach (BelmetecDownloadedInspectorate downloadedInspectorate in visibleInspectorates)
            {
                // Inspectorate files sit in a subfolder named after the map type's Description().
                string path = DependencyService
                    .Get<ISQLiteService>().GetPath(
                        Path.Combine(
                            downloadedInspectorate.BelmetecMapType.Description(),
                            downloadedInspectorate.InspectorateName + ".mbtiles"));
                App.Locator.Map.MapControl.Map.Layers.Insert(0, CreateMbTilesLayer(path, "inspectorate"));
                // When the path contains "kampinoski" in any letter case, a second file with the
                // "_1" suffix is layered as well.
                if (path.ToLowerInvariant().Contains("kampinoski"))
                {
                    path = DependencyService
                        .Get<ISQLiteService>().GetPath(
                            Path.Combine(
                                downloadedInspectorate.BelmetecMapType.Description(),
                                downloadedInspectorate.InspectorateName + "_1.mbtiles"));
                    App.Locator.Map.MapControl.Map.Layers.Insert(0, CreateMbTilesLayer(path, "inspectorate"));
                }
            }
        }

        /// <summary>
        /// Removes all three offline layer groups; it does nothing if the map is not offline.
        /// </summary>
        public void EndOfflineMode(bool isFromMenu = false)
        {
            if (!App.Locator.Map.IsOffline) return;
            RemoveMbTilesLayers("inspectorate");
            RemoveMbTilesLayers("extent");
            RemoveMbTilesLayers("polska");
            // Self-assignment runs the property setters again with their current values.
            App.Locator.Map.CurrentBasemap = App.Locator.Map.CurrentBasemap;
            App.Locator.Map.CurrentBelmetecMap = App.Locator.Map.CurrentBelmetecMap;

            App.Locator.Map.IsOffline = false;

            // Clears the selection in the offline data lists.
            App.Locator.OfflineData.DeselectAllOfflineData();

            OfflineModeOff?.Invoke(this, isFromMenu);
        }

        /// <summary>
        /// Makes the extent visible before zooming to its stored bounding box.
        /// </summary>
        public void ZoomToFeature(BelmetecDownloadedExtent selectedDownloadedExtent)
        {
            if (!selectedDownloadedExtent.Visible) selectedDownloadedExtent.Visible = true;

            App.Locator.Map.MapStateViewModel.NavigateToBoundingBox(new MRect(selectedDownloadedExtent.XMin, selectedDownloadedExtent.YMin, selectedDownloadedExtent.XMax, selectedDownloadedExtent.YMax));
        }

        /// <summary>
        /// Works like the extent overload, using the inspectorate's stored bounds.
        /// </summary>
        public void ZoomToFeature(BelmetecDownloadedInspectorate selectedDownloadedInspectorate)
        {
            if (!selectedDownloadedInspectorate.Visible) selectedDownloadedInspectorate.Visible = true;

            App.Locator.Map.MapStateViewModel.NavigateToBoundingBox(new MRect(selectedDownloadedInspectorate.XMin, selectedDownloadedInspectorate.YMin, selectedDownloadedInspectorate.XMax, selectedDownloadedInspectorate.YMax));
        }
    }
}
