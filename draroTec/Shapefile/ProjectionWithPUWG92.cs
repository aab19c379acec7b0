using Mapsui;
using Mapsui.Extensions.Projections;

namespace draroTec.Shapefile
{
    /// <summary>
    /// Projects map points and features in place between Web Mercator ("EPSG:3857") and PUWG 1992,
    /// named "PUWG_1992" (EPSG:2180); other CRS names are passed on unchanged.
    /// </summary>
    public class ProjectionWithPUWG92
    {
        private readonly DotSpatialProjection _projection = new DotSpatialProjection();

        public void Project(string fromCRS, string toCRS, IFeature feature)
        {
            _projection.Project(ToEpsg(fromCRS), ToEpsg(toCRS), feature);
        }

        public void Project(string fromCRS, string toCRS, MPoint point)
        {
            _projection.Project(ToEpsg(fromCRS), ToEpsg(toCRS), point);
        }

        private static string ToEpsg(string crs) => crs == "PUWG_1992" ? "EPSG:2180" : crs;
    }
}
