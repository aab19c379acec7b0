/*
 * Three file format values; Shp is the default because its value is zero.
 */
namespace draroTec.ViewModel.Shapefile
{
    public enum FileTypes
    {
        Shp, Kml, Gpx
    }
}
