/*
 * Holds a region's code and name as two settable strings.
 */
namespace draroTec.Model.OfflineData
{
    public class OfflineRegion
    {
        public string Code { get; set; }
        public string RegionName { get; set; }
    }
}
