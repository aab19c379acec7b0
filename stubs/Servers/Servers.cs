// Stand-in for every server the app calls (the ArcGIS map server, the offline package server, the
// base-map tile servers, the messages and usage SOAP service, the parcel and address services and
// WMS): one HTTP listener on the loopback address answers them all from the small data files in
// Data/. The app's server setting sends https://host/path?query to {Address}/host/path?query, so
// the first path segment names the server asked.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace draroTec.Stubs
{
    /// <summary>
    /// The servers, started in-process: <c>var servers = Servers.Start();</c>, point the app's
    /// server setting at <see cref="Address"/>, and <c>Dispose()</c> at the end.
    /// </summary>
    public sealed partial class Servers : IDisposable
    {
        private sealed record Reply(int Status, string ContentType, byte[] Body, DateTime? LastModified = null);

        private sealed record Layer(int Id, string Name, string Key, bool Visible, string Data, Func<IAttributesTable, bool> Filter, string[] Legend);

        private sealed record Service(string Name, string Title, uint Color, Layer[] Layers, string Crs);

        private static readonly GeometryFactory Factory = new GeometryFactory(new PrecisionModel(), 3857);
        private static readonly JObject Config = JObject.Parse(Resource("services.json"));
        private static readonly Dictionary<string, List<IFeature>> Data = typeof(Servers).Assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".geojson")).ToDictionary(n => n[..^8], n => new GeoJsonReader().Read<FeatureCollection>(Resource(n)).ToList());
        private static readonly Dictionary<string, Service> Services = ((JObject)Config["services"]).Properties().ToDictionary(p => p.Name,
            p => new Service(p.Name, (string)p.Value["title"] ?? p.Name, Convert.ToUInt32((string)p.Value["color"], 16),
                ((bool?)p.Value["common"] == true ? Config["common"].Concat(p.Value["layers"]) : p.Value["layers"]).Select(l =>
                    new Layer((int)l["id"], (string)l["name"], (string)l["key"] ?? (string)l["id"], (bool?)l["visible"] ?? true,
                        (string)l["data"], ParseWhere((string)l["where"]), l["legend"]?.ToObject<string[]>() ?? new[] { "" })).ToArray(),
                (string)p.Value["crs"] ?? "EPSG:3857"));
        private static readonly DateTime PackageDate = DateTime.Parse((string)Config["packageDate"], CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal);
        private static readonly ConcurrentDictionary<(int, int, uint), byte[]> Pngs = new ConcurrentDictionary<(int, int, uint), byte[]>();
        private static readonly Reply NotFound = new Reply(404, "text/plain", Encoding.UTF8.GetBytes("Not found"));

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IReadOnlyDictionary<string, string>> _usedTools = new List<IReadOnlyDictionary<string, string>>();

        /// <summary>The servers' address, e.g. "http://127.0.0.1:PORT", without a trailing slash.</summary>
        public string Address { get; }

        /// <summary>Every SaveUsedTool call received so far: its argument elements by name.</summary>
        public IReadOnlyList<IReadOnlyDictionary<string, string>> UsedTools
        {
            get { lock (_usedTools) return _usedTools.ToArray(); }
        }

        private Servers(int port)
        {
            Address = "http://" + IPAddress.Loopback + ":" + port;
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            _ = Listen();
        }

        /// <summary>Starts the servers on a free loopback port.</summary>
        public static Servers Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Servers(port);
        }

        public void Dispose() => _listener.Close();

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                var raw = request.RawUrl ?? "/";
                var mark = raw.IndexOf('?');
                var args = HttpUtility.ParseQueryString(mark < 0 ? "" : raw[(mark + 1)..]);
                var body = request.HasEntityBody ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : "";
                if (request.ContentType?.Contains("x-www-form-urlencoded") == true)
                    args.Add(HttpUtility.ParseQueryString(body));
                // Empty segments drop out, so ".../Mobile//Mapa..." reads as ".../Mobile/Mapa...".
                var segments = Uri.UnescapeDataString(mark < 0 ? raw : raw[..mark]).Split('/', StringSplitOptions.RemoveEmptyEntries);
                reply = segments.Length == 0 ? NotFound : Route(segments[0], "/" + string.Join("/", segments.Skip(1)), args, body, request);
            }
            catch (Exception e)
            {
                reply = new Reply(500, "text/plain", Encoding.UTF8.GetBytes(e.ToString()));
            }

            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Body.Length;
            if (reply.LastModified != null)
                response.Headers[HttpResponseHeader.LastModified] = reply.LastModified.Value.ToString("R");
            if (request.HttpMethod != "HEAD")
                response.OutputStream.Write(reply.Body);
            response.Close();
        }

        private Reply Route(string host, string path, NameValueCollection args, string body, HttpListenerRequest request)
        {
            var operation = args["request"]?.ToLowerInvariant();
            if (operation is "getcapabilities" or "getmap" or "getfeatureinfo" or "getlegendgraphic")
                return Wms(host, path, operation, args);
            if (operation == "getaddress")
                return AddressService(args);
            if (operation != null && operation.StartsWith("get") && operation.EndsWith("byid"))
                return Parcel(operation, args);
            if (request.HttpMethod == "POST" && (request.ContentType?.Contains("xml") == true || request.Headers["SOAPAction"] != null))
                return Soap(body);
            if (path.Contains("/rest/services/Mobile/", StringComparison.OrdinalIgnoreCase))
                return MapServer(path, args);
            if (path.StartsWith("/drarotec/"))
                return Package(path);
            // Every other image request is a base-map tile, in an opaque colour of its base map: the
            // path without the tile's numbers (subdomains and keys aside) names the map.
            var map = new string(path.Where(c => !char.IsDigit(c)).ToArray());
            // Tiles are PNG even when the path ends in .jpg or .jpeg and are sent as image/png,
            // whereas a JPEG tile server answers with JPEG data.
            return path.Contains("/tile/") || path.EndsWith(".png") || path.EndsWith(".jpeg") || path.EndsWith(".jpg")
                ? Image(Png(256, 256, map.Aggregate(17u, (hash, c) => hash * 31 + c) | 0xFF)) : NotFound;
        }

        private static string Resource(string name)
        {
            using var reader = new StreamReader(typeof(Servers).Assembly.GetManifestResourceStream(name)!);
            return reader.ReadToEnd();
        }

        private static Reply Json(object value, bool indented = false) => new Reply(200, "application/json; charset=utf-8",
            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None)));

        private static Reply Text(string text, string type = "text/plain; charset=utf-8") => new Reply(200, type, Encoding.UTF8.GetBytes(text));

        private static Reply Image(byte[] png) => new Reply(200, "image/png", png);

        /// <summary>The features of a layer: its data file's features that pass the layer's where-clause.</summary>
        private static IEnumerable<IFeature> Features(Layer layer) => Data[layer.Data].Where(f => layer.Filter(f.Attributes));

        /// <summary>Attribute names; those starting with "_" only sort the data into layers and are not answered.</summary>
        private static string[] Names(IAttributesTable attributes) => attributes.GetNames().Where(n => !n.StartsWith("_")).ToArray();

        private static Envelope Extent(IEnumerable<Layer> layers)
        {
            var extent = new Envelope();
            foreach (var feature in layers.SelectMany(Features))
                extent.ExpandToInclude(feature.Geometry.EnvelopeInternal);
            return extent;
        }

        /// <summary>Finds a service by name; an "_en" twin answers with the English names.</summary>
        private static Service FindService(string name, out bool english)
        {
            english = name.EndsWith("_en");
            name = english ? name[..^3] : name;
            return Services.GetValueOrDefault(name) ?? Services.GetValueOrDefault(name.Replace("_dynamic", ""));
        }

        /// <summary>Names and labels in the data are "Polish|English".</summary>
        private static string Pick(string text, bool english)
        {
            var parts = text.Split('|');
            return english && parts.Length > 1 ? parts[1] : parts[0];
        }

        private static string Str(object value) => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static double[] Numbers(string text) => string.IsNullOrEmpty(text) ? null
            : text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>A plain PNG of one colour (RGBA); 0 is transparent.</summary>
        private static byte[] Png(int width, int height, uint rgba) => Pngs.GetOrAdd((width, height, rgba), _ =>
        {
            var row = new byte[width * 4 + 1];
            for (var i = 0; i < width; i++)
                BinaryPrimitives.WriteUInt32BigEndian(row.AsSpan(1 + i * 4), rgba);
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
                for (var y = 0; y < height; y++)
                    zlib.Write(row);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;
            header[9] = 6;
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", pixels.ToArray()), ("IEND", Array.Empty<byte>()) })
            {
                var chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                var crc = ~0u;
                foreach (var b in chunk)
                {
                    crc ^= b;
                    for (var k = 0; k < 8; k++)
                        crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
                var number = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
                png.Write(number);
                png.Write(chunk);
                BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
                png.Write(number);
            }
            return png.ToArray();
        });
    }
}
