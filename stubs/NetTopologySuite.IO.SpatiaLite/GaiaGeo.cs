// Stand-in for NetTopologySuite.IO.SpatiaLite: SpatiaLite's geometry blob (GAIA) format, uncompressed.
// Layout: 0x00, byte order (0x01 little endian, 0x00 big), SRID int32, MBR minX minY maxX maxY doubles, 0x7C,
// class type int32, body, 0xFE. Bodies: point x y; linestring count and points; polygon ring count, then each
// ring as count and points (exterior first); multi/collection count, then per item 0x69, class type and body.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using NetTopologySuite.Geometries;

namespace NetTopologySuite.IO
{
    /// <summary>
    /// Writes 2D geometries as little-endian GAIA blobs.
    /// </summary>
    public class GaiaGeoWriter
    {
        /// <summary>
        /// This writer always writes little endian, only X and Y, and never a compressed class. The
        /// NetTopologySuite writer can also write Z and M values and compressed geometries.
        /// </summary>
        public byte[] Write(Geometry geometry)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            var envelope = geometry.EnvelopeInternal;
            writer.Write((byte)0x00);
            writer.Write((byte)0x01);
            writer.Write(geometry.SRID);
            writer.Write(envelope.MinX);
            writer.Write(envelope.MinY);
            writer.Write(envelope.MaxX);
            writer.Write(envelope.MaxY);
            writer.Write((byte)0x7C);
            WriteGeometry(writer, geometry);
            writer.Write((byte)0xFE);
            return stream.ToArray();
        }

        private static void WriteGeometry(BinaryWriter writer, Geometry geometry)
        {
            writer.Write(geometry switch
            {
                Point => 1, LineString => 2, Polygon => 3, MultiPoint => 4, MultiLineString => 5, MultiPolygon => 6,
                GeometryCollection => 7, _ => throw new NotSupportedException(geometry.GeometryType)
            });
            switch (geometry)
            {
                case Point point:
                    writer.Write(point.X);
                    writer.Write(point.Y);
                    break;
                case LineString lineString:
                    WritePoints(writer, lineString.Coordinates);
                    break;
                case Polygon polygon:
                    writer.Write(1 + polygon.NumInteriorRings);
                    WritePoints(writer, polygon.ExteriorRing.Coordinates);
                    foreach (var hole in polygon.InteriorRings)
                        WritePoints(writer, hole.Coordinates);
                    break;
                case GeometryCollection collection:
                    writer.Write(collection.NumGeometries);
                    foreach (var item in collection.Geometries)
                    {
                        writer.Write((byte)0x69);
                        WriteGeometry(writer, item);
                    }
                    break;
            }
        }

        private static void WritePoints(BinaryWriter writer, Coordinate[] coordinates)
        {
            writer.Write(coordinates.Length);
            foreach (var coordinate in coordinates)
            {
                writer.Write(coordinate.X);
                writer.Write(coordinate.Y);
            }
        }
    }

    /// <summary>
    /// Reads GAIA blobs of either byte order into 2D geometries with the blob's SRID; Z and M values are skipped.
    /// </summary>
    public class GaiaGeoReader
    {
        public Geometry Read(byte[] blob)
        {
            if (blob.Length < 44 || blob[0] != 0x00 || blob[38] != 0x7C || blob[^1] != 0xFE)
                throw new ArgumentException("Not a SpatiaLite geometry blob.", nameof(blob));
            var littleEndian = blob[1] == 0x01;
            var position = 2;
            var factory = NtsGeometryServices.Instance.CreateGeometryFactory(ReadInt());
            position = 39;
            return ReadGeometry();

            int ReadInt()
            {
                var span = blob.AsSpan(position, 4);
                position += 4;
                return littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(span) : BinaryPrimitives.ReadInt32BigEndian(span);
            }

            double ReadDouble()
            {
                var span = blob.AsSpan(position, 8);
                position += 8;
                return littleEndian ? BinaryPrimitives.ReadDoubleLittleEndian(span) : BinaryPrimitives.ReadDoubleBigEndian(span);
            }

            Geometry ReadGeometry()
            {
                var classType = ReadInt();
                // 1000s: 0 XY, 1 XYZ, 2 XYM, 3 XYZM.
                var extraOrdinates = (classType / 1000) switch { 0 => 0, 1 or 2 => 1, 3 => 2, _ => -1 };
                if (extraOrdinates < 0)
                    throw new NotSupportedException($"SpatiaLite geometry class {classType}.");

                Coordinate ReadCoordinate()
                {
                    var coordinate = new Coordinate(ReadDouble(), ReadDouble());
                    position += 8 * extraOrdinates;
                    return coordinate;
                }

                Coordinate[] ReadCoordinates() => Enumerable.Range(0, ReadInt()).Select(_ => ReadCoordinate()).ToArray();

                Geometry[] ReadItems() => Enumerable.Range(0, ReadInt()).Select(_ =>
                    blob[position++] == 0x69 ? ReadGeometry() : throw new ArgumentException("Bad collection item.")).ToArray();

                switch (classType % 1000)
                {
                    case 1:
                        return factory.CreatePoint(ReadCoordinate());
                    case 2:
                        return factory.CreateLineString(ReadCoordinates());
                    case 3:
                        var rings = Enumerable.Range(0, ReadInt()).Select(_ => factory.CreateLinearRing(ReadCoordinates())).ToArray();
                        return factory.CreatePolygon(rings[0], rings[1..]);
                    case 4:
                        return factory.CreateMultiPoint(ReadItems().Cast<Point>().ToArray());
                    case 5:
                        return factory.CreateMultiLineString(ReadItems().Cast<LineString>().ToArray());
                    case 6:
                        return factory.CreateMultiPolygon(ReadItems().Cast<Polygon>().ToArray());
                    case 7:
                        return factory.CreateGeometryCollection(ReadItems());
                    default:
                        throw new NotSupportedException($"SpatiaLite geometry class {classType}.");
                }
            }
        }
    }
}
