/*
 * Looks up the outline of a forest area by its address and draws it on the shared map. Each public
 * Get*Geometry method calls a private *Online helper, which builds an ArcGIS REST query (parcels
 * use a separate request) and parses the answer into NetTopologySuite polygons. The public method
 * then turns zero, one or several polygons into null, a single geometry or a multi-geometry
 * through PolygonUtils. Subareas can also come from the local database when offline.
 * AddSubareaGraphicToMap keeps two named memory layers on App.Locator.Map, an outline and a pin at
 * its centroid, and swaps their features on each new search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using GeometryUtils;
using draroTec;
using draroTec.Model.Search;
using draroTec.Resources;
using draroTec.Services.Utilities;

using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Brush = Mapsui.Styles.Brush;
using Color = Mapsui.Styles.Color;
using Point = NetTopologySuite.Geometries.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace draroTec.Services.Utilities
{
    public class GeometryHelpersService : IGeometryHelpersService
    {
        /// <summary>
        /// Resolved once, when the type is first used, so an ILogManager implementation must
        /// already be registered with DependencyService by then.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        
        /// <summary>
        /// Shared by every Get*Geometry method to turn the list of parsed polygons into the
        /// Geometry it returns.
        /// </summary>
        private readonly PolygonUtils _polygonUtils;
        /// <summary>
        /// Holds the map server root. The layer constants below, each followed by a /query string,
        /// are passed to it as relative paths, and parcel lookups go through its separate
        /// GetStringForParcelAsync.
        /// </summary>
        private readonly ArcGISRequests _arcGISRequests;

        /// <summary>
        /// Relative paths of ArcGIS feature layers, each ending in a layer index.
        /// GetSubareaGeometryOnline chooses among the first three by ForestType; the last three
        /// serve the inspectorate, range and compartment lookups.
        /// </summary>
        public const string MapServerLayer = "/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer/0";
        public const string MapServer98Layer = "/arcgis/rest/services/Mobile/Opis_taksacyjny_98_draroTec/MapServer/0";
        public const string MapServerLNPLayer = "/arcgis/rest/services/Mobile/Opis_taksacyjny_lnp_draroTec/MapServer/0";
        public const string InspectorateMapServerLayer = "/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/10";
        public const string RangeMapServerLayer = "/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/12";
        public const string CompartmentMapServerLayer = "/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/13";
       
        /// <summary>
        /// The server root is fixed here, so every instance queries the same host.
        /// </summary>
        public GeometryHelpersService()
        {
            _polygonUtils = new PolygonUtils();
            _arcGISRequests = new ArcGISRequests("https://mapserver.forest.example");
        }

        /// <summary>
        /// Doubles each apostrophe so the value cannot close the single-quoted literal it is placed
        /// in. For example, A'B becomes A''B. A null value stays null, and concatenation then
        /// inserts nothing between the quotes.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value?.Replace("'", "''");
        }
        
        /// <summary>
        /// Returns null when nothing was found or anything failed, so callers must check before
        /// drawing. One polygon is passed to the with-holes conversion, and two or more go into a
        /// multi-polygon built from polygons without holes.
        /// </summary>
        public async Task<Geometry> GetSubareaGeometry(string selectedAddress, bool isOffline, ForestType forestType)
        {
            try
            {
                if (isOffline)
                {
                    // Offline mode reads the subarea saved in the local database and skips the
                    // network. Its parts go straight to PolygonUtils, with no count check.
                    var multiPolygon = App.Database.GetDownloadedSubarea(selectedAddress);
                    return _polygonUtils.CreateMapsuiMultiPolygonFromPolygonsWithHoles(multiPolygon.Geometries);
                }
            
                // The online helper never throws on request or parse errors: it returns an empty
                // or partly filled list, which the branches below map to null or a geometry.
                IList<Polygon> polygons = await GetSubareaGeometryOnline(selectedAddress, forestType);

                if (polygons.Count == 1)
                    return _polygonUtils.NetTopologyPolygonWithHolesToMapsuiPolygonWithHoles(polygons[0]);
                if (polygons.Count > 1)
                    return _polygonUtils.CreateMapsuiMultiPolygonFromPolygonsWithoutHoles(polygons);
            
                return null;
            }
            catch (Exception e)
            {
                // Covers failures in the database read and in the PolygonUtils conversions, which
                // the online helper does not catch.
                await Logger.Error(e);
                return null;
            }
        }
        
        /// <summary>
        /// Queries the subarea layer for an exact adress_forest match and converts the first
        /// returned GeoJSON feature into polygons projected to spherical Mercator. Any other
        /// features in the answer are ignored.
        /// </summary>
        private async Task<IList<Polygon>> GetSubareaGeometryOnline(string selectedAddress, ForestType forestType)
        {
            // The address goes inside single quotes in the ArcGIS where clause, hence the
            // escaping. The query asks for GeoJSON (f=geojson) with geometry and only the
            // adress_forest field.
            string uriCondition = "adress_forest='" + EscapeQueryValue(selectedAddress) + "'";
            string uri = "/query?where="+ uriCondition + "&geometryType=esriGeometryEnvelope&inSR=&spatialRel=esriSpatialRelIntersects&outFields=adress_forest&returnGeometry=true&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false&returnDistinctValues=false&returnExtentsOnly=false&f=geojson";
            // The standard layer is the default. ForestType.L98 and ForestType.LNP switch to their
            // own layers, and any other value keeps the default.
            string mapServerLayer = MapServerLayer;
            if (forestType == ForestType.L98)
                mapServerLayer = MapServer98Layer;
            if (forestType == ForestType.LNP)
                mapServerLayer = MapServerLNPLayer;
            // Created before the try so the catch can return whatever was already added.
            IList<Polygon> polygons = new List<Polygon>();

            try
            {
                // A null answer skips parsing and yields the empty list.
                var content = await _arcGISRequests.GetStringAsync(mapServerLayer + uri);
            
                if (content != null)
                {
                    var result = JObject.Parse(content);
                    // Only the first feature is read. An answer with no features makes this index
                    // throw, which the catch turns into an empty list.
                    JArray array = (JArray) result["features"][0]["geometry"]["coordinates"];
                    // For a GeoJSON Polygon each entry is a ring of [x, y] pairs. For a
                    // MultiPolygon each entry is a polygon whose entries are rings. The branches
                    // below tell the two apart by whether an inner entry has exactly two items.
                    foreach (JToken coordinate in array)
                    {
                        if (coordinate is JArray)
                        {
                            List<MPoint> polygonPoints = new List<MPoint>();
                        
                            foreach (JToken points in coordinate)
                            {
                                if (points is JArray)
                                {
                                    JArray pointsArray = points as JArray;
                                
                                    // A two-item array is a coordinate pair of a Polygon ring. It
                                    // is projected from degrees to metres; for example, longitude
                                    // 18 gives x of about 2003750.8.
                                    if (pointsArray.Count == 2)
                                    {
                                        polygonPoints.Add(SphericalMercator.FromLonLat((double) pointsArray[0]
                                            , (double) pointsArray[1]).ToMPoint());
                                    }
                                    else
                                    {
                                        // Any other length is read as a MultiPolygon ring. Its
                                        // pairs are projected the same way, and the ring becomes
                                        // its own Polygon.
                                        List<MPoint> innerPolygonPoints = new List<MPoint>();
                                        foreach (JToken point in points)
                                        {
                                            if (point is JArray && ((JArray) point).Count == 2)
                                            {
                                                innerPolygonPoints.Add(SphericalMercator.FromLonLat((double) point[0]
                                                    , (double) point[1]).ToMPoint());
                                            }
                                        }
    
                                        // Every ring becomes a separate Polygon, outer or inner,
                                        // so a Polygon's hole is added as one more polygon and not
                                        // as a hole. A ring that is unclosed or has fewer than
                                        // four points makes LinearRing throw; the catch then
                                        // returns the polygons built so far.
                                        if (innerPolygonPoints.Count > 0)
                                            polygons.Add(new Polygon(new LinearRing(innerPolygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                                    }
                                }
                            }
                            
                            // Adds the Polygon-ring case, which collects its pairs in
                            // polygonPoints while the loop above runs.
                            if (polygonPoints.Count > 0)
                                polygons.Add(new Polygon(new LinearRing(polygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                        }
                    }
                
                    return polygons;
                }
            
                return polygons;
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown. Polygons added before the failure are still
                // returned and may become a geometry upstream.
                await Logger.Error(e);
                return polygons;
            }
        }

        /// <summary>
        /// Works like GetSubareaGeometry without the offline branch: it returns null for no
        /// polygons or on any error.
        /// </summary>
        public async Task<Geometry> GetInspectorateGeometry(string selectedAddress)
        {
            try
            {
                IList<Polygon> polygons = await GetInspectorateGeometryOnline(selectedAddress);

                if (polygons.Count == 1)
                    return _polygonUtils.NetTopologyPolygonWithHolesToMapsuiPolygonWithHoles(polygons[0]);
                if (polygons.Count > 1)
                    return _polygonUtils.CreateMapsuiMultiPolygonFromPolygonsWithoutHoles(polygons);
            
                return null;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return null;
            }
        }
        
        /// <summary>
        /// Expects an address of the form region-inspectorate. For example, 12-34 gives
        /// region_cd='12' and inspectorate_cd='34', and any further dash-separated parts are
        /// ignored.
        /// </summary>
        private async Task<IList<Polygon>> GetInspectorateGeometryOnline(string selectedAddress)
        {
            // A null address or one without a dash throws here, outside this method's try.
            // GetInspectorateGeometry catches it and returns null.
            string[] pom = selectedAddress.Split('-');
            // The + characters stand for spaces in the query string, so the clause reads
            // region_cd='..' and inspectorate_cd='..'.
            string uriCondition =  "region_cd='" + EscapeQueryValue(pom[0]) + "'+and+inspectorate_cd ='" + EscapeQueryValue(pom[1]) + "'";
            string uri = "/query?where="+ uriCondition + "&geometryType=esriGeometryEnvelope&inSR=&spatialRel=esriSpatialRelIntersects&outFields=inspectorate_cd&returnGeometry=true&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false&returnDistinctValues=false&returnExtentsOnly=false&f=geojson";
            string mapServerLayer = InspectorateMapServerLayer;
            
            IList<Polygon> polygons = new List<Polygon>();

            try
            {
                var content = await _arcGISRequests.GetStringAsync(mapServerLayer + uri);
            
                if (content != null)
                {
                    var result = JObject.Parse(content);
                    // As for subareas, only the first feature's coordinates are parsed, with the
                    // same Polygon and MultiPolygon handling.
                    JArray array = (JArray) result["features"][0]["geometry"]["coordinates"];
                    foreach (JToken coordinate in array)
                    {
                        if (coordinate is JArray)
                        {
                            List<MPoint> polygonPoints = new List<MPoint>();
                        
                            foreach (JToken points in coordinate)
                            {
                                if (points is JArray)
                                {
                                    JArray pointsArray = points as JArray;
                                
                                    if (pointsArray.Count == 2)
                                    {
                                        polygonPoints.Add(SphericalMercator.FromLonLat((double) pointsArray[0]
                                            , (double) pointsArray[1]).ToMPoint());
                                    }
                                    else
                                    {
                                        List<MPoint> innerPolygonPoints = new List<MPoint>();
                                        foreach (JToken point in points)
                                        {
                                            if (point is JArray && ((JArray) point).Count == 2)
                                            {
                                                innerPolygonPoints.Add(SphericalMercator.FromLonLat((double) point[0]
                                                    , (double) point[1]).ToMPoint());
                                            }
                                        }
    
                                        if (innerPolygonPoints.Count > 0)
                                            polygons.Add(new Polygon(new LinearRing(innerPolygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                                    }
                                }
                            }
                            
                            if (polygonPoints.Count > 0)
                                polygons.Add(new Polygon(new LinearRing(polygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                        }
                    }
                
                    return polygons;
                }
            
                return polygons;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return polygons;
            }
        }

        /// <summary>
        /// Returns null on an empty result or an error. Because the query matches by prefix,
        /// several compartments can come back and be merged into one multi-polygon.
        /// </summary>
        public async Task<Geometry> GetCompartmentGeometry(string selectedAddress)
        {
            try
            {
                IList<Polygon> polygons = await GetCompartmentGeometryOnline(selectedAddress);

                if (polygons.Count == 1)
                    return _polygonUtils.NetTopologyPolygonWithHolesToMapsuiPolygonWithHoles(polygons[0]);
                if (polygons.Count > 1)
                    return _polygonUtils.CreateMapsuiMultiPolygonFromPolygonsWithoutHoles(polygons);
            
                return null;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return null;
            }
        }
        
        /// <summary>
        /// The where clause uses like with a trailing % on the escaped address, so it matches every
        /// adress_forest that starts with the address and not only an exact match.
        /// </summary>
        private async Task<IList<Polygon>> GetCompartmentGeometryOnline(string selectedAddress)
        {
            string uri = $"/query?where=adress_forest+like+'" + EscapeQueryValue(selectedAddress) + "%'" + "&geometryType="+
                         "esriGeometryEnvelope&inSR=&spatialRel=esriSpatialRelIntersects&outFields=adress_forest&returnGeometry=true&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false&returnDistinctValues=false&returnExtentsOnly=false&f=geojson";
            string mapServerLayer = CompartmentMapServerLayer;
            IList<Polygon> polygons = new List<Polygon>();

            try
            {
                var content = await _arcGISRequests.GetStringAsync(mapServerLayer + uri);
            
                if (content != null)
                {
                    var result = JObject.Parse(content);
                    // Unlike the subarea and inspectorate lookups, this loop visits every feature.
                    // A missing features key skips parsing and gives an empty list.
                    JArray arrayFeat = (JArray) result["features"];
                    if (arrayFeat != null)
                    {
                        int count = arrayFeat.Count;
                        for (int i = 0; i < count; i++)
                        {
                            // Each feature is parsed with the same Polygon and MultiPolygon
                            // handling, and its polygons are added to one shared list.
                            JArray arrayGeom = (JArray) result["features"][i]["geometry"]["coordinates"];

                            foreach (JToken coordinate in arrayGeom)
                            {
                                if (coordinate is JArray)
                                {
                                    List<MPoint> polygonPoints = new List<MPoint>();

                                    foreach (JToken points in coordinate)
                                    {
                                        if (points is JArray)
                                        {
                                            JArray pointsArray = points as JArray;

                                            if (pointsArray.Count == 2)
                                            {
                                                polygonPoints.Add(SphericalMercator
                                                    .FromLonLat((double) pointsArray[0]
                                                        , (double) pointsArray[1]).ToMPoint());
                                            }
                                            else
                                            {
                                                List<MPoint> innerPolygonPoints = new List<MPoint>();
                                                foreach (JToken point in points)
                                                {
                                                    if (point is JArray && ((JArray) point).Count == 2)
                                                    {
                                                        innerPolygonPoints.Add(SphericalMercator
                                                            .FromLonLat((double) point[0]
                                                                , (double) point[1]).ToMPoint());
                                                    }
                                                }

                                                if (innerPolygonPoints.Count > 0)
                                                    polygons.Add(new Polygon(new LinearRing(innerPolygonPoints
                                                        .Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                                            }
                                        }
                                    }

                                    if (polygonPoints.Count > 0)
                                        polygons.Add(new Polygon(new LinearRing(
                                            polygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                                }
                            }
                        }
                    }
                    return polygons;
                }
            
                return polygons;
            }
            catch (Exception e)
            {
                // Features parsed before a failure stay in the list that is returned.
                await Logger.Error(e);
                return polygons;
            }
        }
        
        /// <summary>
        /// Same flow as GetCompartmentGeometry, on the range layer.
        /// </summary>
        public async Task<Geometry> GetRangeGeometry(string selectedAddress)
        {
            try
            {
                IList<Polygon> polygons = await GetRangeGeometryOnline(selectedAddress);

                if (polygons.Count == 1)
                    return _polygonUtils.NetTopologyPolygonWithHolesToMapsuiPolygonWithHoles(polygons[0]);
                if (polygons.Count > 1)
                    return _polygonUtils.CreateMapsuiMultiPolygonFromPolygonsWithoutHoles(polygons);
            
                return null;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return null;
            }
        }
        
        /// <summary>
        /// Identical to GetCompartmentGeometryOnline except for the layer queried. It
        /// prefix-matches adress_forest and parses all features.
        /// </summary>
        private async Task<IList<Polygon>> GetRangeGeometryOnline(string selectedAddress)
        {
            string uri = $"/query?where=adress_forest+like+'" + EscapeQueryValue(selectedAddress) + "%'" + "&geometryType="+
                         "esriGeometryEnvelope&inSR=&spatialRel=esriSpatialRelIntersects&outFields=adress_forest&returnGeometry=true&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false&returnDistinctValues=false&returnExtentsOnly=false&f=geojson";
            string mapServerLayer = RangeMapServerLayer;
            IList<Polygon> polygons = new List<Polygon>();

            try
            {
                var content = await _arcGISRequests.GetStringAsync(mapServerLayer + uri);
            
                if (content != null)
                {
                    var result = JObject.Parse(content);
                    JArray arrayFeat = (JArray) result["features"];
                    if (arrayFeat != null)
                    {
                        int count = arrayFeat.Count;
                        for (int i = 0; i < count; i++)
                        {
                            JArray arrayGeom = (JArray) result["features"][i]["geometry"]["coordinates"];

                            foreach (JToken coordinate in arrayGeom)
                            {
                                if (coordinate is JArray)
                                {
                                    List<MPoint> polygonPoints = new List<MPoint>();

                                    foreach (JToken points in coordinate)
                                    {
                                        if (points is JArray)
                                        {
                                            JArray pointsArray = points as JArray;

                                            if (pointsArray.Count == 2)
                                            {
                                                polygonPoints.Add(SphericalMercator
                                                    .FromLonLat((double) pointsArray[0]
                                                        , (double) pointsArray[1]).ToMPoint());
                                            }
                                            else
                                            {
                                                List<MPoint> innerPolygonPoints = new List<MPoint>();
                                                foreach (JToken point in points)
                                                {
                                                    if (point is JArray && ((JArray) point).Count == 2)
                                                    {
                                                        innerPolygonPoints.Add(SphericalMercator
                                                            .FromLonLat((double) point[0]
                                                                , (double) point[1]).ToMPoint());
                                                    }
                                                }

                                                if (innerPolygonPoints.Count > 0)
                                                    polygons.Add(new Polygon(new LinearRing(innerPolygonPoints
                                                        .Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                                            }
                                        }
                                    }

                                    if (polygonPoints.Count > 0)
                                        polygons.Add(new Polygon(new LinearRing(
                                            polygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                                }
                            }
                        }
                    }
                    return polygons;
                }
            
                return polygons;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return polygons;
            }
        }

        /// <summary>
        /// The geometry must not be null, because its Centroid is read. The outline layer is built
        /// first, then the pin is placed at the centroid, and finally the map data is refreshed.
        /// </summary>
        public void AddSubareaGraphicToMap(Geometry geometry)
        {
            GenerateSearchedSubareaLayer(geometry);
            AddSearchPointToMap(geometry.Centroid.ToMPoint());
            App.Locator.Map.MapControl.RefreshData();
        }
        
        /// <summary>
        /// Keeps a single pin on the map. The first call creates the named layer; later calls only
        /// replace its feature list, so repeated searches move the pin and do not stack layers.
        /// </summary>
        public void AddSearchPointToMap(MPoint point)
        {
            //Generate "layer" with image
            const string layerName = "centroidLayer";
            var features = new List<PointFeature>
            {
                new PointFeature(point)
            };
            // The layer is looked up by name on every call, so the name must stay the same across
            // calls for the replace branch to work.
            var iLayer = App.Locator.Map.MapControl.Map.Layers.FindLayer(layerName).FirstOrDefault();
            if (iLayer == null)
            {
                // The pin image is an embedded resource drawn at one tenth of its size.
                var layer = new MemoryLayer(layerName)
                {
                    Name = layerName,
                    Features = features,
                    Style = new ImageStyle {Image = "embedded://draroTec.Resources.ot.png", SymbolScale=0.1}
                };
                App.Locator.Map.MapControl.Map.Layers.Add(layer);
            }
            else
            {
                (iLayer as MemoryLayer).Features = features;
            }
            
            App.Locator.Map.MapControl.RefreshGraphics();
        }
        
        /// <summary>
        /// Same create-or-replace pattern as the pin layer. The outline is filled gray at 30%
        /// opacity with a red outline two units wide.
        /// </summary>
        private void GenerateSearchedSubareaLayer(Geometry geometry)
        {
            const string layerName = "searchLayer";
            // The whole geometry becomes one feature, so a multi-polygon is drawn as a single
            // item.
            var polygons = GetFeatures(geometry);
            var iLayer = App.Locator.Map.MapControl.Map.Layers.FindLayer(layerName).FirstOrDefault();
            if (iLayer == null)
            {
                var layer = new MemoryLayer
                {
                    Name = layerName,
                    Features = polygons,
                    Style = new VectorStyle
                    {
                        Fill = new Brush(Color.Gray), 
                        Outline = { Color = Color.Red, Width = 2 }, 
                        Opacity = 0.3f
                    }
                };
                App.Locator.Map.MapControl.Map.Layers.Add(layer);
            }
            else
            {
                (iLayer as MemoryLayer).Features = polygons;
            }
            
            App.Locator.Map.MapControl.RefreshGraphics();
        }
        
        /// <summary>
        /// Wraps the geometry in one GeometryFeature and returns it in a new list, which the layer
        /// stores as its Features.
        /// </summary>
        private IList<IFeature> GetFeatures(Geometry geometry)
        {
            var features = new List<IFeature>();

            var feature = new GeometryFeature { Geometry = geometry };
            features.Add(feature);

            return features;
        }
        
        /// <summary>
        /// Same null-on-empty-or-error contract as the other lookups. In practice the parcel helper
        /// yields at most one polygon.
        /// </summary>
        public async Task<Geometry> GetParcelGeometry(string selectedAddress)
        {
            try
            {
                IList<Polygon> polygons = await GetParcelGeometryOnline(selectedAddress);

                if (polygons.Count == 1)
                    return _polygonUtils.NetTopologyPolygonWithHolesToMapsuiPolygonWithHoles(polygons[0]);
                if (polygons.Count > 1)
                    return _polygonUtils.CreateMapsuiMultiPolygonFromPolygonsWithoutHoles(polygons);
            
                return null;
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return null;
            }
        }

        
        private async Task<IList<Polygon>> GetParcelGeometryOnline(string selectedAddress)
        {
            // The id is sent as a request parameter, and srid=3857 asks for coordinates already in
            // spherical Mercator metres. That is why the pairs below are not passed through
            // SphericalMercator, unlike the GeoJSON paths.
            string uri = $"?request=GetParcelById&result=geom_wkt&srid=3857&id=" + selectedAddress;
            IList<Polygon> polygons = new List<Polygon>();

            try
            {
                var content = await _arcGISRequests.GetStringForParcelAsync(uri);
            
                if (content != null)
                {
                    // Only the second line of the answer is examined. An answer with fewer than
                    // two lines throws on lines[1], and the catch returns an empty list.
                    string[] lines = content.Split('\n');

                    // check 1
                    if ((lines[1] != "") && (lines[1].IndexOf("POLYGON") > -1))
                    {
                        // Takes the text between the first (( and the first )). For POLYGON((1 2,3
                        // 4,5 6,1 2)), startIndex is 7 and stopIndex is 24, so the substring
                        // starts at 9 and has length 24 - 7 - 2 = 15, giving 1 2,3 4,5 6,1 2.
                        int startIndex = lines[1].IndexOf("((");
                        int stopIndex = lines[1].IndexOf("))");
                        string resultFeature = lines[1].Substring(startIndex + 2, stopIndex - startIndex - 2);
                        List<Point> polygonPoints = new List<Point>();
                        string[] pointsStr = resultFeature.Split(',');
                        for (int i=0;i<pointsStr.Length;i++) 
                        {
                            // The space that ", " leaves before a pair is trimmed, so pairs
                            // split on a single space whichever separator the answer uses.
                            string[] coords = pointsStr[i].Trim().Split(' ');
                            // Parsed with the invariant culture, so a dot is always the decimal
                            // separator. Otherwise a device culture that uses commas would fail on
                            // or misread the values.
                            double lon = double.Parse(coords[0], CultureInfo.InvariantCulture);
                            double lat = double.Parse(coords[1], CultureInfo.InvariantCulture);
                            polygonPoints.Add( new Point(lon, lat));
                        }
                        // The parsed ring becomes one Polygon. If it is unclosed or has fewer than
                        // four points, LinearRing throws and the catch returns the list empty.
                        if (polygonPoints.Count > 0)
                            polygons.Add(new Polygon(new LinearRing(polygonPoints.Select(x => new Coordinate(x.X, x.Y)).ToArray())));
                    }
                    return polygons;
                }
                return polygons;
            }
            catch (Exception e)
            {
                // Parse and request errors are logged, and the empty list is returned, so
                // GetParcelGeometry gives null.
                await Logger.Error(e);
                return polygons;
            }
        }
    }
}
