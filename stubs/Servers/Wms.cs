// Stand-in for a WMS server (1.3.0, EPSG:3857 or the service's "crs"): capabilities, GetMap and legend pictures
// (placeholders) and GetFeatureInfo, which selects the features of the queried layers under the
// clicked pixel. Addresses in the capabilities keep the asked host, for the app's server
// setting to send on. ".../{Service}/MapServer/WMSServer" answers for that map service (not found
// for an unknown one); another address answers for the service that Data/services.json keys by its
// path, else for the "Obszary_chronione" service. GetMap colours only where the asked LAYERS lie.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NetTopologySuite.Geometries;

namespace draroTec.Stubs
{
    public sealed partial class Servers
    {
        private static readonly XNamespace W = "http://www.opengis.net/wms";
        private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";

        private static Reply Wms(string host, string path, string operation, NameValueCollection args)
        {
            var match = Regex.Match(path, @"/([^/]+)/MapServer/WMSServer", RegexOptions.IgnoreCase);
            var service = match.Success ? FindService(match.Groups[1].Value, out _)
                : Services.GetValueOrDefault(path) ?? Services["Obszary_chronione"];
            if (service == null)
                return NotFound;
            var box = Numbers(args["BBOX"]);
            // WIDTH and HEIGHT fall back to 20 here, while a WMS 1.3.0 server needs both for
            // GetMap and answers a service exception when either is missing.
            var (width, height) = (int.Parse(args["WIDTH"] ?? "20"), int.Parse(args["HEIGHT"] ?? "20"));
            if (operation == "getcapabilities")
                return Text(Capabilities(service, "https://" + host + path).ToString(), "text/xml; charset=utf-8");
            // Every other operation, GetLegendGraphic and unknown ones included, gets a
            // single-colour picture. It uses the service colour, or 0 when the asked layers'
            // extent misses BBOX, and ignores FORMAT and STYLES. A WMS server draws the features
            // themselves and answers an unknown REQUEST with an OperationNotSupported exception.
            if (operation != "getfeatureinfo")
                return Image(Png(width, height,
                    box == null || Extent(service.Layers.Where(l => (args["LAYERS"] ?? "").Split(',').Contains(l.Key))).Intersects(new Envelope(box[0], box[2], box[1], box[3])) ? service.Color : 0));

            // The pixel's centre, grown by three pixels, in the map's x,y (EPSG:3857 keeps x,y order in 1.3.0).
            var (dx, dy) = ((box[2] - box[0]) / width, (box[3] - box[1]) / height);
            var i = double.Parse(args["I"] ?? args["X"], CultureInfo.InvariantCulture);
            var j = double.Parse(args["J"] ?? args["Y"], CultureInfo.InvariantCulture);
            // The query takes every feature within three pixels of the clicked pixel's centre and
            // ignores FEATURE_COUNT, which in WMS 1.3.0 limits how many features each layer
            // reports.
            var spot = Factory.CreatePoint(new Coordinate(box[0] + (i + 0.5) * dx, box[3] - (j + 0.5) * dy)).Buffer(3 * dx);
            var names = (args["QUERY_LAYERS"] ?? "").Split(',');
            var hits = service.Layers.Where(l => names.Contains(l.Key))
                .Select(l => (Layer: l, Features: Features(l).Where(f => f.Geometry.Intersects(spot)).ToList()))
                .Where(h => h.Features.Count > 0).ToList();
            string Name(string text) => XmlConvert.EncodeLocalName(text);

            if ((args["INFO_FORMAT"] ?? "").Contains("gml"))
                return Text(new XElement("msGMLOutput", new XAttribute(XNamespace.Xmlns + "gml", "http://www.opengis.net/gml"),
                    hits.Select(h => new XElement(Name(h.Layer.Key + "_layer"),
                        new XElement(XName.Get("name", "http://www.opengis.net/gml"), Pick(h.Layer.Name, false)),
                        h.Features.Select(f => new XElement(Name(h.Layer.Key + "_feature"),
                            Names(f.Attributes).Select(n => new XElement(Name(n), Str(f.Attributes[n])))))))).ToString(),
                    "application/vnd.ogc.gml; charset=utf-8");
            return Text(new XElement("FeatureInfoResponse", hits.Select(h => new XElement("FeatureInfoCollection",
                new XAttribute("layername", Pick(h.Layer.Name, false)),
                h.Features.Select(f => new XElement("FIELDS",
                    Names(f.Attributes).Select(n => new XAttribute(Name(n), Str(f.Attributes[n]) ?? ""))))))).ToString(),
                "text/xml; charset=utf-8");
        }

        private static XElement Capabilities(Service service, string url)
        {
            XElement Resource(string href) =>
                new XElement(W + "OnlineResource", new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "href", href));
            XElement Operation(string name, params string[] formats) => new XElement(W + name, formats.Select(f => new XElement(W + "Format", f)),
                new XElement(W + "DCPType", new XElement(W + "HTTP", new XElement(W + "Get", Resource(url + "?")))));
            XElement Box(Envelope e) => new XElement(W + "BoundingBox", new XAttribute("CRS", "EPSG:3857"),
                new XAttribute("minx", e.MinX), new XAttribute("miny", e.MinY), new XAttribute("maxx", e.MaxX), new XAttribute("maxy", e.MaxY));
            var extent = Extent(service.Layers);
            var (min, max) = (LonLat(extent.MinX, extent.MinY), LonLat(extent.MaxX, extent.MaxY));
            return new XElement(W + "WMS_Capabilities", new XAttribute("version", "1.3.0"), new XAttribute(XNamespace.Xmlns + "xlink", Xlink),
                new XElement(W + "Service", new XElement(W + "Name", "WMS"), new XElement(W + "Title", service.Title), Resource(url)),
                new XElement(W + "Capability",
                    new XElement(W + "Request", Operation("GetCapabilities", "text/xml"), Operation("GetMap", "image/png"),
                        Operation("GetFeatureInfo", "text/xml", "application/vnd.ogc.gml")),
                    new XElement(W + "Exception", new XElement(W + "Format", "XML")),
                    new XElement(W + "Layer", new XElement(W + "Title", service.Title), new XElement(W + "CRS", service.Crs),
                        new XElement(W + "EX_GeographicBoundingBox", new XElement(W + "westBoundLongitude", min[0]),
                            new XElement(W + "eastBoundLongitude", max[0]), new XElement(W + "southBoundLatitude", min[1]),
                            new XElement(W + "northBoundLatitude", max[1])),
                        Box(extent),
                        service.Layers.Select(l => new XElement(W + "Layer", new XAttribute("queryable", "1"),
                            new XElement(W + "Name", l.Key), new XElement(W + "Title", Pick(l.Name, false)), new XElement(W + "CRS", service.Crs),
                            Box(Extent(new[] { l })),
                            new XElement(W + "Style", new XElement(W + "Name", "default"), new XElement(W + "Title", "default"),
                                new XElement(W + "LegendURL", new XAttribute("width", 20), new XAttribute("height", 20),
                                    new XElement(W + "Format", "image/png"),
                                    Resource(url + "?SERVICE=WMS&REQUEST=GetLegendGraphic&VERSION=1.3.0&FORMAT=image/png&LAYER=" + l.Key))))))));
        }
    }
}
