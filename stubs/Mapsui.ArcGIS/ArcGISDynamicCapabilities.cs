// Stand-in for Mapsui.ArcGIS: the map server's capabilities (MapServer?f=json) as the app reads them.
using System.Collections.Generic;

namespace Mapsui.ArcGIS.DynamicProvider
{
    /// <summary>
    /// The layers of a dynamic map service, shaped like the server's "?f=json" answer so that it
    /// can be read with a JSON deserializer.
    /// </summary>
    public class ArcGISDynamicCapabilities
    {
        public List<ArcGISLayer> layers { get; set; } = new List<ArcGISLayer>();
    }

    /// <summary>
    /// One layer of the service; defaultVisibility is what the provider shows (it is set by the app).
    /// </summary>
    public class ArcGISLayer
    {
        public int id { get; set; }
        public string name { get; set; }
        public int parentLayerId { get; set; } = -1;
        public bool defaultVisibility { get; set; }
    }
}
