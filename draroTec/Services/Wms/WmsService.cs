/*
 * Keeps the list of WMS services and turns them into map layers. GetWmsServiceItems reads the
 * saved services from App.Database, seeds any predefined service whose address is missing, and
 * wraps each service in a WmsGroup holding its layers, with predefined names translated.
 * Capabilities come from GetServiceCapabilitiesAsync, and the synchronous readers wait on it
 * through GetCapabilities. CreateAndSaveWmsService reads the version, the GetFeatureInfo formats
 * and the named layers before it saves. CreateServiceLayer builds a tile layer whose GetMap URLs
 * come from BruTile's WMS-C builder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BruTile.Predefined;
using BruTile.Web;
using BruTile.Wmsc;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using Mapsui.Tiling.Layers;
using Xamarin.Forms;

namespace draroTec.Services.Wms
{
    /// <summary>
    /// User-entered and predefined WMS services: capabilities, and the connected layers drawn as
    /// 256 px GetMap tiles in EPSG:3857. Every request goes through ServerSetting.
    /// </summary>
    public class WmsService : IWmsService
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        /// <summary>
        /// One client is shared by every call, and a request that gets no answer throws after 30
        /// seconds.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Seeded on first run. Their names keep "ortofotomapa", which the identify tool uses to
        /// leave them out of GetFeatureInfo.
        /// </summary>
        private static readonly (string Pl, string En, string Address, string Layer)[] Predefined =
        {
            ("Ortofotomapa", "Ortofotomapa (orthophoto map)",
                "https://mapy.geoportal.example/wss/service/PZGIK/ORTO/WMS/StandardResolution", "Raster")
        };

        public ObservableCollection<WmsGroup> GetWmsServiceItems()
        {
            var services = App.Database.GetWmsServices();
            // Predefined services are matched to saved ones by address. A missing one gets Order
            // equal to the current count: with three saved services, the orthophoto map gets Order
            // 3.
            foreach (var predefined in Predefined.Where(p => services.All(s => s.Address != p.Address)))
            {
                var service = new BelmetecWmsService
                {
                    Name = predefined.Pl, Address = predefined.Address, Order = services.Count, IsServicePredefined = true,
                    IgnoreLayers = true,
                    Layers = new List<BelmetecWmsServiceLayer> { new BelmetecWmsServiceLayer { Name = predefined.Layer, InnerName = predefined.Layer } }
                };
                App.Database.SaveWmsServiceAsync(service);
                // It is added to the in-memory list as well, so it shows up in the groups and the
                // next seeded service's Order counts it.
                services.Add(service);
            }

            var groups = new ObservableCollection<WmsGroup>(services.OrderBy(x => x.Order).Select(x => CreateGroup(x, x.Order, x.IgnoreLayers)));
            // A null culture leaves the predefined names in Polish, because only "en" picks the
            // English name.
            Translate(groups, AppResources.Culture?.TwoLetterISOLanguageName);
            return groups;
        }

        /// <summary>
        /// Runs off the UI thread (the loading popup); the token is checked before saving.
        /// </summary>
        public WmsGroup CreateAndSaveWmsService(string name, string address, int order, CancellationToken cancellationToken,
            bool isPredefined = false, bool ignoreLayers = false)
        {
            var service = new BelmetecWmsService { Name = name, Address = address, Order = order, IsServicePredefined = isPredefined };
            // Capabilities are read before anything is saved, so an unreachable or non-WMS address
            // throws and saves nothing.
            var capabilities = GetCapabilities(service.AddressWithProxyIfNeeded);
            // This may be null when the root has no version attribute; CreateServiceLayer fetches
            // it again when it is empty.
            service.Version = capabilities.Root?.Attribute("version")?.Value;
            service.FeatureInfoFormats = ReadFeatureInfoFormats(capabilities);
            // Descendants also reaches nested layers. Only layers with a Name can be requested, so
            // group layers that have only a Title are skipped, and the shown name falls back from
            // Title to Name.
            service.Layers = capabilities.Descendants().Where(x => x.Name.LocalName == "Layer" && Child(x, "Name") != null)
                .Select(x => new BelmetecWmsServiceLayer
                {
                    InnerName = Child(x, "Name"),
                    Name = Child(x, "Title") ?? Child(x, "Name"),
                    LegendUrl = LegendUrl(x)
                }).ToList();
            // The token is checked only once the capabilities have arrived, so a cancel during the
            // fetch takes effect afterwards. Wait(cancellationToken) stops waiting on cancel, but
            // the save that was started continues.
            cancellationToken.ThrowIfCancellationRequested();
            App.Database.SaveWmsServiceAsync(service).Wait(cancellationToken);
            return CreateGroup(service, order, ignoreLayers);
        }

        /// <summary>
        /// EPSG:3857 or one of its other codes among the CRS (1.3.0) or SRS (1.1.1) entries.
        /// </summary>
        public bool AreServiceCoordinateSystemsSupported(string address) =>
            GetCapabilities(address).Descendants().Where(x => x.Name.LocalName == "CRS" || x.Name.LocalName == "SRS")
                .Any(x => new[] { "EPSG:3857", "EPSG:900913", "EPSG:102100" }.Any(x.Value.ToUpperInvariant().Contains));

        public void Translate(ObservableCollection<WmsGroup> wmsServices, string culture)
        {
            // Only predefined groups are renamed, and each is matched to its Predefined entry by
            // address.
            foreach (var group in wmsServices.Where(x => x.Service.IsServicePredefined))
            {
                var predefined = Predefined.FirstOrDefault(x => x.Address == group.Service.Address);
                // When no entry matches, FirstOrDefault returns a default tuple whose Address is
                // null, so the group keeps its name.
                if (predefined.Address != null) group.DisplayedName = culture == "en" ? predefined.En : predefined.Pl;
            }
        }

        /// <summary>
        /// This blocks the caller until the capabilities arrive or the 30 second timeout throws, as
        /// GetFeatureInfoFormats and AreServiceCoordinateSystemsSupported do too.
        /// </summary>
        public string GetWmsVersion(string address) => GetCapabilities(address).Root?.Attribute("version")?.Value;

        public IList<string> GetFeatureInfoFormats(string address) => ReadFeatureInfoFormats(GetCapabilities(address));

        /// <summary>
        /// Throws when the service cannot be reached or does not answer with WMS capabilities.
        /// </summary>
        public async Task<XDocument> GetServiceCapabilitiesAsync(string url)
        {
            var document = XDocument.Parse(await HttpClient.GetStringAsync(
                ServerSetting.Redirect(WithQuery(url, "SERVICE=WMS&REQUEST=GetCapabilities"))));
            // A root name ending in "Capabilities" accepts both WMS_Capabilities (1.3.0) and
            // WMT_MS_Capabilities (1.1.1). An exception report is rejected here, and text that is
            // not XML has already thrown in Parse.
            if (document.Root?.Name.LocalName.EndsWith("Capabilities") != true)
                throw new InvalidDataException("No WMS capabilities at " + url);
            return document;
        }

        /// <summary>
        /// The layers are the connected ones, or all of them when the service ignores its layers.
        /// </summary>
        public async Task<Tuple<TileLayer, string>> CreateServiceLayer(BelmetecWmsService item)
        {
            try
            {
                // The version is filled in on the item only when it is missing, which costs one
                // extra capabilities request.
                if (string.IsNullOrEmpty(item.Version))
                    item.Version = (await GetServiceCapabilitiesAsync(item.AddressWithProxyIfNeeded)).Root?.Attribute("version")?.Value;
                // The tiles use spherical Mercator with a top-left origin, PNG images and zoom
                // levels 0 to 19.
                var schema = new GlobalSphericalMercator("image/png", BruTile.YAxis.OSM, 0, 19, null);
                // When IgnoreLayers is false and no layer is connected, this sequence is empty.
                var layers = item.Layers.Where(x => item.IgnoreLayers || x.Connected).Select(x => x.InnerName.Trim());
                // An empty STYLES asks for each layer's default style, and TRANSPARENT lets the
                // layers beneath show through.
                var urlBuilder = new WmscUrlBuilder(item.AddressWithProxyIfNeeded, schema, layers, null,
                    new Dictionary<string, string> { { "STYLES", "" }, { "TRANSPARENT", "true" } }, item.Version);
                // The hook rewrites every tile request through ServerSetting just before it is
                // sent.
                var source = new HttpTileSource(schema, urlBuilder, item.Name, configureHttpRequestMessage: ServerSetting.Redirect);
                return Tuple.Create(new TileLayer(source), (string)null);
            }
            catch (Exception e)
            {
                // The caller gets a null layer and a localized message that names the service,
                // instead of an exception.
                await Logger.Error(e);
                return Tuple.Create((TileLayer)null, string.Format(AppResources.WmsErrorLong, item.Name));
            }
        }

        private static WmsGroup CreateGroup(BelmetecWmsService service, int order, bool ignoreLayers)
        {
            var group = new WmsGroup(service, order, ignoreLayers);
            foreach (var layer in service.Layers) group.Add(layer);
            return group;
        }

        /// <summary>
        /// Blocks on a pool thread, so callers on the UI thread do not deadlock.
        /// </summary>
        private XDocument GetCapabilities(string address) =>
            Task.Run(() => GetServiceCapabilitiesAsync(address)).GetAwaiter().GetResult();

        /// <summary>
        /// Returns an empty list when the capabilities have no GetFeatureInfo operation.
        /// </summary>
        private static IList<string> ReadFeatureInfoFormats(XDocument capabilities) =>
            capabilities.Descendants().Where(x => x.Name.LocalName == "GetFeatureInfo").Elements()
                .Where(x => x.Name.LocalName == "Format").Select(x => x.Value.Trim()).ToList();

        /// <summary>
        /// Returns the first href under any Style's LegendURL OnlineResource, such as xlink:href,
        /// or null when the layer has no legend.
        /// </summary>
        private static string LegendUrl(XElement layer) =>
            layer.Elements().Where(x => x.Name.LocalName == "Style").Elements().Where(x => x.Name.LocalName == "LegendURL")
                .Elements().Where(x => x.Name.LocalName == "OnlineResource").Attributes()
                .FirstOrDefault(x => x.Name.LocalName == "href")?.Value;

        private static string Child(XElement element, string name) =>
            element.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;

        private static string WithQuery(string address, string query)
        {
            var trimmed = address.TrimEnd('?', '&');
            return trimmed + (trimmed.Contains("?") ? "&" : "?") + query;
        }
    }
}
