// Stand-in for Mapsui.ArcGIS: the map server's legend (MapServer/legend?f=json) as the app reads it.
namespace Mapsui.ArcGIS.DynamicProvider
{
    /// <summary>
    /// The server's "/legend?f=json" answer, shaped so that it can be read with a JSON deserializer.
    /// </summary>
    public class ArcGISLegendResponse
    {
        public ArcGISLegendResponseLayer[] layers { get; set; }
    }

    public class ArcGISLegendResponseLayer
    {
        public int layerId { get; set; }
        public string layerName { get; set; }
        public ArcGISLegendInfo[] legend { get; set; }
    }

    /// <summary>
    /// One legend entry: its label and its symbol as base64 image data of the given content type
    /// (or the symbol's url relative to the layer).
    /// </summary>
    public class ArcGISLegendInfo
    {
        public string label { get; set; }
        public string url { get; set; }
        public string imageData { get; set; }
        public string contentType { get; set; }
    }
}
