using System.Collections.Generic;
using System.IO;
using System.Linq;
using draroTec.Database;
using draroTec.Host;
using draroTec.Model.OfflineData;
using Mapsui;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Xamarin.Essentials;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Each test gets a new database in a folder of its own.
    /// </summary>
    public class DatabaseTests
    {
        private readonly BelmetecDatabase _database;

        /// <summary>
        /// This runs once for the class, before its first test; what must differ between tests is
        /// set in the instance constructor.
        /// </summary>
        static DatabaseTests() => FormsPlatform.Init(new UiThread(), Path.GetTempPath());

        public DatabaseTests()
        {
            // This is set before the database is made on the next line.
            DeviceHost.DataDirectory = Directory.CreateTempSubdirectory("draroTec").FullName;
            _database = new BelmetecDatabase();
        }

        [Fact]
        public void OfflineSearch_NarrowsByAddressLevels()
        {
            _database.SaveSubareasAsync(new List<BelmetecDownloadedExtentSubarea>
            {
                Subarea("17-02-1-01-101-a"), Subarea("17-02-1-01-101-b"), Subarea("17-02-1-02-205-c")
            }).Wait();

            // All three subareas share region 17, inspectorate 02 and district 1, so their ranges
            // 01 and 02 both come back, with range 01 counted once.
            var ranges = _database.GetForestRangeOfflineAsync("17", "02", "1").Result;
            // Range 01 and compartment 101 leave out subarea c, which is in range 02, compartment
            // 205.
            var subareas = _database.GetSubareaOfflineAsync("17", "02", "1", "01", "101").Result;

            // Both lists are sorted before comparing, so the test does not depend on the order the
            // queries return.
            Assert.Equal(new[] { "01", "02" }, ranges.Select(x => x.ForestRangeCd).OrderBy(x => x));
            Assert.Equal(new[] { "a", "b" }, subareas.Select(x => x.SubareaCd).OrderBy(x => x));
        }

        [Fact]
        public void DownloadedSubarea_IsFoundByTappedPoint()
        {
            var square = new GeometryFactory().CreateMultiPolygon(new[]
            {
                new GeometryFactory().CreatePolygon(new[]
                {
                    new Coordinate(0, 0), new Coordinate(100, 0), new Coordinate(100, 100), new Coordinate(0, 100), new Coordinate(0, 0)
                })
            });
            var subarea = Subarea("17-02-1-01-101-a");
            // The square is stored in the SpatiaLite blob form that GaiaGeoWriter writes.
            subarea.SubareaGeom = new GaiaGeoWriter().Write(square);
            _database.SaveSubareasAsync(new List<BelmetecDownloadedExtentSubarea> { subarea }).Wait();

            // The point (50,50) lies inside the 0–100 square, and (150,50) lies outside it, so the
            // second lookup gives null.
            Assert.Equal("17-02-1-01-101-a", _database.GetClickedDownloadedSubarea(new MPoint(50, 50)).Result.AddressForest);
            Assert.Null(_database.GetClickedDownloadedSubarea(new MPoint(150, 50)).Result);
        }

        /// <summary>
        /// A subarea of extent 1 with the codes of the given address "RR-II-D-RR-CCC-S".
        /// </summary>
        private static BelmetecDownloadedExtentSubarea Subarea(string address)
        {
            // The address needs six dash-separated parts; with fewer, codes[5] throws.
            var codes = address.Split('-');
            return new BelmetecDownloadedExtentSubarea
            {
                ExtentId = 1, AddressForest = address, RegionCd = codes[0], InspectorateCd = codes[1], ForestDistrictCd = codes[2],
                ForestRangeCd = codes[3], CompartmentCd = codes[4], SubareaCd = codes[5]
            };
        }
    }
}
