// Stand-in for the ArcGIS REST map server (folder /arcgis/rest/services/Mobile/): capabilities,
// legends (with the "_en" twins), cached tiles, dynamic export, identify and query, answered from
// the layers in Data/services.json. Identify and query select the features by geometry, layer and
// where-clause; tile and export images are plain placeholder pictures.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;

namespace draroTec.Stubs
{
    public sealed partial class Servers
    {
        private const double Origin = 20037508.342789244;
        private const double Radius = 6378137;
        private static readonly object Sr = new { wkid = 102100, latestWkid = 3857 };

        private static Reply MapServer(string path, NameValueCollection args)
        {
            var match = Regex.Match(path, @"/rest/services/Mobile/([^/]+)/MapServer/?(.*)$", RegexOptions.IgnoreCase);
            var english = false;
            var service = match.Success ? FindService(match.Groups[1].Value, out english) : null;
            if (service == null)
                return NotFound;
            var operation = match.Groups[2].Value;
            var pretty = args["f"] == "pjson";
            if (operation == "")
                return Capabilities(service, english, pretty);
            if (operation == "legend")
                return Json(new
                {
                    layers = service.Layers.Select(l => new
                    {
                        layerId = l.Id,
                        layerName = Pick(l.Name, english),
                        layerType = "Feature Layer",
                        legend = l.Legend.Select((label, i) => new
                        {
                            label = Pick(label, english),
                            url = l.Id + "-" + i,
                            imageData = Convert.ToBase64String(Png(20, 20, service.Color + (uint)i * 0x30507000)),
                            contentType = "image/png",
                            height = 20,
                            width = 20
                        })
                    })
                }, pretty);
            if (operation == "identify")
                return Identify(service, english, args);
            if (operation == "export")
            {
                var box = Numbers(args["bbox"]);
                var size = Numbers(args["size"]) ?? new double[] { 400, 400 };
                var hit = box != null && Extent(service.Layers).Intersects(new Envelope(box[0], box[2], box[1], box[3]));
                // Only bbox and size are read. A real ArcGIS export also honours format, layers,
                // bboxSR and f (f=json gives a JSON description with an href), while this stub
                // always sends a PNG of one colour.
                return Image(Png((int)size[0], (int)size[1], hit ? service.Color : 0));
            }
            var tile = Regex.Match(operation, @"^tile/(\d+)/(\d+)/(\d+)$");
            if (tile.Success)
            {
                var size = 2 * Origin / Math.Pow(2, int.Parse(tile.Groups[1].Value));
                var (row, column) = (int.Parse(tile.Groups[2].Value), int.Parse(tile.Groups[3].Value));
                var bounds = new Envelope(-Origin + column * size, -Origin + (column + 1) * size, Origin - (row + 1) * size, Origin - row * size);
                return Image(Png(256, 256, Extent(service.Layers).Intersects(bounds) ? service.Color : 0));
            }
            var query = Regex.Match(operation, @"^(\d+)/query$");
            var layer = query.Success ? service.Layers.FirstOrDefault(l => l.Id == int.Parse(query.Groups[1].Value)) : null;
            return layer == null ? Error("Invalid URL") : Query(layer, args, pretty);
        }

        private static Reply Capabilities(Service service, bool english, bool pretty)
        {
            var extent = Extent(service.Layers);
            var box = new { xmin = extent.MinX, ymin = extent.MinY, xmax = extent.MaxX, ymax = extent.MaxY, spatialReference = Sr };
            // The answer has no tileInfo, so it does not describe a tile cache, even though tile
            // requests are served below; ArcGIS lists tileInfo for cached services.
            return Json(new
            {
                currentVersion = 10.81,
                mapName = service.Name,
                layers = service.Layers.Select(l => new
                {
                    id = l.Id,
                    name = Pick(l.Name, english),
                    parentLayerId = -1,
                    defaultVisibility = l.Visible,
                    subLayerIds = (int[])null,
                    minScale = 0,
                    maxScale = 0
                }),
                spatialReference = Sr,
                initialExtent = box,
                fullExtent = box,
                units = "esriMeters",
                supportedImageFormatTypes = "PNG32,PNG24,PNG,JPG",
                capabilities = "Map,Query,Data"
            }, pretty);
        }

        /// <summary>
        /// Every feature of the chosen layers ("all", "visible" or "top", optionally ":ids") that
        /// meets the geometry grown by the tolerance in pixels of mapExtent/imageDisplay.
        /// </summary>
        private static Reply Identify(Service service, bool english, NameValueCollection args)
        {
            var geometry = ParseGeometry(args["geometry"], args["sr"]);
            if (geometry == null)
                return Error("Invalid geometry");
            var extent = Numbers(args["mapExtent"]);
            var display = Numbers(args["imageDisplay"]);
            var perPixel = extent != null && display != null && display[0] > 0 ? (extent[2] - extent[0]) / display[0] : 1;
            var search = geometry.Buffer(double.Parse(args["tolerance"] ?? "0", CultureInfo.InvariantCulture) * perPixel);
            var spec = (args["layers"] ?? "all").Split(':');
            var ids = spec.Length > 1 ? spec[1].Split(',').Select(int.Parse).ToList() : null;
            var withGeometry = !"false".Equals(args["returnGeometry"], StringComparison.OrdinalIgnoreCase);

            var results = new JArray();
            // layerDefs is not read, so every feature of the chosen layers is searched; ArcGIS
            // applies each layer's layerDefs expression before identifying.
            foreach (var layer in service.Layers.Where(l => (ids == null || ids.Contains(l.Id)) && (spec[0] != "visible" || l.Visible)))
            {
                foreach (var feature in Features(layer).Where(f => f.Geometry.Intersects(search)))
                {
                    var names = Names(feature.Attributes);
                    var result = JObject.FromObject(new
                    {
                        layerId = layer.Id,
                        layerName = Pick(layer.Name, english),
                        displayFieldName = names[0],
                        value = Str(feature.Attributes[names[0]]) ?? "Null",
                        // Identify sends every value as a string, and "Null" for nulls.
                        attributes = names.ToDictionary(n => n, n => Str(feature.Attributes[n]) ?? "Null"),
                        geometryType = EsriType(feature.Geometry)
                    });
                    if (withGeometry)
                        result["geometry"] = JToken.FromObject(Esri(feature.Geometry));
                    results.Add(result);
                }
                if (spec[0] == "top" && results.Count > 0)
                    break;
            }
            return Json(new { results });
        }

        /// <summary>
        /// The layer's features that pass the where-clause and meet the geometry, with outFields,
        /// orderByFields and returnDistinctValues applied; f=geojson answers in WGS84 lon/lat.
        /// </summary>
        private static Reply Query(Layer layer, NameValueCollection args, bool pretty)
        {
            // Only the SQL subset that ParseWhere reads is accepted; ArcGIS takes full SQL
            // where-clauses, so other clauses get an error here but an answer there.
            var where = ParseWhere(args["where"]);
            if (where == null)
                return Error("Invalid where clause");
            var geometry = ParseGeometry(args["geometry"], args["inSR"]);
            // Every geometry is tested with intersects because spatialRel is not read; ArcGIS
            // honours spatialRel and only defaults to esriSpatialRelIntersects.
            var features = Features(layer).Where(f => where(f.Attributes) && (geometry == null || f.Geometry.Intersects(geometry)));
            foreach (var order in (args["orderByFields"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var parts = order.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Values are compared as ordinal strings, so numbers sort as text ("10" before
                // "9"), whereas ArcGIS sorts numeric fields by value.
                features = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                    ? features.OrderByDescending(f => Str(f.Attributes.GetOptionalValue(parts[0])), StringComparer.Ordinal)
                    : features.OrderBy(f => Str(f.Attributes.GetOptionalValue(parts[0])), StringComparer.Ordinal);
            }
            var outFields = args["outFields"];
            var rows = features.Select(f => (Feature: f, Attributes: (outFields is null or "" or "*" ? Names(f.Attributes)
                : outFields.Split(',')).ToDictionary(n => n, n => f.Attributes.GetOptionalValue(n))));
            if ("true".Equals(args["returnDistinctValues"], StringComparison.OrdinalIgnoreCase))
                rows = rows.GroupBy(r => string.Join("\u0001", r.Attributes.Values.Select(Str))).Select(g => g.First());
            var list = rows.ToList();
            // Geometry is returned only when returnGeometry is "true"; ArcGIS's query defaults
            // returnGeometry to true.
            var withGeometry = "true".Equals(args["returnGeometry"], StringComparison.OrdinalIgnoreCase);

            // Feature ids here are positions counted from 1, where ArcGIS gives each feature's
            // object ID; outSR is not read in either format.
            if (args["f"] == "geojson")
                return Json(new
                {
                    type = "FeatureCollection",
                    features = list.Select((r, i) => new
                    {
                        type = "Feature",
                        id = i + 1,
                        geometry = withGeometry ? GeoJson(r.Feature.Geometry) : null,
                        properties = r.Attributes
                    })
                });
            // Field types are guessed from the first non-null value and never come out as
            // esriFieldTypeOID, while ArcGIS takes them from the layer's schema.
            var fields = list.FirstOrDefault().Attributes?.Keys.ToList() ?? new List<string>();
            return Json(new
            {
                displayFieldName = fields.FirstOrDefault() ?? "",
                fieldAliases = fields.ToDictionary(n => n, n => n),
                geometryType = list.Count > 0 ? EsriType(list[0].Feature.Geometry) : "esriGeometryPolygon",
                spatialReference = Sr,
                fields = fields.Select(n => new
                {
                    name = n,
                    type = list.Select(r => r.Attributes[n]).FirstOrDefault(v => v != null) switch
                    {
                        long or int => "esriFieldTypeInteger",
                        double => "esriFieldTypeDouble",
                        _ => "esriFieldTypeString"
                    },
                    alias = n
                }),
                features = list.Select(r => withGeometry
                    ? (object)new { attributes = r.Attributes, geometry = Esri(r.Feature.Geometry) }
                    : new { attributes = r.Attributes })
            }, pretty);
        }

        private static Reply Error(string detail) =>
            Json(new { error = new { code = 400, message = "Unable to complete operation.", details = new[] { detail } } });

        /// <summary>EPSG:3857 to WGS84 lon/lat.</summary>
        private static double[] LonLat(double x, double y) => new[]
        {
            Math.Round(x / Radius * 180 / Math.PI, 8), Math.Round((2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI, 8)
        };

        /// <summary>
        /// Parses the where-clause forms the app sends: terms "field = 'text'", "field &lt;&gt; 1",
        /// "field like 'te%'" joined by "and" ('' inside quotes, "+" as a space); "=" ignores trailing blanks, as SQL
        /// compares the blank-padded text fields. Null if it does not parse.
        /// </summary>
        private static Func<IAttributesTable, bool> ParseWhere(string where)
        {
            Func<IAttributesTable, bool> test = a => true;
            if (string.IsNullOrWhiteSpace(where))
                return test;
            var end = 0;
            foreach (Match term in Regex.Matches(where, @"\G[\s+]*(\w+)[\s+]*(=|<>|like)[\s+]*('(?:[^']|'')*'|-?[\d.]+)[\s+]*(?:and\b|$)",
                         RegexOptions.IgnoreCase))
            {
                end = term.Index + term.Length;
                var field = term.Groups[1].Value;
                var value = term.Groups[3].Value.StartsWith("'") ? term.Groups[3].Value[1..^1].Replace("''", "'") : term.Groups[3].Value;
                var like = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Func<string, bool> compare = term.Groups[2].Value.ToLowerInvariant() switch
                {
                    "like" => s => s != null && like.IsMatch(s),
                    "=" => s => s?.TrimEnd() == value.TrimEnd(),
                    _ => s => s != null && s != value
                };
                var previous = test;
                // A number on the left, as in "1=1", is compared as itself.
                test = a => previous(a) && compare(char.IsDigit(field[0]) ? field : Str(a.GetOptionalValue(field)));
            }
            return end == where.Length ? test : null;
        }

        /// <summary>
        /// An ArcGIS geometry parameter: "x,y", "xmin,ymin,xmax,ymax" or JSON (point, envelope, polygon
        /// rings), in EPSG:3857, or in lon/lat when the spatial reference is 4326.
        /// </summary>
        private static Geometry ParseGeometry(string text, string sr)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var json = text.TrimStart().StartsWith("{") ? JObject.Parse(text) : null;
            var wgs = sr == "4326" || (string)json?["spatialReference"]?["wkid"] == "4326";
            Coordinate C(double x, double y) => wgs
                ? new Coordinate(x * Math.PI / 180 * Radius, Math.Log(Math.Tan(Math.PI / 4 + y * Math.PI / 360)) * Radius)
                : new Coordinate(x, y);
            Geometry Box(double[] n) => Factory.ToGeometry(new Envelope(C(n[0], n[1]), C(n[2], n[3])));
            if (json == null)
            {
                var n = Numbers(text);
                return n.Length == 2 ? Factory.CreatePoint(C(n[0], n[1])) : n.Length == 4 ? Box(n) : null;
            }
            if (json["xmin"] != null)
                return Box(new[] { "xmin", "ymin", "xmax", "ymax" }.Select(k => (double)json[k]).ToArray());
            if (json["x"] != null)
                return Factory.CreatePoint(C((double)json["x"], (double)json["y"]));
            var ring = json["rings"]?[0]?.Select(p => C((double)p[0], (double)p[1])).ToArray();
            return ring == null ? null : Factory.CreatePolygon(ring);
        }

        private static string EsriType(Geometry geometry) => geometry switch
        {
            Point => "esriGeometryPoint",
            LineString or MultiLineString => "esriGeometryPolyline",
            _ => "esriGeometryPolygon"
        };

        private static IEnumerable<Geometry> Parts(Geometry geometry) => Enumerable.Range(0, geometry.NumGeometries).Select(geometry.GetGeometryN);

        private static IEnumerable<LineString> Rings(Polygon polygon) => new[] { polygon.ExteriorRing }.Concat(polygon.InteriorRings);

        /// <summary>ESRI JSON geometry in EPSG:3857: outer rings clockwise, holes counter-clockwise.</summary>
        private static object Esri(Geometry geometry)
        {
            static double[][] Xy(IEnumerable<Coordinate> points) => points.Select(c => new[] { c.X, c.Y }).ToArray();
            if (geometry is Point point)
                return new { x = point.X, y = point.Y, spatialReference = Sr };
            if (geometry is LineString or MultiLineString)
                return new { paths = Parts(geometry).Select(l => Xy(l.Coordinates)), spatialReference = Sr };
            return new
            {
                rings = Parts(geometry).Cast<Polygon>().SelectMany(p => Rings(p).Select((r, i) =>
                    Xy(Orientation.IsCCW(r.Coordinates) == (i == 0) ? r.Coordinates.Reverse() : r.Coordinates))),
                spatialReference = Sr
            };
        }

        /// <summary>GeoJSON geometry in WGS84 lon/lat, as ArcGIS answers f=geojson.</summary>
        private static object GeoJson(Geometry geometry)
        {
            static double[] Wgs(Coordinate c) => LonLat(c.X, c.Y);
            static object Polygon(Geometry p) => Rings((Polygon)p).Select(r => r.Coordinates.Select(Wgs));
            return geometry switch
            {
                Point p => new { type = "Point", coordinates = (object)Wgs(p.Coordinate) },
                LineString l => new { type = "LineString", coordinates = (object)l.Coordinates.Select(Wgs) },
                Polygon p => new { type = "Polygon", coordinates = Polygon(p) },
                _ => new { type = "MultiPolygon", coordinates = (object)Parts(geometry).Select(Polygon) }
            };
        }
    }
}
