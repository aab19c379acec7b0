// Stand-in for Mapsui.ArcGIS: ArcGISDynamicProvider, a Mapsui 5 provider over the map server's export images.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Mapsui.Layers;
using Mapsui.Providers;

namespace Mapsui.ArcGIS.DynamicProvider
{
    /// <summary>
    /// Draws an ArcGIS dynamic map service: each fetch requests one image of the fetched extent
    /// from "{url}/export" in EPSG:3857. With capabilities only their layers with
    /// defaultVisibility are shown; without, the server's default layers.
    /// </summary>
    public class ArcGISDynamicProvider : IProvider
    {
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly string _url;
        private readonly ArcGISDynamicCapabilities _capabilities;

        public ArcGISDynamicProvider(string url, ArcGISDynamicCapabilities capabilities = null)
        {
            _url = url;
            _capabilities = capabilities;
        }

        public string CRS { get; set; }

        public MRect GetExtent() => null;

        public async Task<IEnumerable<IFeature>> GetFeaturesAsync(FetchInfo fetchInfo)
        {
            var extent = fetchInfo.Extent;
            var url = string.Format(CultureInfo.InvariantCulture,
                "{0}/export?bbox={1},{2},{3},{4}&bboxSR=3857&imageSR=3857&size={5},{6}&format=png&transparent=true&f=image",
                _url, extent.MinX, extent.MinY, extent.MaxX, extent.MaxY,
                (int)(extent.Width / fetchInfo.Resolution), (int)(extent.Height / fetchInfo.Resolution));
            if (_capabilities != null)
            {
                // "-1" stands for no layer, since an empty list would show the default layers.
                var ids = _capabilities.layers.Where(x => x.defaultVisibility).Select(x => x.id.ToString(CultureInfo.InvariantCulture)).ToList();
                url += "&layers=show:" + (ids.Count > 0 ? string.Join(",", ids) : "-1");
            }

            var image = await HttpClient.GetByteArrayAsync(url);
            return new[] { new RasterFeature(new MRaster(image, extent)) };
        }
    }
}
