using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;

namespace GeometryUtils
{
    /// <summary>
    /// ESRI polygons to NetTopologySuite ones. Mapsui 5 draws NTS geometries directly, so the
    /// "Mapsui" conversions only gather the parts into one geometry.
    /// </summary>
    public class PolygonUtils
    {
        private static readonly GeometryFactory Factory = new GeometryFactory();

        /// <summary>
        /// ESRI rings: outer rings run clockwise, holes counter-clockwise. Each hole goes into the
        /// outer ring that covers it; a hole with no such ring is kept as an outer ring.
        /// </summary>
        public Geometry CreateMultiPolygon(JObject esriGeometry)
        {
            var rings = ((JArray)esriGeometry["rings"]).Select(ring =>
                Factory.CreateLinearRing(ring.Select(p => new Coordinate((double)p[0], (double)p[1])).ToArray())).ToList();
            var shells = rings.Where(x => !Orientation.IsCCW(x.CoordinateSequence))
                .Select(x => (Shell: Factory.CreatePolygon(x), Holes: new List<LinearRing>())).ToList();
            foreach (var hole in rings.Where(x => Orientation.IsCCW(x.CoordinateSequence)))
            {
                var owner = shells.FirstOrDefault(x => x.Shell.Covers(hole));
                if (owner.Holes != null) owner.Holes.Add(hole);
                else shells.Add((Factory.CreatePolygon(hole), new List<LinearRing>()));
            }
            return Factory.CreateMultiPolygon(shells.Select(x => Factory.CreatePolygon(x.Shell.Shell, x.Holes.ToArray())).ToArray());
        }

        public Geometry CreateMapsuiMultiPolygonFromPolygonsWithHoles(Geometry[] parts) =>
            Factory.CreateMultiPolygon(parts.OfType<Polygon>().ToArray());

        public Geometry NetTopologyPolygonWithHolesToMapsuiPolygonWithHoles(Polygon polygon) => polygon;

        public Geometry CreateMapsuiMultiPolygonFromPolygonsWithoutHoles(IList<Polygon> polygons) =>
            Factory.CreateMultiPolygon(polygons.ToArray());
    }
}
