using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using draroTec.Services;
using Mapsui;
using Newtonsoft.Json.Linq;

namespace GeometryUtils
{
    /// <summary>
    /// Requests to the ArcGIS REST map server and to the parcel and address services. Every
    /// address goes through ServerSetting. The GET methods return null when the server answers
    /// with an error status and throw when it cannot be reached.
    /// </summary>
    public class ArcGISRequests
    {
        private const string ParcelServiceUrl = "https://uldk.geoportal.example/";
        private const string AddressServiceUrl = "https://services.geoportal.example/uug/";
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _baseUrl;

        public event EventHandler<IdentifyEventArgs> IdentifyFinished;
        public event EventHandler<string> IdentifyFailed;

        public ArcGISRequests(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public Task<string> GetStringAsync(string pathAndQuery) => GetAsync(_baseUrl + pathAndQuery);

        /// <summary>
        /// The parcel service answers plain text lines (status line first).
        /// </summary>
        public Task<string> GetStringForParcelAsync(string query) => GetAsync(ParcelServiceUrl + query);

        public Task<string> GetPointForAddressAsync(string query) => GetAsync(AddressServiceUrl + query);

        /// <summary>
        /// The same request as GetStringAsync, sent as a POST with the query as a form body, for
        /// where-clauses too long for a URL.
        /// </summary>
        public async Task<string> GetStringFormPostAsync(string pathAndQuery)
        {
            var parts = pathAndQuery.Split(new[] { '?' }, 2);
            var body = new StringContent(parts.Length > 1 ? parts[1] : "", Encoding.UTF8, "application/x-www-form-urlencoded");
            using (var response = await HttpClient.PostAsync(ServerSetting.Redirect(_baseUrl + parts[0]), body))
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }

        /// <summary>
        /// Fire-and-forget ArcGIS identify: the envelope of geometry against layerIds (null =
        /// all), with mapExtent and imageDisplay (width, height in pixels) giving the size of the
        /// tolerance in pixels, and resolution as the maxAllowableOffset of returned geometries.
        /// Raises IdentifyFinished with the results, or IdentifyFailed with a message.
        /// </summary>
        public async void Identify(string mapServerUrl, int tolerance, string[] layerIds, MRect geometry, double xmin,
            double ymin, double xmax, double ymax, double width, double height, double resolution, bool returnGeometry,
            int sr, string refInfo)
        {
            Result[] results;
            try
            {
                var query = string.Format(CultureInfo.InvariantCulture,
                    "/identify?f=json&geometry={0},{1},{2},{3}&geometryType=esriGeometryEnvelope&sr={4}&layers={5}" +
                    "&tolerance={6}&mapExtent={7},{8},{9},{10}&imageDisplay={11},{12},96&returnGeometry={13}" +
                    "&maxAllowableOffset={14}&ref={15}",
                    geometry.MinX, geometry.MinY, geometry.MaxX, geometry.MaxY, sr,
                    layerIds == null ? "all" : "all:" + string.Join(",", layerIds), tolerance, xmin, ymin, xmax, ymax,
                    (int)Math.Round(width), (int)Math.Round(height), returnGeometry ? "true" : "false", resolution,
                    Uri.EscapeDataString(refInfo ?? ""));
                var json = await GetAsync(mapServerUrl + query);
                var answer = json == null ? null : JObject.Parse(json);
                if (answer == null || answer["error"] != null)
                {
                    IdentifyFailed?.Invoke(this, answer?["error"]?.ToString() ?? "No answer from " + mapServerUrl);
                    return;
                }
                results = (answer["results"] as JArray ?? new JArray()).Select(x => new Result
                {
                    LayerName = (string)x["layerName"],
                    Attributes = (x["attributes"] as JObject ?? new JObject()).Properties().ToDictionary(p => p.Name,
                        p => p.Value.Type == JTokenType.Null ? "Null" : p.Value.ToString()),
                    Geometry = x["geometry"] as JObject
                }).ToArray();
            }
            catch (Exception e)
            {
                IdentifyFailed?.Invoke(this, e.Message);
                return;
            }
            IdentifyFinished?.Invoke(this, new IdentifyEventArgs(results));
        }

        private static async Task<string> GetAsync(string url)
        {
            using (var response = await HttpClient.GetAsync(ServerSetting.Redirect(url)))
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
    }
}
