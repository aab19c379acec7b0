/*
 * Builds the catalogue of selectable maps served from one ArcGIS server. It then hands the chosen
 * entry's layer to the map view model as the current map. GetBelmetecMapItems creates every entry
 * from scratch and stores the list in a shared field. GetBasicBelmetecMap and GetBelmetecMapByUrl
 * read that field and build the full list first when it is missing or empty. Six maps are tile
 * layers fetched by z/y/x address, while the tourist, prohibited-access and fire-danger maps are
 * drawn on request by an ArcGIS dynamic provider. Each layer's Name holds its service address,
 * which is the key for finding a layer by URL and, in SetBelmetecMap, for deciding whether to
 * rebuild it as a dynamic layer.
 */
using draroTec.Resources.Localization;
using System.Linq;
using draroTec.Model.BelmetecMaps;
using System.Collections.ObjectModel;
using Mapsui.ArcGIS.DynamicProvider;
using Mapsui.Layers;
using Mapsui.Styles;

namespace draroTec.Services.BelmetecMaps
{
    public class BelmetecMapsService : IBelmetecMapsService
    {
        /// <summary>
        /// Null until the first build; afterwards it is the collection last returned by
        /// GetBelmetecMapItems, not a copy of it.
        /// </summary>
        private ObservableCollection<BelmetecMapItem> _belmetecMapItems;
        /// <summary>
        /// Formatted with a service name, then xyz is appended, giving for example
        /// .../Mobile/Mapa_lowiecka_draroTec/MapServer/tile/{z}/{y}/{x} for BruTile to fill in.
        /// </summary>
        private string urlBaseForTiles = "https://mobile-mapserver.forestdata.example/arcgis/rest/services/Mobile/{0}/MapServer/tile/";
        /// <summary>
        /// MapServer root for a service; used for legend URLs, for the dynamic providers, and as
        /// the Name of the dynamic layers, with no trailing slash.
        /// </summary>
        private string urlBase = "https://mobile-mapserver.forestdata.example/arcgis/rest/services/Mobile/{0}/MapServer";
        /// <summary>
        /// BruTile template appended to a tile base; HttpTileSource replaces {z}, {y} and {x} with
        /// each tile's zoom level, row and column.
        /// </summary>
        private string xyz = @"{z}/{y}/{x}";

        /// <summary>
        /// Returns a new collection of seven maps, or nine when all is true, and also stores it in
        /// the shared field, replacing any earlier list. Every call makes new layer and tile-source
        /// objects, so layers from separate calls are different instances even when their Names are
        /// equal.
        /// </summary>
        public ObservableCollection<BelmetecMapItem> GetBelmetecMapItems(bool all)
        {
            _belmetecMapItems = new ObservableCollection<BelmetecMapItem>();

            #region Standard Map

            // Tiled maps cover zoom levels 6 to 17 of the spherical Mercator grid; the layer Name
            // is the tile address without the xyz part, which is the key GetBelmetecMapByUrl and
            // SetBelmetecMap look up.
            _belmetecMapItems.Add(new BelmetecMapItem()
            {
                ListViewText = AppResources.StandardMap,
                UrlToDownload = string.Format(urlBaseForTiles, "Mapa_podstawowa_draroTec"),
                UrlForLegend = string.Format(urlBase, "Mapa_podstawowa_draroTec"),
                BelmetecMapLayer = new Mapsui.Tiling.Layers.TileLayer(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(6, 17), string.Format(urlBaseForTiles, "Mapa_podstawowa_draroTec") + xyz, new string[] { "a", "b", "c" }, name: AppResources.StandardMap, configureHttpRequestMessage: ServerSetting.Redirect)){Name = string.Format(urlBaseForTiles, "Mapa_podstawowa_draroTec")},
            PathToStaticLegend = AppResources.StandardMapLegend,
                BelmetecMapType = BelmetecMapTypes.Standard
            });

            #endregion

            #region Stands Map

            // Its Name is the tile base with a trailing slash, e.g.
            // .../Mobile/Mapa_drzewostanow_draroTec/MapServer/tile/, which must match the URL
            // given to GetBelmetecMapByUrl character for character.
            _belmetecMapItems.Add(new BelmetecMapItem()
            {
                ListViewText = AppResources.StandsMap,
                UrlToDownload = string.Format(urlBaseForTiles, "Mapa_drzewostanow_draroTec"),
                UrlForLegend = string.Format(urlBase, "Mapa_drzewostanow_draroTec"),
                BelmetecMapLayer = new Mapsui.Tiling.Layers.TileLayer(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(6, 17), string.Format(urlBaseForTiles, "Mapa_drzewostanow_draroTec") + xyz, new string[] { "a", "b", "c" }, name: AppResources.StandsMap, configureHttpRequestMessage: ServerSetting.Redirect)) { Name = string.Format(urlBaseForTiles, "Mapa_drzewostanow_draroTec") },
                PathToStaticLegend = AppResources.StandsMapLegend,
                BelmetecMapType = BelmetecMapTypes.Stand
            });

            #endregion

            #region Plant Community Map
                _belmetecMapItems.Add(new BelmetecMapItem()
                {
                    ListViewText = AppResources.PlantCommunitiesMap,
                    UrlToDownload = string.Format(urlBaseForTiles, "Mapa_fito_draroTec"),
                    UrlForLegend = string.Format(urlBase, "Mapa_fito_draroTec"),
                    BelmetecMapLayer = new Mapsui.Tiling.Layers.TileLayer(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(6, 17), string.Format(urlBaseForTiles, "Mapa_fito_draroTec") + xyz, new string[] { "a", "b", "c" }, name: AppResources.PlantCommunitiesMap, configureHttpRequestMessage: ServerSetting.Redirect)) { Name = string.Format(urlBaseForTiles, "Mapa_fito_draroTec") },
                    PathToStaticLegend = AppResources.PlantCommunitiesMapLegend,
                    BelmetecMapType = BelmetecMapTypes.Plant
                });

            #endregion

            #region Categories Map
                _belmetecMapItems.Add(new BelmetecMapItem()
                {
                    ListViewText = AppResources.CategoriesMap,
                    UrlToDownload = string.Format(urlBaseForTiles, "Mapa_form_wlasnosci_obsz_lesnych_draroTec"),
                    UrlForLegend = string.Format(urlBase, "Mapa_form_wlasnosci_obsz_lesnych_draroTec"),
                    BelmetecMapLayer = new Mapsui.Tiling.Layers.TileLayer(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(6, 17), string.Format(urlBaseForTiles, "Mapa_form_wlasnosci_obsz_lesnych_draroTec") + xyz, new string[] { "a", "b", "c" }, name: AppResources.CategoriesMap, configureHttpRequestMessage: ServerSetting.Redirect)) { Name = string.Format(urlBaseForTiles, "Mapa_form_wlasnosci_obsz_lesnych_draroTec") },
                    PathToStaticLegend = AppResources.CategoriesMapLegend,
                    BelmetecMapType = BelmetecMapTypes.Property
                });
            #endregion

            #region Hunting Map

                _belmetecMapItems.Add(new BelmetecMapItem()
                {
                    ListViewText = AppResources.HuntingMap,
                    UrlToDownload = string.Format(urlBaseForTiles, "Mapa_lowiecka_draroTec"),
                    UrlForLegend = string.Format(urlBase, "Mapa_lowiecka_draroTec"),
                    BelmetecMapLayer = new Mapsui.Tiling.Layers.TileLayer(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(6, 17), string.Format(urlBaseForTiles, "Mapa_lowiecka_draroTec") + xyz, new string[] { "a", "b", "c" }, name: AppResources.HuntingMap, configureHttpRequestMessage: ServerSetting.Redirect)){ Name= string.Format(urlBaseForTiles, "Mapa_lowiecka_draroTec") },
                    PathToStaticLegend = AppResources.HuntingMapLegend,
                    BelmetecMapType = BelmetecMapTypes.Hunting
                });

            #endregion

            #region  Habitat Map

                _belmetecMapItems.Add(new BelmetecMapItem()
                {
                    ListViewText = AppResources.SiteMap,
                    UrlToDownload = string.Format(urlBaseForTiles, "Mapa_siedlisk_draroTec"),
                    UrlForLegend = string.Format(urlBase, "Mapa_siedlisk_draroTec"),
                    BelmetecMapLayer = new Mapsui.Tiling.Layers.TileLayer(new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(6, 17), string.Format(urlBaseForTiles, "Mapa_siedlisk_draroTec") + xyz, new string[] { "a", "b", "c" }, name: AppResources.SiteMap, configureHttpRequestMessage: ServerSetting.Redirect)){Name= string.Format(urlBaseForTiles, "Mapa_siedlisk_draroTec") },
                    PathToStaticLegend = AppResources.SiteMapLegend,
                    BelmetecMapType = BelmetecMapTypes.Site
                });
            #endregion

            #region Tourist Map

                // The tourist map is not tiled. Its layer draws images from the ..._dynamic
                // MapServer and its Name is that MapServer URL, while UrlToDownload still points
                // at the tiled Mapa_turystyczna_draroTec service.
                _belmetecMapItems.Add(new BelmetecMapItem()
                {
                    ListViewText = AppResources.TouristMap,
                    UrlToDownload = string.Format(urlBaseForTiles, "Mapa_turystyczna_draroTec"),
                    UrlForLegend = string.Format(urlBase, "Mapa_turystyczna_draroTec_dynamic"),
                    BelmetecMapLayer = new Layer("Mapa_turystyczna_draroTec_dynamic")
                    {
                        DataSource = new ArcGISDynamicProvider(ServerSetting.Redirect(string.Format(urlBase, "Mapa_turystyczna_draroTec_dynamic")))
                        {
                            // EPSG:3857 is spherical Web Mercator, the projection of the
                            // GlobalSphericalMercator grid used by the tiled maps, so the dynamic
                            // images line up with them.
                            CRS = "EPSG:3857"
                        }, Name = string.Format(urlBase, "Mapa_turystyczna_draroTec_dynamic"),
                        Style = new RasterStyle() { }
                    },
                    PathToStaticLegend = AppResources.TouristMapLegend,
                    BelmetecMapType = BelmetecMapTypes.Tourist
                });
            #endregion
            // The prohibited-access and fire-danger maps are listed only when all is true;
            // GetBasicBelmetecMap and GetBelmetecMapByUrl always build with true, so both can
            // reach them.
            if (all)
            {
                #region Prohibited Map Map
                    // UrlToDownload here is the WMS endpoint under /arcgis/services rather than a
                    // tile base, while the layer itself draws from the REST MapServer through
                    // ArcGISDynamicProvider.
                    _belmetecMapItems.Add(new BelmetecMapItem()
                    {
                        ListViewText = AppResources.ForestProhibitedMap,
                        UrlToDownload = "https://mobile-mapserver.forestdata.example/arcgis/services/Mobile/Mapa_zakazow_wstepu_do_lasu_draroTec/MapServer/WMSServer",
                        UrlForLegend = string.Format(urlBase, "Mapa_zakazow_wstepu_do_lasu_draroTec"),
                        BelmetecMapLayer = new ImageLayer("Mapa_zakazow_wstepu_do_lasu_draroTec")
                        {
                            DataSource = new ArcGISDynamicProvider(ServerSetting.Redirect(string.Format(urlBase, "Mapa_zakazow_wstepu_do_lasu_draroTec")))
                            {
                                CRS = "EPSG:3857"
                            },
                            Name = string.Format(urlBase, "Mapa_zakazow_wstepu_do_lasu_draroTec"),
                            Style = new RasterStyle() { }
                        },
                        PathToStaticLegend = AppResources.ForestProhibitedMapLegend,
                        BelmetecMapType = BelmetecMapTypes.Prohibited
                    });
                #endregion

                #region FireDangerMap
                    // Built the same way as the prohibited-access map; its Name contains
                    // pozarowego, which SetBelmetecMap matches in order to rebuild it as a dynamic
                    // layer.
                    _belmetecMapItems.Add(new BelmetecMapItem()
                    {
                        ListViewText = AppResources.FireDangerMap,
                        UrlToDownload = "https://mobile-mapserver.forestdata.example/arcgis/services/Mobile/Mapa_zagrozenia_pozarowego_draroTec/MapServer/WMSServer",
                        UrlForLegend = string.Format(urlBase, "Mapa_zagrozenia_pozarowego_draroTec"),
                        BelmetecMapLayer = new ImageLayer("Mapa_zagrozenia_pozarowego_draroTec")
                        {
                            DataSource = new ArcGISDynamicProvider(ServerSetting.Redirect(string.Format(urlBase, "Mapa_zagrozenia_pozarowego_draroTec")))
                            {
                                CRS = "EPSG:3857"
                            },
                            Name = string.Format(urlBase, "Mapa_zagrozenia_pozarowego_draroTec"),
                            Style = new RasterStyle() { }
                        },
                        PathToStaticLegend = AppResources.FireDangerMapLegend,
                        BelmetecMapType = BelmetecMapTypes.FireDanger
                    });
                #endregion
            }
            // Holds seven entries when all is false or nine when it is true, in the order they
            // were added.
            return _belmetecMapItems;    
        }
        

        /// <summary>
        /// Sets the map view model's current layer from an entry. Entries whose layer Name marks a
        /// dynamic service get a freshly built ImageLayer, and all others hand over their stored
        /// layer object.
        /// </summary>
        public void SetBelmetecMap(BelmetecMapItem belmetecMap)
        {
            // Matching is by case-insensitive substring of the Name, which for these three maps is
            // the MapServer URL; e.g. .../Mobile/Mapa_turystyczna_draroTec_dynamic/MapServer
            // contains turystyczna. A null entry, layer or Name throws NullReferenceException
            // here.
            if(belmetecMap.BelmetecMapLayer.Name.ToLowerInvariant().Contains("turystyczna") || belmetecMap.BelmetecMapLayer.Name.ToLowerInvariant().Contains("zakazow_wstepu")
                || belmetecMap.BelmetecMapLayer.Name.ToLowerInvariant().Contains("pozarowego"))
            {
                // When the entry carries Capabilities they go to the provider constructor;
                // otherwise only the URL is given. Either way the Name is first passed through
                // ServerSetting.Redirect, as in GetBelmetecMapItems.
                ArcGISDynamicProvider provider = belmetecMap.Capabilities != null ? new ArcGISDynamicProvider(ServerSetting.Redirect(belmetecMap.BelmetecMapLayer.Name), belmetecMap.Capabilities) : new ArcGISDynamicProvider(ServerSetting.Redirect(belmetecMap.BelmetecMapLayer.Name));
                // Same EPSG:3857 as the providers built in GetBelmetecMapItems, keeping the images
                // aligned with the tiled maps.
                provider.CRS = "EPSG:3857";
                // The new layer keeps the entry's Name, so its URL key is unchanged, but it is a
                // different object from belmetecMap.BelmetecMapLayer, which stays untouched.
                var dynamicLayer = new ImageLayer(belmetecMap.BelmetecMapLayer.Name)
                {
                    DataSource = provider,
                    Name = belmetecMap.BelmetecMapLayer.Name,
                    Style = new RasterStyle() { }
                };
                // Both branches end in this one assignment; nothing is added to or removed from
                // the stored list.
                App.Locator.Map.CurrentBelmetecMap = dynamicLayer;
            }
            else
                App.Locator.Map.CurrentBelmetecMap = belmetecMap.BelmetecMapLayer;
        }

        /// <summary>
        /// Returns the standard map's tile layer, building the full list first if none is stored.
        /// The layer returned is the same object held in the list.
        /// </summary>
        public ILayer GetBasicBelmetecMap()
        {
            if (_belmetecMapItems == null || _belmetecMapItems.Count == 0)
                _belmetecMapItems = GetBelmetecMapItems(true);
            // The first entry is the standard map, since GetBelmetecMapItems always adds it first.
            if(_belmetecMapItems.Count > 0)
                return _belmetecMapItems[0].BelmetecMapLayer;
            // Not reached after a build, since GetBelmetecMapItems adds at least seven entries.
            return null;
        }

        /// <summary>
        /// Finds the layer whose Name equals url exactly, using string.Equals, which is ordinal and
        /// case-sensitive. For tiled maps the key is the tile base with a trailing slash, e.g.
        /// .../Mobile/Mapa_siedlisk_draroTec/MapServer/tile/, and for dynamic maps it is the
        /// MapServer root without one.
        /// </summary>
        public ILayer GetBelmetecMapByUrl(string url)
        {
            // Clearing forces the check below to rebuild the full list on every call. Because the
            // field is the collection last handed out by GetBelmetecMapItems, observers of that
            // collection see it emptied before the field points to the new list.
            _belmetecMapItems?.Clear();
            if (_belmetecMapItems == null || _belmetecMapItems.Count == 0)
                _belmetecMapItems = GetBelmetecMapItems(true);
            if (_belmetecMapItems.Count > 0)
                return _belmetecMapItems.Where(x => x.BelmetecMapLayer.Name.Equals(url)).Select(x => x.BelmetecMapLayer).FirstOrDefault();
            // Not reached after the rebuild; when no Name matches, FirstOrDefault above already
            // returns null.
            return null;
        }
    }
}
