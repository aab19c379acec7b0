using System;
using System.Collections.Generic;
using System.Linq;
using draroTec.Model.Shapefile;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts.Extensions;
using Mapsui.Nts.Providers.Shapefile;
using Mapsui.Projections;
using draroTec.Shapefile;
using Mapsui.Tiling.Layers;
using Xamarin.Forms.Internals;

namespace draroTec.ViewModel.Map
{
    public class MapShpViewModel
    {
        public void RefreshShapefilesOnMap()
        {
            // Both shape and label layers carry the "shp" prefix, so this clears them all before
            // re-adding in list order; removal runs from the end of the list.
            var layerForRemove = App.Locator.Map.MapControl.Map.Layers.Where(x => x.Name.StartsWith("shp")).ToList();
            for (var i = layerForRemove.Count - 1; i >= 0; i--) {
                App.Locator.Map.MapControl.Map.Layers.Remove(layerForRemove[i]);
            }

            foreach (var shp in App.Locator.Shapefile.Shapefiles) {
                if (shp.Layer == null) shp.Layer = App.Locator.Shapefile.CreateShpLayer(shp);
                if (shp.Visible) {
                    // Index -1 appends, so map order follows the shapefile list order with each
                    // label layer right after its shape layer.
                    if (shp.Layer != null) App.Locator.Map.AddLayerToMap(shp.Layer, -1);
                    if (!string.IsNullOrEmpty(shp.ColumnForLabel)) {
                        if (shp.LabelLayer == null) shp.LabelLayer = App.Locator.Shapefile.CreateShpLabelLayer(shp);
                        if (shp.LabelLayer != null) App.Locator.Map.AddLayerToMap(shp.LabelLayer, -1);
                    }
                }
            }
        }

        public void RefreshShapefileOnMap(BelmetecShp shp, string oldName = "")
        {
            var fileNameToFind = shp.IsShpFile ? shp.Filename : shp.Name;
            // When a layer has been renamed, the old name is used to find the layer still on the
            // map.
            if (oldName.Length > 0) {
                fileNameToFind = oldName;
            }

            var layerToRefresh = App.Locator.Map.MapControl.Map.Layers
                .FirstOrDefault(x => x.Name.Equals($"shp:{fileNameToFind}"));
            // Captured before removal so the new layer returns to the same position; if no layer
            // matched, IndexOf yields -1 and the layer is appended.
            var indexOfLayerToRefresh = App.Locator.Map.MapControl.Map.Layers.IndexOf(layerToRefresh);
            if (layerToRefresh != null) App.Locator.Map.MapControl.Map.Layers.Remove(layerToRefresh);
            if (shp.Visible) {
                // The shape layer is always rebuilt here, unlike the labels, which reuse a cached
                // layer when one exists. It is kept on the shapefile, which zooming and the next
                // full refresh use.
                var layer = shp.Layer = App.Locator.Shapefile.CreateShpLayer(shp);
                App.Locator.Map.AddLayerToMap(layer, indexOfLayerToRefresh);
            }
        }

        public void RefreshShapefileLabelsOnMap(BelmetecShp shp, string oldName = "")
        {
            var fileNameToFind = shp.Filename;
            if (oldName.Length > 0) {
                fileNameToFind = oldName;
            }

            var layerToRefresh = App.Locator.Map.MapControl.Map.Layers
                .FirstOrDefault(x => x.Name.Equals($"shplabel:{fileNameToFind}"));
            var indexOfLayerToRefresh = App.Locator.Map.MapControl.Map.Layers.IndexOf(layerToRefresh);
            if (layerToRefresh != null) App.Locator.Map.MapControl.Map.Layers.Remove(layerToRefresh);
            if (shp.Visible && !string.IsNullOrEmpty(shp.ColumnForLabel)) {
                if (shp.LabelLayer == null) shp.LabelLayer = App.Locator.Shapefile.CreateShpLabelLayer(shp);
                if (shp.LabelLayer != null) {
                    var layer = shp.LabelLayer;
                    App.Locator.Map.AddLayerToMap(layer, indexOfLayerToRefresh);
                }
            }
        }

        public MPoint ShpClicked(MPoint worldPosition)
        {
            double res = App.Locator.Map.GetClosestResolutionLessThanCurrent();
            var projAttributeForPUWG92 = new ProjectionWithPUWG92();
            var visibleShps = App.Locator.Shapefile.Shapefiles.Where(x => x.Visible).ToList();
            foreach (var belmetecShp in visibleShps) {
                // Only shapefiles can be hit-tested; KML and GPX layers are skipped. The drawn layer
                // reads the file through a projecting provider, so the file is opened again here in
                // its own CRS.
                using var shapeFile = belmetecShp.IsShpFile ? App.Locator.Shapefile.ReadShapeFile(belmetecShp) : null;
                if (shapeFile == null) continue;
                // Copied because the projection call below writes into the point, and the caller's
                // position must stay in map coordinates for the next shapefile.
                var worldPositionCopy = worldPosition.Copy();
                // ReadShapeFile names PUWG_1992 files by their code, EPSG:2180.
                switch (shapeFile.CRS) {
                    case "EPSG:2180":
                        projAttributeForPUWG92.Project("EPSG:3857", "PUWG_1992", worldPositionCopy);
                        break;
                    case "EPSG:3857":
                        // Web Mercator files are in map coordinates already.
                        break;
                    default:
                        // Other shapefiles are treated as longitude/latitude, so the
                        // tap is unprojected from spherical mercator rather than projected in
                        // place.
                        worldPositionCopy = SphericalMercator.ToLonLat(worldPosition.X, worldPosition.Y).ToMPoint();
                        break;
                }

                if (worldPositionCopy == null) continue;
                var tapRect = new MRect(worldPositionCopy.X, worldPositionCopy.Y);
                // The hit tolerance is 100 m: 100 units in the metric systems, and about 0.001 in
                // degrees of longitude/latitude.
                var tolerance = shapeFile.CRS == "EPSG:2180" || shapeFile.CRS == "EPSG:3857" ? 100 : 0.001;
                switch (shapeFile.ShapeType) {
                    case ShapeType.Point:
                        // A point has no area, so the tap rectangle is grown by the tolerance in
                        // the file's coordinate system.
                        var pointsInMapView = shapeFile.GetGeometriesInView(tapRect.Grow(tolerance));
                        foreach (var geometry in pointsInMapView) {
                            if (!geometry.Intersects(tapRect.Grow(tolerance).ToPolygon())) continue;
                            if (geometry is NetTopologySuite.Geometries.Point point) {
                                var hitPoint = point.ToMPoint();
                                // The hit is returned in map coordinates, so it is projected back
                                // the way the tap came in.
                                if (shapeFile.CRS == "EPSG:2180") projAttributeForPUWG92.Project("PUWG_1992", "EPSG:3857", hitPoint);
                                else if (shapeFile.CRS != "EPSG:3857") hitPoint = SphericalMercator.FromLonLat(point.X, point.Y).ToMPoint();

                                return hitPoint;
                            }
                        }

                        break;
                    case ShapeType.PolyLine:
                    case ShapeType.Polygon:
                        // Polygons are hit by the tap itself (a zero-size rectangle as a polygon
                        // meets only rectangles); a line, which a point almost never meets, by the
                        // tap grown like a point's. The centroid of the first feature hit is
                        // returned.
                        var polylinesInMapView = shapeFile.GetGeometriesInView(tapRect.Grow(tolerance));
                        foreach (var geometry in polylinesInMapView) {
                            if (!geometry.Intersects(shapeFile.ShapeType == ShapeType.PolyLine ? tapRect.Grow(tolerance).ToPolygon() : worldPositionCopy.ToPoint())) continue;
                            var centroid = geometry.Centroid;
                            var hitPoint = centroid.ToMPoint();
                            if (shapeFile.CRS == "EPSG:2180") projAttributeForPUWG92.Project("PUWG_1992", "EPSG:3857", hitPoint);
                            else if (shapeFile.CRS != "EPSG:3857") hitPoint = SphericalMercator.FromLonLat(centroid.X, centroid.Y).ToMPoint();
                            return hitPoint;
                        }

                        break;
                }
            }

            // Null means no visible shapefile had a feature under the tap.
            return null;
        }

        public void ZoomToFeature(BelmetecShp belmetecShp)
        {
            // Making the layer visible first ensures the zoom target can be seen; the extent is
            // padded by 50 so features at the edge are not cut off.
            if (!belmetecShp.Visible) belmetecShp.Visible = true;
            if (belmetecShp.Layer != null)
                App.Locator.Map.MapStateViewModel.NavigateToBoundingBox(((RasterizingTileLayer)belmetecShp.Layer).SourceLayer.Extent.Grow(50));
        }
    }
}
