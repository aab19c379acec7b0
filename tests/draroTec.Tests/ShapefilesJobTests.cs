using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using draroTec.Host;
using draroTec.Resources.Localization;
using Mapsui.Extensions.Projections;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Menu "Shapefiles": overlays added from a picked file, drawn, tapped and deleted.
    /// </summary>
    [Collection("App")]
    public class ShapefilesJobTests
    {
        private const string Wgs84Prj =
            "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        private const string Puwg92Prj =
            "PROJCS[\"ETRS_1989_Poland_CS92\",GEOGCS[\"GCS_ETRS_1989\",DATUM[\"D_ETRS_1989\",SPHEROID[\"GRS_1980\",6378137.0,298.257222101]]," +
            "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0]," +
            "PARAMETER[\"False_Northing\",-5300000.0],PARAMETER[\"Central_Meridian\",19.0],PARAMETER[\"Scale_Factor\",0.9993]," +
            "PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";

        private readonly HostApp _host;

        public ShapefilesJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void ShapefileZip_IsListedDrawnLabelledTappedAndDeleted()
        {
            // A triangle in PUWG 1992 (EPSG:2180) and a square in WGS84, one zip.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var factory = new GeometryFactory();
            Polygon Ring(params double[] xy) =>
                factory.CreatePolygon(Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray());
            NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(new[] { new Feature(Ring(600000, 300000, 603000, 300000, 603000, 303000, 600000, 300000),
                new AttributesTable { { "NAZWA", "dzialka" } }) }, Path.Combine(folder, "dzialki.shp"), projection: Puwg92Prj);
            NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(new[] { new Feature(Ring(15, 50, 15.1, 50, 15.1, 50.1, 15, 50.1, 15, 50),
                new AttributesTable { { "NAZWA", "las" } }) }, Path.Combine(folder, "lasy.shp"), projection: Wgs84Prj);
            ZipFile.CreateFromDirectory(folder, folder + ".zip");

            OverlaySteps.ToMap(_host);
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Shapefiles));
            _host.Run("file " + folder + ".zip");
            _host.Run("tap plus.png");
            _host.Run("tap OK");
            OverlaySteps.Until(_host, "dzialki.shp");
            OverlaySteps.Until(_host, "lasy.shp");
            _host.Run("pick dzialki.shp 1");
            var shapefiles = _host.Ui.Invoke(() => App.Database.GetShapefilesAsync().Where(x => x.Name == "dzialki" || x.Name == "lasy").ToList());
            var layers = OverlaySteps.Layers(_host);
            Assert.Equal(2, shapefiles.Count);
            Assert.All(shapefiles, x => Assert.Contains("shp:" + x.Filename, layers));
            Assert.Contains("shplabel:" + shapefiles.Single(x => x.Name == "dzialki").Filename, layers);

            // A tap inside the triangle offers to navigate to it.
            var (lon, lat) = new DotSpatialProjection().Project("EPSG:2180", "EPSG:4326", 602000, 301000);
            _host.Run("back");
            _host.Run(FormattableString.Invariant($"map {lon} {lat}"));
            Assert.Contains(_host.Ui.Invoke(() => AppResources.NavigateTo), _host.Run("show"));
            _host.Run("back");

            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Shapefiles));
            OverlaySteps.SelectRows(_host, "ShapefilesListView", "dzialki.shp", "lasy.shp");
            _host.Run("tap kosz.png");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
            _host.Run("tap OK");
            OverlaySteps.Until(_host, "lasy.shp", false);
            Assert.DoesNotContain(_host.Ui.Invoke(() => App.Database.GetShapefilesAsync()), x => x.Name == "dzialki" || x.Name == "lasy");
            Assert.All(shapefiles, x => Assert.False(File.Exists(x.Filename)));
            _host.Run("back");
        }

        [Fact]
        public void KmlOverlay_IsListedAndDrawn()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "obszar.kml");
            File.WriteAllText(file, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><Polygon><outerBoundaryIs><LinearRing>" +
                                    "<coordinates>16.0,51.0 16.02,51.0 16.02,51.02 16.0,51.0</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>" +
                                    "<Placemark><Point><coordinates>16.01,51.01</coordinates></Point></Placemark></Document></kml>");

            OverlaySteps.ToMap(_host);
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Shapefiles));
            _host.Run("file " + file);
            _host.Run("tap plus.png");
            _host.Run("tap OK");
            OverlaySteps.Until(_host, "obszar.kml");
            Assert.Contains("shp:obszar.kml", OverlaySteps.Layers(_host));

            OverlaySteps.SelectRows(_host, "ShapefilesListView", "obszar.kml");
            _host.Run("tap kosz.png");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
            _host.Run("tap OK");
            OverlaySteps.Until(_host, "obszar.kml", false);
            Assert.DoesNotContain("shp:obszar.kml", OverlaySteps.Layers(_host));
            _host.Run("back");
        }
    }

    /// <summary>
    /// Steps the overlay job tests share.
    /// </summary>
    internal static class OverlaySteps
    {
        /// <summary>Back until the map page is in front (the first run's tutorial, pages, popups).</summary>
        public static void ToMap(HostApp host)
        {
            var screen = host.Run("show");
            for (var i = 0; i < 5 && !screen.Contains("> MapPage]"); i++)
                screen = host.Run("back") + host.Run("show");
        }

        public static List<string> Layers(HostApp host) =>
            host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Layers.Select(x => x.Name).ToList());

        /// <summary>
        /// The screen once it shows the text (or no longer does), as work off the UI thread (a
        /// server's answer, the loading popup) may end later.
        /// </summary>
        public static string Until(HostApp host, string text, bool shown = true)
        {
            var screen = host.Run("show");
            for (var i = 0; i < 50 && screen.Contains(text) != shown; i++, Thread.Sleep(200))
                screen = host.Run("show");
            Assert.Equal(shown, screen.Contains(text));
            return screen;
        }

        /// <summary>Taps the rows of a list that show these texts.</summary>
        public static void SelectRows(HostApp host, string list, params string[] texts)
        {
            var rows = host.Run("show").Split('\n');
            foreach (var text in texts)
            {
                var row = rows.First(x => x.Contains(" " + text + " |"));
                host.Run($"select {list} {row.Substring(row.IndexOf('[') + 1, row.IndexOf(']') - row.IndexOf('[') - 1)}");
            }
        }
    }
}
