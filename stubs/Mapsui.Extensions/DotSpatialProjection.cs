// Stand-in for Mapsui.Extensions (DotSpatialProjection): projects between EPSG:4326, EPSG:3857 and EPSG:2180 with ProjNET.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Mapsui.Projections;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;
using IProjection = Mapsui.Projections.IProjection;

namespace Mapsui.Extensions.Projections
{
    /// <summary>
    /// A projection between WGS84 (EPSG:4326), Web Mercator (EPSG:3857) and PUWG 1992
    /// (EPSG:2180), in every direction, that also names the CRS of a shapefile's .prj text.
    /// </summary>
    public class DotSpatialProjection : IProjection, IProjectionCrs
    {
        private const string Puwg1992Wkt =
            "PROJCS[\"ETRS89 / Poland CS92\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\"," +
            "SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0]," +
            "UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0]," +
            "PARAMETER[\"central_meridian\",19],PARAMETER[\"scale_factor\",0.9993],PARAMETER[\"false_easting\",500000]," +
            "PARAMETER[\"false_northing\",-5300000],UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"2180\"]]";

        private static readonly Dictionary<string, CoordinateSystem> CoordinateSystems = new(StringComparer.OrdinalIgnoreCase)
        {
            ["EPSG:4326"] = GeographicCoordinateSystem.WGS84,
            ["EPSG:3857"] = ProjectedCoordinateSystem.WebMercator,
            ["EPSG:2180"] = new CoordinateSystemFactory().CreateFromWkt(Puwg1992Wkt)
        };

        private static readonly ConcurrentDictionary<(string, string), MathTransform> Transforms = new();

        public bool IsProjectionSupported(string fromCRS, string toCRS) =>
            fromCRS != null && toCRS != null && CoordinateSystems.ContainsKey(fromCRS) && CoordinateSystems.ContainsKey(toCRS);

        public (double X, double Y) Project(string fromCRS, string toCRS, double x, double y) =>
            string.Equals(fromCRS, toCRS, StringComparison.OrdinalIgnoreCase) ? (x, y) : GetTransform(fromCRS, toCRS).Transform(x, y);

        public void Project(string fromCRS, string toCRS, MPoint point) =>
            (point.X, point.Y) = Project(fromCRS, toCRS, point.X, point.Y);

        public void Project(string fromCRS, string toCRS, MRect rect)
        {
            Project(fromCRS, toCRS, rect.Min);
            Project(fromCRS, toCRS, rect.Max);
        }

        public void Project(string fromCRS, string toCRS, IFeature feature)
        {
            feature.CoordinateVisitor((x, y, setter) =>
            {
                var (projectedX, projectedY) = Project(fromCRS, toCRS, x, y);
                setter(projectedX, projectedY);
            });
            feature.Modified();
        }

        public void Project(string fromCRS, string toCRS, IEnumerable<IFeature> features)
        {
            foreach (var feature in features)
                Project(fromCRS, toCRS, feature);
        }

        /// <summary>
        /// Names the CRS of a .prj text: any geographic system as EPSG:4326, a transverse Mercator
        /// with central meridian 19 and false northing -5300000 as EPSG:2180, a Mercator on the
        /// auxiliary sphere as EPSG:3857; null for anything else or text that does not parse.
        /// </summary>
        public string CrsFromEsri(string esri)
        {
            try
            {
                switch (CoordinateSystemWktReader.Parse(esri))
                {
                    case GeographicCoordinateSystem:
                        return "EPSG:4326";
                    case ProjectedCoordinateSystem projected when projected.Projection.ClassName.Contains("Transverse_Mercator", StringComparison.OrdinalIgnoreCase):
                        return projected.Projection.GetParameter("central_meridian")?.Value == 19
                            && projected.Projection.GetParameter("false_northing")?.Value == -5300000 ? "EPSG:2180" : null;
                    case ProjectedCoordinateSystem projected when projected.Projection.ClassName.Contains("Auxiliary_Sphere", StringComparison.OrdinalIgnoreCase):
                        return "EPSG:3857";
                }
            }
            catch (Exception)
            {
                // An unreadable .prj leaves the CRS unknown; the ShapeFile would otherwise fail to open.
            }
            return null;
        }

        private static MathTransform GetTransform(string fromCRS, string toCRS) =>
            Transforms.GetOrAdd((fromCRS.ToUpperInvariant(), toCRS.ToUpperInvariant()), key =>
                new CoordinateTransformationFactory().CreateFromCoordinateSystems(CoordinateSystems[key.Item1], CoordinateSystems[key.Item2]).MathTransform);
    }
}
