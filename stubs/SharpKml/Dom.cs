// Stand-in for SharpKml: the KML elements the app reads (placemarks and their geometries), parsed with
// System.Xml.Linq.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;

namespace SharpKml.Base
{
    /// <summary>
    /// A KML position in degrees.
    /// </summary>
    public sealed class Vector
    {
        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }
}

namespace SharpKml.Dom
{
    /// <summary>
    /// A KML element with its child elements; elements the app does not read stay plain Elements.
    /// </summary>
    public class Element
    {
        internal List<Element> Children { get; } = new List<Element>();

        internal static Element Create(XElement xml)
        {
            // Only these eight KML names get their own types, and any other element stays a plain
            // Element. SharpKml builds typed objects for Document, Folder, Style and the rest.
            Element element = xml.Name.LocalName switch
            {
                "Placemark" => new Placemark(),
                "Point" => new Point { Coordinate = Coordinates(xml).FirstOrDefault() },
                "LineString" => new LineString { Coordinates = Coordinates(xml) },
                "LinearRing" => new LinearRing { Coordinates = Coordinates(xml) },
                "Polygon" => new Polygon(),
                "outerBoundaryIs" => new OuterBoundary(),
                "MultiGeometry" => new MultipleGeometry(),
                _ => new Element()
            };
            element.Children.AddRange(xml.Elements().Select(Create));
            return element;
        }

        /// <summary>
        /// The "lon,lat[,alt]" tuples of the child coordinates element, separated by whitespace.
        /// </summary>
        private static CoordinateCollection Coordinates(XElement xml)
        {
            var text = xml.Elements().FirstOrDefault(x => x.Name.LocalName == "coordinates")?.Value ?? "";
            var collection = new CoordinateCollection();
            foreach (var tuple in text.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = tuple.Split(',');
                // Only longitude and latitude are read and any altitude is dropped, while
                // SharpKml's Vector also carries an Altitude.
                collection.Add(new Vector(double.Parse(parts[1], CultureInfo.InvariantCulture),
                    double.Parse(parts[0], CultureInfo.InvariantCulture)));
            }
            return collection;
        }
    }

    public class Placemark : Element
    {
        public Geometry Geometry => Children.OfType<Geometry>().FirstOrDefault();
    }

    public abstract class Geometry : Element
    {
    }

    public class Point : Geometry
    {
        public Vector Coordinate { get; internal set; }
    }

    public class LineString : Geometry
    {
        public CoordinateCollection Coordinates { get; internal set; }
    }

    public class LinearRing : Geometry
    {
        public CoordinateCollection Coordinates { get; internal set; }
    }

    public class Polygon : Geometry
    {
        /// <summary>
        /// Inner boundaries stay plain Elements, whereas SharpKml's Polygon also exposes its
        /// InnerBoundary rings.
        /// </summary>
        public OuterBoundary OuterBoundary => Children.OfType<OuterBoundary>().FirstOrDefault();
    }

    public class OuterBoundary : Element
    {
        public LinearRing LinearRing => Children.OfType<LinearRing>().FirstOrDefault();
    }

    public class MultipleGeometry : Geometry
    {
        public IEnumerable<Geometry> Geometry => Children.OfType<Geometry>();
    }

    public class CoordinateCollection : List<Vector>
    {
    }
}
