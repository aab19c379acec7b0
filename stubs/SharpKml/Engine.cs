// Stand-in for SharpKml: loading a KML document and walking its elements.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Engine
{
    public sealed class KmlFile
    {
        private KmlFile(Element root) => Root = root;

        /// <summary>
        /// The document's root element (kml); throws an XmlException on malformed XML.
        /// </summary>
        public Element Root { get; }

        public static KmlFile Load(TextReader reader) => new KmlFile(Element.Create(XDocument.Load(reader).Root));
    }

    public static class ElementExtensions
    {
        /// <summary>
        /// The element and all its descendants, depth first in document order.
        /// </summary>
        public static IEnumerable<Element> Flatten(this Element element) =>
            new[] { element }.Concat(element.Children.SelectMany(Flatten));
    }
}
