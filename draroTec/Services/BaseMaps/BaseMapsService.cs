/*
 * Builds the list of selectable base map tile layers, looks one up by layer name, and stores the
 * chosen one in the app's map state. GetBaseMapItems rebuilds and caches the list,
 * GetBaseMapByName fills that cache when it is empty before searching it, and SetBasemap writes to
 * App.Locator.Map.CurrentBasemap. Every tile source is given ServerSetting.Redirect to configure
 * its HTTP requests. Which OpenStreetMap layer is built depends on the map control's state when
 * the list is created.
 */
using BruTile;
using BruTile.Web;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using draroTec.Model.BaseMaps;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace draroTec.Services.BaseMaps
{
    internal class BaseMapsService : IBaseMapsService
    {
        /// <summary>
        /// Null until GetBaseMapItems first runs, then shared with GetBaseMapByName.
        /// </summary>
        private ObservableCollection<BaseMapItem> _baseMapItems;

        public ObservableCollection<BaseMapItem> GetBaseMapItems()
        {
            // Each call creates new layer objects and replaces the cache, so layers from an
            // earlier call are no longer in it.
            _baseMapItems = new ObservableCollection<BaseMapItem>{
                new BaseMapItem { ListViewText = "OpenStreetMap", BaseMapLayer = CreateOpenStreetMapLayer() },

                //BingMaps:
                new BaseMapItem { ListViewText = Resources.Localization.AppResources.BingRoads, BaseMapLayer = new TileLayer(BruTile.Predefined.KnownTileSources.Create(BruTile.Predefined.KnownTileSource.BingRoads, configureHttpRequestMessage: ServerSetting.Redirect)) {Name = "base:BingRoads" } },

                //ESRI base maps:
                new BaseMapItem { ListViewText = Resources.Localization.AppResources.EsriWorldImagery, BaseMapLayer = new TileLayer(new HttpTileSource(tileSchema: new BruTile.Predefined.GlobalSphericalMercator(0, 19), urlFormatter:
                    "https://services.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}", name: "", configureHttpRequestMessage: ServerSetting.Redirect)) {Name = "base:EsriWorldImagery" } },
                new BaseMapItem { ListViewText = Resources.Localization.AppResources.EsriWorldTopo, BaseMapLayer = new TileLayer(BruTile.Predefined.KnownTileSources.Create(BruTile.Predefined.KnownTileSource.EsriWorldTopo, configureHttpRequestMessage: ServerSetting.Redirect)) {Name = "base:EsriWorldTopo" } },
                new BaseMapItem { ListViewText = Resources.Localization.AppResources.EsriWorldDarkGrayBase, BaseMapLayer = new TileLayer(BruTile.Predefined.KnownTileSources.Create(BruTile.Predefined.KnownTileSource.EsriWorldDarkGrayBase, configureHttpRequestMessage: ServerSetting.Redirect)) {Name = "base:EsriWorldDarkGrayBase" } },

              new BaseMapItem { ListViewText = Resources.Localization.AppResources.NoBasemap, BaseMapLayer = null }
            }; 

            return _baseMapItems;
        }

        public void SetBasemap(Mapsui.Layers.ILayer basemap)
        {
            // Assigns the layer as given, including null for the no-base-map entry.
            App.Locator.Map.CurrentBasemap = basemap;
        }

        public Mapsui.Layers.ILayer GetBaseMapByName(string name)
        {
            // A null or empty cache is filled first, so a lookup works without calling
            // GetBaseMapItems beforehand.
            if (_baseMapItems == null || _baseMapItems.Count == 0)
                _baseMapItems = GetBaseMapItems();

            // The filter also accepts the entry with a null layer, so FirstOrDefault returns
            // whichever comes first in list order. The null entry is last, so "base:EsriWorldTopo"
            // returns that entry's layer, while an unknown name such as "xyz" reaches the null
            // entry and yields null.
            if (_baseMapItems.Count > 0)
                return _baseMapItems.Where(x => x.BaseMapLayer == null || (x.BaseMapLayer != null && x.BaseMapLayer.Name.Equals(name))).Select(x => x.BaseMapLayer).FirstOrDefault();
            else
            return null;
        }

        public TileLayer CreateOpenStreetMapLayer()
        {
            // Default layer with zoom levels 0 to 18 and a hyperlink attribution widget.
            TileLayer tileLayer = new TileLayer(new HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(0, 18), "https://tiles.maps.example/hot/{z}/{x}/{y}.png", configureHttpRequestMessage: ServerSetting.Redirect)) { Name = "OpenStreetMap", Attribution = new Mapsui.Widgets.ButtonWidgets.HyperlinkWidget { Text= "© OpenStreetMap contributors" } };

            // Without a map control or resolutions, for example when the list is built before the
            // map exists, the default layer is returned.
            if (App.Locator.Map.MapControl == null || App.Locator.Map.MapControl.Map.Navigator.Resolutions == null || App.Locator.Map.MapControl.Map.Navigator.Resolutions.Count == 0)
                return tileLayer;

            var resolutions = App.Locator.Map.MapControl.Map.Navigator.Resolutions;
            var currentResolution = App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution;

            // Smaller resolution values mean closer zoom. With 20 resolutions, a viewport
            // resolution at or below resolutions[12] builds the alternative layer. With fewer than
            // 14 resolutions, it is always built.
            if (resolutions.Count < 14 || currentResolution <= resolutions[12])
            {

                var httpClient = new HttpClient();
                // The client sends a fixed User-Agent with its tile requests.
                httpClient.DefaultRequestHeaders.Add("User-Agent", "drarotec");


                var openStreetMapAttribution = new BruTile.Attribution(
                    "© OpenStreetMap contributors",
                    "https://www.openstreetmap.org/copyright"
                );


                // {s} rotates requests across the a, b and c subdomains, and the schema uses its
                // default levels.
                var openStreetMapTileSource = new HttpTileSource(
                    new BruTile.Predefined.GlobalSphericalMercator(),
                    @"https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png",
                    new string[] { "a", "b", "c" },
                    null,
                    "OpenStreetMap",
                    null,
                    openStreetMapAttribution,
                    ServerSetting.Redirect
                );


                // Uses the same Name as the default layer, so a lookup by "OpenStreetMap" matches
                // whichever variant was built.
                var openStreetMapLayer = new TileLayer(openStreetMapTileSource, httpClient: httpClient)
                {
                    Name = "OpenStreetMap"
                };

                return openStreetMapLayer;
            }
            else
                return tileLayer;
        }
    }
}
