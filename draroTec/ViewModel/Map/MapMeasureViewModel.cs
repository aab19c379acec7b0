/*
 * Keeps two independent map measurements, a distance polyline and an area polygon, each backed by
 * an observable list of map-coordinate points and drawn through a pair of Mapsui memory layers
 * (geometry and vertices). Public Refresh methods lazily create the layers, add or edit points,
 * rebuild every feature from the point list and push formatted results into App.Locator.Map.
 * Vertex hit-testing, selection, moving and deletion all find points by exact X/Y equality with
 * the rendered features. Points are treated as Spherical Mercator and converted to lon/lat for
 * geodesic distance and for KML/GPX export, which is then passed to the platform share sheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Mapsui.Styles;
using draroTec.Resources.Localization;
using draroTec.Shapefile;
using NetTopologySuite.Geometries;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Color = Mapsui.Styles.Color;
using Brush = Mapsui.Styles.Brush;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using draroTec.ViewModel.Shapefile;

namespace draroTec.ViewModel.Map
{
    /// <summary>
    /// Holds no map objects of its own until PrepareAreaLayers or PrepareDistanceLayers runs, so
    /// the area and distance refresh paths do nothing before the first point is added.
    /// </summary>
    public class MapMeasureViewModel : BaseViewModel
    {
        /// <summary>
        /// Vertices of the area polygon in map (Spherical Mercator) coordinates, in drawing order;
        /// every change re-evaluates whether the area can be exported.
        /// </summary>
        public readonly ObservableCollection<MPoint> MeasureAreaPoints = new ObservableCollection<MPoint>();
        private MemoryLayer _measureAreaLayer;
        /// <summary>
        /// One list reused for the area layer's Features; it is cleared and refilled on each
        /// refresh instead of being replaced.
        /// </summary>
        private readonly IList<Mapsui.Nts.GeometryFeature> _measureAreaFeatures = new List<Mapsui.Nts.GeometryFeature>();
        private MemoryLayer _measureAreaVerticesLayer;
        private MemoryLayer _measureLineLayer;
        /// <summary>
        /// Vertices of the distance polyline in map coordinates, in drawing order.
        /// </summary>
        public readonly ObservableCollection<MPoint> MeasurePoints = new ObservableCollection<MPoint>();
        private MemoryLayer _measureVerticesLayer;
        private readonly IList<Mapsui.Nts.GeometryFeature> _measureFeatures = new List<Mapsui.Nts.GeometryFeature>();

        /// <summary>
        /// KML 2.2 prolog shared by the line and polygon exporters; each exporter closes the kml
        /// element itself.
        /// </summary>
        private readonly string kmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                                                    "<kml xmlns=\"http://www.opengis.net/kml/2.2\">\n";

        /// <summary>
        /// GPX 1.1 prolog with schema location; CreateGPXLine appends a single trk and closes the
        /// gpx element.
        /// </summary>
        private readonly string gpxHeader = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\r\n" +
                                                    "<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 " +
                                                    "http://www.topografix.com/GPX/1/1/gpx.xsd\">\n";

        public MapMeasureViewModel()
        {
            // Subscribing to CollectionChanged means adds, removes, index replacements and Clear
            // all refresh the share flag without each caller doing so.
            MeasureAreaPoints.CollectionChanged += (sender, e) => { RefreshCanCurrentMeasureAreaBeExported(); };

            MeasurePoints.CollectionChanged += (sender, e) => { RefreshCanCurrentMeasureDistanceBeExported(); };
        }
        /// <summary>
        /// Entry point for a new area tap: ensures the layers exist, appends the point unless an
        /// identical X/Y is already present, then redraws with every point included.
        /// </summary>
        public void RefreshMeasureArea(MPoint point)
        {
            PrepareAreaLayers();

            // Exact double comparison, so a repeated tap at the same coordinates is ignored while
            // a tap even slightly off is added; the redraw still runs either way.
            var existingPoint = MeasureAreaPoints.FirstOrDefault(x => x.X == point.X && x.Y == point.Y);
            if(existingPoint == null)
                MeasureAreaPoints.Add(point);

            RefreshMeasureArea(false);
        }

        /// <summary>
        /// Creates the polygon layer and its vertices layer together, keyed only on whether a layer
        /// named "measureArea" is on the map, so both fields are replaced if that layer has been
        /// removed.
        /// </summary>
        private void PrepareAreaLayers()
        {
            const string layerName = "measureArea";
            const string measureAreaVerticeName = "measureAreaVartices";
            var color = Color.FromArgb(255, 0, 136, 206);

            if (!App.Locator.Map.IsLayerOnMap(layerName))
            {
                _measureAreaLayer = new MemoryLayer
                {
                    Style = new VectorStyle
                    {
                        //Use semitransparent fill on top of the the main map
                        Fill = new Brush(Color.FromArgb(180, 0, 136, 206)),
                        Line = new Pen(color, 3),
                        Outline = new Pen(color, 3)
                    },
                    Name = layerName
                };
                // The polygon layer is added before the vertices layer, so vertex symbols sit
                // above the filled area.
                App.Locator.Map.MapControl.Map.Layers.Add( _measureAreaLayer);

                _measureAreaVerticesLayer = new MemoryLayer
                {
                    Style = new SymbolStyle{ Fill = { Color = color }, SymbolScale = 0.2 },
                    Name = measureAreaVerticeName
                };
                App.Locator.Map.MapControl.Map.Layers.Add(_measureAreaVerticesLayer);
            }
        }

        /// <summary>
        /// Rebuilds the polygon and vertex features from MeasureAreaPoints and updates the area
        /// label; with ignoreLastPoint the final point is left out of the drawing and the area.
        /// </summary>
        public void RefreshMeasureArea(bool ignoreLastPoint)
        {
            if (_measureAreaLayer == null)
                return;

            // With ignoreLastPoint a new collection of Count - 1 points is built; on an empty list
            // Take(-1) yields nothing, so no exception occurs.
            var pois = ignoreLastPoint
                ? new ObservableCollection<MPoint>(MeasureAreaPoints.ToList().Take(MeasureAreaPoints.Count - 1))
                : MeasureAreaPoints;

            _measureAreaFeatures.Clear();

            // Three vertices are the minimum for a polygon; with fewer, only the geometry is
            // cleared and MeasureArea keeps its previous text.
            if (pois.Count > 2)
            {
                var coordinates = pois.Select(x => new Coordinate(x.X, x.Y)).ToList();
                // The first coordinate is appended to close the ring, so three vertices become the
                // four coordinates a LinearRing requires.
                coordinates.Add(new Coordinate(pois[0].X, pois[0].Y));

                var polygon = new Polygon(coordinates.ToLinearRing());

                var polygonFeature = new Mapsui.Nts.GeometryFeature
                {
                    Geometry = polygon
                };

                _measureAreaFeatures.Add(polygonFeature);

                // The layer keeps the polygon in map coordinates; a copy is handed to the
                // projection from EPSG:3857 to PUWG_1992 and its Area is then read as square
                // metres.
                var conv = new ProjectionWithPUWG92();
                var area = polygon.Copy();
                conv.Project("EPSG:3857", "PUWG_1992", area.ToFeature());
                var areaInSquaredMeters = area?.Area ?? 0;
                // Example: 25000 m² gives Math.Round(2.5, 2) formatted with N as 2.50 ha, while
                // 9500.4 m² rounds to 9500 and is shown in m² with a superscript.
                if (areaInSquaredMeters >= 10000)
                {
                    App.Locator.Map.MeasureArea = $"{Math.Round(areaInSquaredMeters / 10000,2):N}" + $" ha";
                    App.Locator.Map.MeasureAreaLabelMargin = new Thickness(0);
                }
                else
                {
                    App.Locator.Map.MeasureArea = $"{Math.Round(areaInSquaredMeters):N0}" + $" m<sup><small>2</small></sup>";
                    // Only the square-metre label carries sup/small markup, and on iOS it gets a
                    // bottom margin of 7; the hectare label always uses a zero margin.
                    if (Device.RuntimePlatform == "iOS")
                        App.Locator.Map.MeasureAreaLabelMargin = new Thickness(0, 0, 0, 7);
                    else
                        App.Locator.Map.MeasureAreaLabelMargin = new Thickness(0);
                }
            }

            _measureAreaLayer.Features = _measureAreaFeatures;

            //Vertices
            var measureAreaVerticesFeatures = pois.Select(point => new PointFeature(point)
            {
                Styles =
                {
                    new SymbolStyle
                    {
                        Fill = new Brush
                        {
                            Color = Color.Violet
                        },
                        SymbolScale = 0.3,
                        Enabled = false
                    },
                    new SymbolStyle
                    {
                        Fill = {Color = Color.Red}, SymbolScale = 0.3, Enabled = false
                    }
                }
            }).Cast<IFeature>().ToList();
            // Every refresh rebuilds the vertex features with both highlight styles disabled, so
            // any highlight set by SelectMeasureAreaPoint is lost on the next redraw.
            _measureAreaVerticesLayer.Features = measureAreaVerticesFeatures;

            // Refresh rather than RefreshGraphics is used here because feature sets changed, not
            // only their look.
            App.Locator.Map.MapControl.Refresh();
        }

        /// <summary>
        /// Asks for confirmation first; returns false if the user declines and true otherwise,
        /// including when the area layer was never created, in which case the points are left as
        /// they are.
        /// </summary>
        public async Task<bool> ClearLastAreaMeasure()
        {
            var answer = await Application.Current.MainPage.DisplayAlert(AppResources.Question,
                AppResources.ClearMeasureQuestion, AppResources.Yes, AppResources.No);
            if (!answer)
                return false;

            _measureAreaFeatures.Clear();
            if (_measureAreaLayer == null)
                return true;

            // Both layers get new empty lists instead of the cleared shared list, and
            // MeasureAreaPoints.Clear also turns the share flag off through the constructor
            // handler.
            _measureAreaLayer.Features = new List<Mapsui.Nts.GeometryFeature>();
            App.Locator.Map.MapControl.RefreshGraphics();

            MeasureAreaPoints.Clear();
            _measureAreaVerticesLayer.Features = new List<Mapsui.Nts.GeometryFeature>();
            App.Locator.Map.MapControl.RefreshGraphics();

            // The area label is reset to a bare "0" without a unit.
            App.Locator.Map.MeasureArea = "0";

            return true;
        }

        /// <summary>
        /// Returns the area vertex under the given world position, or null if none is hit or the
        /// layer does not exist yet.
        /// </summary>
        public PointFeature MeasureAreaVertexClicked(MPoint worldPosition)
        {
            return MeasureVertexClicked(worldPosition, _measureAreaVerticesLayer);
        }

        /// <summary>
        /// Removes the stored point whose coordinates equal the clicked feature's point and
        /// redraws; a feature with no matching point is ignored.
        /// </summary>
        public void DeleteMeasureAreaVertex(PointFeature feature)
        {
            var existingPoint = MeasureAreaPoints.FirstOrDefault(x =>
                x.X == feature.Point.X && x.Y == feature.Point.Y);
            if (existingPoint != null)
            {
                MeasureAreaPoints.Remove(existingPoint);
                RefreshMeasureArea(false);
            }
        }

        /// <summary>
        /// Replaces the matching area point in place so its order in the ring is kept; index
        /// assignment raises a Replace notification, which re-evaluates the share flag before the
        /// redraw.
        /// </summary>
        public void MoveMeasurePoint(PointFeature feature, MPoint newLocation, bool ignoreLastPoint)
        {
            int index = MeasureAreaPoints.IndexOf(x => x.X == feature.Point.X && x.Y == feature.Point.Y);
            if (index != -1)
            {
                MeasureAreaPoints[index] = newLocation;
                RefreshMeasureArea(ignoreLastPoint);
            }
        }

        /// <summary>
        /// Appends without the duplicate check or redraw of RefreshMeasureArea(MPoint); the caller
        /// decides when to refresh, for example with ignoreLastPoint.
        /// </summary>
        public void AddMoveMeasureAreaPoint(MPoint point)
        {
            MeasureAreaPoints.Add(point);
        }

        /// <summary>
        /// Drops the last area point without redrawing; the list must hold at least one point or
        /// RemoveAt(-1) throws.
        /// </summary>
        public void DeletePreviousPoint()
        {
            MeasureAreaPoints.RemoveAt(MeasureAreaPoints.Count - 1);
        }

        /// <summary>
        /// Every feature on the vertices layer is cast to PointFeature, which holds because
        /// RefreshMeasureArea builds them all as PointFeature.
        /// </summary>
        public void SelectMeasureAreaPoint(PointFeature feature, bool tempPoint)
        {
            var vertice = _measureAreaVerticesLayer.Features.FirstOrDefault(x =>
                ((PointFeature) x).Point.X == feature.Point.X && ((PointFeature) x).Point.Y == feature.Point.Y);
            if (vertice != null)
            {
                // Style 0 (violet) marks a temporary point and style 1 (red) a selected one;
                // enabling either draws it at scale 0.3 over the smaller layer symbol.
                if (tempPoint)
                    vertice.Styles.ElementAt(0).Enabled = true;
                else
                    vertice.Styles.ElementAt(1).Enabled = true;

                App.Locator.Map.MapControl.Refresh();
            }
        }

        /// <summary>
        /// Distance counterpart of RefreshMeasureArea(MPoint): ensures layers, adds a non-duplicate
        /// point, updates the share flag and redraws with all points.
        /// </summary>
        public void RefreshMeasureDistance(MPoint point)
        {
            PrepareDistanceLayers();

            var existingPoint = MeasurePoints.FirstOrDefault(x => x.X == point.X && x.Y == point.Y);
            if (existingPoint == null)
            {
                MeasurePoints.Add(point);
                RefreshCanCurrentMeasureDistanceBeExported();
            }

            RefreshMeasureDistance(false);
        }

        /// <summary>
        /// Creates the line layer and its vertices layer together when no layer named "measure" is
        /// on the map; the line style has no fill.
        /// </summary>
        private void PrepareDistanceLayers()
        {
            const string layerName = "measure";
            const string measureVerticeName = "measureVartices";
            Color color = Color.FromArgb(255, 0, 136, 206);

            if (!App.Locator.Map.IsLayerOnMap(layerName))
            {
                _measureLineLayer = new MemoryLayer
                {
                    Style = new VectorStyle
                    {
                        Line = new Pen(color, 3)
                    },
                    Name = layerName
                };
                App.Locator.Map.MapControl.Map.Layers.Add(_measureLineLayer);

                _measureVerticesLayer = new MemoryLayer
                {
                    Style = new SymbolStyle { Fill = {Color = color}, SymbolScale = 0.2 },
                    Name = measureVerticeName
                };
                App.Locator.Map.MapControl.Map.Layers.Add(_measureVerticesLayer);
            }
        }

        /// <summary>
        /// Rebuilds the polyline and vertex features from MeasurePoints, redraws the map and writes
        /// the total length to MeasureDistance; ignoreLastPoint leaves the final point out of both.
        /// </summary>
        public void RefreshMeasureDistance(bool ignoreLastPoint)
        {
            if (_measureLineLayer == null)
                return;

            _measureFeatures.Clear();
            RemoveDuplicatesFromMeasurePoints();

            var pois = ignoreLastPoint
                ? new ObservableCollection<MPoint>(MeasurePoints.ToList().Take(MeasurePoints.Count - 1))
                : MeasurePoints;

            _measureFeatures.Clear();
            //Lines
            if (pois.Count > 1)
            {
                // A LineString needs at least two coordinates, hence the Count > 1 guard; with
                // fewer points the layer is left without a line.
                var arr = pois.Select(x => new Coordinate(x.X, x.Y)).ToArray();
                var line = new LineString(arr);

                var lineFeature = new Mapsui.Nts.GeometryFeature
                {
                    Geometry = line
                };

                _measureFeatures.Add(lineFeature);
            }

            _measureLineLayer.Features = _measureFeatures;

            //Vertices
            var measureVerticesFeatures = pois.Select(point => new PointFeature(point)
            {
                Styles =
                {
                    new SymbolStyle
                    {
                        Fill = new Brush
                        {
                            Color = Color.Violet
                        },
                        SymbolScale = 0.3,
                        Enabled = false
                    },
                    new SymbolStyle
                    {
                        Fill = {Color = Color.Red}, SymbolScale = 0.3, Enabled = false
                    }
                }
            }).Cast<IFeature>().ToList();
            // As with the area, both highlight styles start disabled and are reset on every
            // redraw.
            _measureVerticesLayer.Features = measureVerticesFeatures;

            App.Locator.Map.MapControl.Refresh();

            // The label is always updated, so with fewer than two points it shows "0 m". Example:
            // 0.4567 km gives Math.Round(456.7) = 457 m; 1.2345 km gives 1.23 km.
            var totalDistance = CalculateDistance(pois);
            if (totalDistance < 1)
                App.Locator.Map.MeasureDistance = Math.Round(totalDistance * 1000.0) + " m";
            else
                App.Locator.Map.MeasureDistance = Math.Round(totalDistance, 2) + " km";
        }

        private void RemoveDuplicatesFromMeasurePoints()
        {
            var dupes = MeasurePoints.GroupBy(x => x.X + " " + x.Y).Where(g => g.Count() > 1)
                .Select(y => y.Key).ToList();
        }

        /// <summary>
        /// Shared hit test for both vertices layers; returns null when the layer is null, otherwise
        /// the nearest of the hit features or the only one.
        /// </summary>
        private PointFeature MeasureVertexClicked(MPoint worldPosition, MemoryLayer layer)
        {
            var resolution = App.Locator.Map.GetClosestResolutionLessThanCurrent();
            // A zero-size rectangle at the tap is passed to GetFeatures, so the hit tolerance
            // comes from the layer and the resolution chosen by
            // GetClosestResolutionLessThanCurrent.
            var features = layer?.GetFeatures(new MRect(worldPosition.X, worldPosition.Y), resolution).ToList();

            if (features == null)
            {
                return null;
            }

            // With several hits, the nearest one by planar distance in map units is returned.
            // Example: hits 3 and 5 units away return the first.
            if (features.Count > 1)
            {
                double minDistance = double.MaxValue;
                PointFeature nearestFeature = null;
                // The foreach casts each hit to PointFeature, so the layer passed in must contain
                // only point features.
                foreach (PointFeature feature in features)
                {
                    var dist = worldPosition.Distance(new MPoint(feature.Point.X, feature.Point.Y));
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nearestFeature = feature;
                    }
                }
                if (nearestFeature != null)
                    return nearestFeature;
            }

            // Reached with zero or one hit, or if no distance beat double.MaxValue; an empty list
            // yields null.
            return (PointFeature)features.FirstOrDefault();
        }

        /// <summary>
        /// Sums geodesic segment lengths in kilometres over consecutive points; fewer than two
        /// points give 0. Same algorithm as the MPoint overload, for NTS coordinates.
        /// </summary>
        public double CalculateDistance(IList<Coordinate> points)
        {
            double distance = 0;

            for (int i = 0; i < points.Count - 1; i++)
            {
                // Map coordinates are taken as Spherical Mercator; after ToLonLat, X is longitude
                // and Y latitude, hence Location(p.Y, p.X).
                var p1 = SphericalMercator.ToLonLat(points[i].X, points[i].Y).ToMPoint();
                var p2 = SphericalMercator.ToLonLat(points[i + 1].X, points[i + 1].Y).ToMPoint();

                var point1 = new Xamarin.Essentials.Location(p1.Y, p1.X);
                var point2 = new Xamarin.Essentials.Location(p2.Y, p2.X);
                distance += Xamarin.Essentials.Location.CalculateDistance(point1, point2, DistanceUnits.Kilometers);
            }

            return distance;
        }

        /// <summary>
        /// Kilometre length of the polyline through the given map points; the last point is not
        /// joined back to the first.
        /// </summary>
        public double CalculateDistance(IList<MPoint> points)
        {
            double distance = 0;

            for (int i = 0; i < points.Count - 1; i++)
            {
                var p1 = SphericalMercator.ToLonLat(points[i].X, points[i].Y).ToMPoint();
                var p2 = SphericalMercator.ToLonLat(points[i + 1].X, points[i + 1].Y).ToMPoint();

                var point1 = new Xamarin.Essentials.Location(p1.Y, p1.X);
                var point2 = new Xamarin.Essentials.Location(p2.Y, p2.X);
                distance += Xamarin.Essentials.Location.CalculateDistance(point1, point2, DistanceUnits.Kilometers);
            }

            return distance;
        }

        /// <summary>
        /// Confirms, then clears the distance points, features and both layers; returns false only
        /// if the user declines.
        /// </summary>
        public async Task<bool> ClearLastMeasure()
        {
            var answer = await Application.Current.MainPage.DisplayAlert(AppResources.Question,
                AppResources.ClearMeasureQuestion, AppResources.Yes, AppResources.No);
            if (!answer)
                return false;

            if (_measureLineLayer == null)
                return true;

            // Clearing MeasurePoints first turns the share flag off through the constructor
            // handler before the layers are emptied.
            MeasurePoints.Clear();
            _measureFeatures.Clear();
            _measureLineLayer.Features = new List<Mapsui.Nts.GeometryFeature>();
            _measureVerticesLayer.Features = new List<Mapsui.Nts.GeometryFeature>();
            App.Locator.Map.MapControl.RefreshGraphics();

            App.Locator.Map.MeasureDistance = "0 m";

            return true;
        }

        /// <summary>
        /// Returns the distance vertex under the given world position, or null.
        /// </summary>
        public PointFeature MeasureDistanceVertexClicked(MPoint worldPosition)
        {
            return MeasureVertexClicked(worldPosition, _measureVerticesLayer);
        }

        /// <summary>
        /// Removes the point matching the clicked feature by exact coordinates and redraws the
        /// line.
        /// </summary>
        public void DeleteMeasureVertex(PointFeature feature)
        {
            var existingPoint = MeasurePoints.FirstOrDefault(x =>
                x.X == feature.Point.X && x.Y == feature.Point.Y);
            if (existingPoint != null)
            {
                MeasurePoints.Remove(existingPoint);
                RefreshMeasureDistance(false);
            }
        }

        /// <summary>
        /// Same highlight logic as SelectMeasureAreaPoint, applied to the distance vertices layer.
        /// </summary>
        public void SelectMeasureDistancePoint(PointFeature feature, bool tempPoint)
        {
            var vertice = _measureVerticesLayer.Features.FirstOrDefault(x =>
                ((PointFeature) x).Point.X == feature.Point.X && ((PointFeature) x).Point.Y == feature.Point.Y);
            if (vertice != null)
            {
                if (tempPoint)
                    vertice.Styles.ElementAt(0).Enabled = true;
                else
                    vertice.Styles.ElementAt(1).Enabled = true;

                App.Locator.Map.MapControl.Refresh();
            }
        }

        /// <summary>
        /// Moves a distance point in place, keeping its order on the line, then redraws.
        /// </summary>
        public void MoveMeasureDistancePoint(PointFeature feature, MPoint newLocation, bool ignoreLastPoint)
        {
            int index = MeasurePoints.IndexOf(x => x.X == feature.Point.X && x.Y == feature.Point.Y);
            if (index != -1)
            {
                MeasurePoints[index] = newLocation;
                RefreshMeasureDistance(ignoreLastPoint);
            }
        }

        /// <summary>
        /// Appends a point for a drag or preview without a redraw; the share flag is refreshed both
        /// here and by the CollectionChanged handler.
        /// </summary>
        public void AddMoveMeasureDistancePoint(MPoint point)
        {
            MeasurePoints.Add(point);
            RefreshCanCurrentMeasureDistanceBeExported();
        }

        /// <summary>
        /// Removes the last distance point without redrawing; the list must not be empty.
        /// </summary>
        public void DeletePreviousMeasureDistancePoint()
        {
            MeasurePoints.RemoveAt(MeasurePoints.Count - 1);
        }

        /// <summary>
        /// Writes the distance line as KML or GPX into the app cache under fileName, then opens the
        /// share sheet for that file.
        /// </summary>
        public async Task ShareCurrentDistanceMeasurement(string fileName, FileTypes fileType)
        {
            string file = Path.Combine(FileSystem.CacheDirectory, fileName);
            // The placemark or track name combines a localized word with the local time at export.
            var name = "draroTec_" + AppResources.Measurement + "_" + DateTime.Now.ToString("MM_dd_yyyy_hh_mm_ss");
            if (fileType == FileTypes.Kml)
            {
                var lines = CreateKMLLine(MeasurePoints, name);
                File.WriteAllText(file, lines);
            }
            else if (fileType == FileTypes.Gpx)
            {
                var lines = CreateGPXLine(MeasurePoints, name, false);
                File.WriteAllText(file, lines);
            }

            await Share.RequestAsync(new ShareFileRequest
            {
                File = new ShareFile(file)
            });
        }

        /// <summary>
        /// Same as the distance share, but KML is a closed polygon and GPX a track that returns to
        /// the first point.
        /// </summary>
        public async Task ShareCurrentAreaMeasurement(string fileName, FileTypes fileType)
        {
            string file = Path.Combine(FileSystem.CacheDirectory, fileName);
            var name = "draroTec_" + AppResources.Measurement + "_" + DateTime.Now.ToString("MM_dd_yyyy_hh_mm_ss");
            if (fileType == FileTypes.Kml)
            {
                var lines = CreateKMLPolygon(MeasureAreaPoints, name);
                File.WriteAllText(file, lines);
            }
            else if (fileType == FileTypes.Gpx)
            {
                var lines = CreateGPXLine(MeasureAreaPoints, name, true);
                File.WriteAllText(file, lines);
            }

            await Share.RequestAsync(new ShareFileRequest
            {
                File = new ShareFile(file)
            });
        }

        /// <summary>
        /// Builds a KML document holding one Placemark with a LineString through all points, as
        /// lon,lat pairs without altitude.
        /// </summary>
        private string CreateKMLLine(ObservableCollection<MPoint> measurementPoints, string name)
        {
            string line = kmlHeader;
            line += "<Document>\n" +
                          "<Folder><name>draroTec - KML</name>\n";


            string pointsCoords = "";
            foreach (var point in measurementPoints)
            {
                var converted = SphericalMercator.ToLonLat(point.X, point.Y).ToMPoint();
                // ToString follows the current culture, so a decimal comma is turned into a dot
                // for KML, e.g. "21,0122" becomes "21.0122".
                var x = converted.X.ToString().Replace(',', '.');
                var y = converted.Y.ToString().Replace(',', '.');
                pointsCoords += "      " + x + "," + y + "\n";
            }

            line += "<Placemark>\n";
            line += "  <name>" + name + "</name>\n";
            line += "  <LineString>\n";
            line += "      <coordinates>\n" + pointsCoords;
            line += "      </coordinates>\n";
            line += "  </LineString>\n";
            line += "</Placemark>\n";
            line += "</Folder>\n" +
                          "</Document>\n" +
                          "</kml>";
            return line;
        }

        /// <summary>
        /// Builds a KML document with one polygon whose outer ring is the area points; the first
        /// point must exist, which share enabling ensures by requiring more than two.
        /// </summary>
        private string CreateKMLPolygon(ObservableCollection<MPoint> measurementPoints, string name)
        {
            string line = kmlHeader;
            line += "<Document>\n" +
                          "<Folder><name>draroTec - KML</name>\n";

            string pointsCoords = "";
            foreach (var point in measurementPoints)
            {
                var converted = SphericalMercator.ToLonLat(point.X, point.Y).ToMPoint();
                var x = converted.X.ToString().Replace(',', '.');
                var y = converted.Y.ToString().Replace(',', '.');
                pointsCoords += "      " + x + "," + y + "\n";
            }

            var firstPoint = SphericalMercator.ToLonLat(measurementPoints[0].X, measurementPoints[0].Y).ToMPoint();
            var firsX = firstPoint.X.ToString().Replace(',', '.');
            var firstY = firstPoint.Y.ToString().Replace(',', '.');
            // KML rings must end on their first coordinate, so the first point is written again
            // after the loop.
            pointsCoords += "      " + firsX + "," + firstY + "\n";

            line += "<Placemark>\n";
            line += "  <name>" + name + "</name>\n";
            line += "  <description></description>\n";
            line += "  <Polygon>\n";
            line += "  <outerBoundaryIs>\n";
            line += "  <LinearRing>\n";
            line += "      <coordinates>\n" + pointsCoords;
            line += "      </coordinates>\n";
            line += "  </LinearRing>\n";
            line += "  </outerBoundaryIs>\n";
            line += "  </Polygon>\n";
            line += "</Placemark>\n";
            line += "</Folder>\n" +
                          "</Document>\n" +
                          "</kml>";

            return line;
        }

        /// <summary>
        /// Builds a GPX 1.1 track with one segment of trkpt elements carrying lat and lon;
        /// includeFirstPoint repeats the first point at the end to close an area outline.
        /// </summary>
        private string CreateGPXLine(ObservableCollection<MPoint> measurementPoints, string name, bool includeFirstPoint)
        {
            var line = gpxHeader;

            string pointsCoords = "";
            foreach (var point in measurementPoints)
            {
                var converted = SphericalMercator.ToLonLat(point.X, point.Y).ToMPoint();
                var x = converted.X.ToString().Replace(',', '.');
                var y = converted.Y.ToString().Replace(',', '.');
                pointsCoords += $"<trkpt lat=\"{y}\" lon=\"{x}\"></trkpt>\n";
            }

            if (includeFirstPoint)
            {
                // Indexes the first point, so a closed track needs at least one point.
                var firstPoint = SphericalMercator.ToLonLat(measurementPoints[0].X, measurementPoints[0].Y).ToMPoint();
                var firsX = firstPoint.X.ToString().Replace(',', '.');
                var firstY = firstPoint.Y.ToString().Replace(',', '.');
                pointsCoords += $"<trkpt lat=\"{firstY}\" lon=\"{firsX}\"></trkpt>\n";
            }

            line += "<trk>\n";
            line += "  <name>" + name + "</name>\n";
            line += "  <trkseg>\n";
            line += " " + pointsCoords;
            line += "  </trkseg>\n";
            line += "</trk>\n";
            line += "</gpx>";
            return line;
        }

        /// <summary>
        /// Distance measurements can be shared once they have at least two points.
        /// </summary>
        public void RefreshCanCurrentMeasureDistanceBeExported()
        {
            App.Locator.Map.ShareMeasurementEnabled = MeasurePoints.Count > 1;
        }

        /// <summary>
        /// Area measurements need at least three points; both methods write the same
        /// ShareMeasurementEnabled flag, so the last collection changed decides its value.
        /// </summary>
        public void RefreshCanCurrentMeasureAreaBeExported()
        {
            App.Locator.Map.ShareMeasurementEnabled = MeasureAreaPoints.Count > 2;
        }
    }
}
