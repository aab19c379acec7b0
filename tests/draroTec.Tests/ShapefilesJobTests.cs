/*
 * Drives the overlay list from the menu. Shapefiles written with the NTS Esri writer, and small
 * KML and GPX files, are picked, listed, checked as map layers named "shp:" or "shplabel:" plus
 * the stored file name, tapped, recoloured and deleted. Loading runs off the UI thread, so the
 * OverlaySteps helpers poll the screen dump, read the map's layer names, pick list rows by their
 * text and return to the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using draroTec.Host;
using draroTec.Resources.Localization;
using Mapsui.Extensions.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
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
        /// <summary>
        /// Each one is written as the .prj next to its .shp, so the app knows whether the
        /// coordinates are degrees or PUWG 1992 metres.
        /// </summary>
        private const string Wgs84Prj =
            "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        private const string Puwg92Prj =
            "PROJCS[\"ETRS_1989_Poland_CS92\",GEOGCS[\"GCS_ETRS_1989\",DATUM[\"D_ETRS_1989\",SPHEROID[\"GRS_1980\",6378137.0,298.257222101]]," +
            "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0]," +
            "PARAMETER[\"False_Northing\",-5300000.0],PARAMETER[\"Central_Meridian\",19.0],PARAMETER[\"Scale_Factor\",0.9993]," +
            "PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";

        private readonly HostApp _host;

        public ShapefilesJobTests(AppFixture app) => _host = app.Host;

        private static readonly GeometryFactory Factory = new GeometryFactory();

        /// <summary>
        /// Pairs the flat list into x,y coordinates. The first and last pair must be equal, since
        /// NTS only builds closed rings.
        /// </summary>
        private static Polygon Ring(params double[] xy) =>
            Factory.CreatePolygon(Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray());

        /// <summary>
        /// Writes a single feature with its "NAZWA" attribute to &lt;folder&gt;/&lt;name&gt;.shp,
        /// with the given projection text.
        /// </summary>
        private static void Write(string folder, string name, Geometry geometry, string prj) =>
            NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(new[] { new Feature(geometry, new AttributesTable { { "NAZWA", name } }) },
                Path.Combine(folder, name + ".shp"), projection: prj);

        [Fact]
        public void ShapefileZip_IsListedDrawnLabelledTappedAndDeleted()
        {
            // A triangle in PUWG 1992 (EPSG:2180), a square, a point and a line in WGS84, and a
            // shapefile named after another with more after it, one zip.
            var folder = Directory.CreateTempSubdirectory().FullName;
            Write(folder, "dzialki", Ring(600000, 300000, 603000, 300000, 603000, 303000, 600000, 300000), Puwg92Prj);
            Write(folder, "dzialki_stare", Ring(610000, 300000, 613000, 300000, 613000, 303000, 610000, 300000), Puwg92Prj);
            Write(folder, "lasy", Ring(15, 50, 15.1, 50, 15.1, 50.1, 15, 50.1, 15, 50), Wgs84Prj);
            Write(folder, "punkty", Factory.CreatePoint(new Coordinate(16.5, 50.5)), Wgs84Prj);
            Write(folder, "drogi", Factory.CreateLineString(new[] { new Coordinate(17.0, 50.0), new Coordinate(17.1, 50.1) }), Wgs84Prj);
            // The zip is created beside the folder, with all the shapefile parts at its root.
            ZipFile.CreateFromDirectory(folder, folder + ".zip");

            OverlaySteps.ToMap(_host);
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Shapefiles));
            // The file is set before plus.png, so the picker opened by the tap returns it.
            _host.Run("file " + folder + ".zip");
            _host.Run("tap plus.png");
            _host.Run("tap OK");
            // Each name is polled for, because loading finishes off the UI thread.
            OverlaySteps.Until(_host, "dzialki.shp");
            OverlaySteps.Until(_host, "lasy.shp");
            OverlaySteps.Until(_host, "dzialki_stare.shp");
            // After this pick, a "shplabel:" layer is expected for dzialki besides its "shp:"
            // layer.
            _host.Run("pick dzialki.shp 1");
            var shapefiles = _host.Ui.Invoke(() => App.Database.GetShapefilesAsync().Where(x => x.Name == "dzialki" || x.Name == "lasy").ToList());
            var layers = OverlaySteps.Layers(_host);
            Assert.Equal(2, shapefiles.Count);
            Assert.All(shapefiles, x => Assert.Contains("shp:" + x.Filename, layers));
            Assert.Contains("shplabel:" + shapefiles.Single(x => x.Name == "dzialki").Filename, layers);

            // A tap inside the triangle offers to navigate to it.
            var (lon, lat) = new DotSpatialProjection().Project("EPSG:2180", "EPSG:4326", 602000, 301000);
            _host.Run("back");
            var navigateTo = _host.Ui.Invoke(() => AppResources.NavigateTo);
            // Near the point, and just beside the line, offer to navigate; 0.1° from the point does not.
            foreach (var (tap, hit) in new[] { (FormattableString.Invariant($"{lon} {lat}"), true), ("16.5003 50.5002", true),
                         ("16.6 50.5", false), ("17.05 50.0503", true) })
            {
                _host.Run("map " + tap);
                Assert.Equal(hit, _host.Run("show").Contains(navigateTo));
                if (hit)
                    _host.Run("back");
            }

            // A zip named like a stored shapefile leaves the stored files as they were.
            var dzialki = shapefiles.Single(x => x.Name == "dzialki");
            // The stored shapefile's bytes are kept, to show below that the clashing import leaves
            // them untouched.
            var stored = File.ReadAllBytes(dzialki.Filename);
            var again = Directory.CreateTempSubdirectory().FullName;
            Write(again, "dzialki", Ring(0, 0, 1, 0, 1, 1, 0, 0), Puwg92Prj);
            var sameName = Path.Combine(Directory.CreateTempSubdirectory().FullName, "dzialki.zip");
            ZipFile.CreateFromDirectory(again, sameName);
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Shapefiles));
            _host.Run("file " + sameName);
            _host.Run("tap plus.png");
            _host.Run("tap OK");
            // The alert names the clashing file. After OK, the stored file still has the same
            // bytes.
            Assert.Contains(_host.Ui.Invoke(() => string.Format(AppResources.FilesExist, "dzialki.shp")), OverlaySteps.Until(_host, "alert:"));
            _host.Run("tap OK");
            Assert.Equal(stored, File.ReadAllBytes(dzialki.Filename));

            // A new colour is kept when the map is redrawn in full, as a delete does.
            _host.Ui.Invoke(() => App.Locator.Shapefile.PickColorCommand.Execute(App.Locator.Shapefile.Shapefiles.Single(x => x.Name == "dzialki")));
            _host.Run("pick ColorPickerName 30");
            _host.Run("tap ButtonOk");
            // Deleting four overlays redraws the map in full. Afterwards, the outline of dzialki's
            // rasterized layer must still have the colour picked above.
            OverlaySteps.SelectRows(_host, "ShapefilesListView", "lasy.shp", "dzialki_stare.shp", "punkty.shp", "drogi.shp");
            _host.Run("tap kosz.png");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
            _host.Run("tap OK");
            OverlaySteps.Until(_host, "lasy.shp", false);
            Assert.Equal(_host.Ui.Invoke(() => App.Locator.Shapefile.Shapefiles.Single(x => x.Name == "dzialki").ShpColorAsColor),
                _host.Ui.Invoke(() => ((VectorStyle)((RasterizingTileLayer)App.Locator.Map.MapControl.Map.Layers.Single(x => x.Name == "shp:" + dzialki.Filename)).SourceLayer.Style).Outline.Color));

            OverlaySteps.SelectRows(_host, "ShapefilesListView", "dzialki.shp");
            _host.Run("tap kosz.png");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
            _host.Run("tap OK");
            OverlaySteps.Until(_host, "dzialki.shp", false);
            // Deleting removes the database rows and also the stored files.
            Assert.DoesNotContain(_host.Ui.Invoke(() => App.Database.GetShapefilesAsync()), x => x.Name == "dzialki" || x.Name == "lasy");
            Assert.All(shapefiles, x => Assert.False(File.Exists(x.Filename)));
            _host.Run("back");
        }

        [Fact]
        public void KmlAndGpxOverlays_AreListedAndDrawn()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "obszar.kml"), "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><Polygon><outerBoundaryIs><LinearRing>" +
                                    "<coordinates>16.0,51.0 16.02,51.0 16.02,51.02 16.0,51.0</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>" +
                                    "<Placemark><Point><coordinates>16.01,51.01</coordinates></Point></Placemark></Document></kml>");
            // A track whose first segment has one point only.
            File.WriteAllText(Path.Combine(folder, "slad.gpx"), "<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg><trkpt lat=\"51.0\" lon=\"16.0\"/></trkseg>" +
                                    "<trkseg><trkpt lat=\"51.0\" lon=\"16.0\"/><trkpt lat=\"51.01\" lon=\"16.01\"/></trkseg></trk></gpx>");

            OverlaySteps.ToMap(_host);
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Shapefiles));
            foreach (var name in new[] { "obszar.kml", "slad.gpx" })
            {
                _host.Run("file " + Path.Combine(folder, name));
                _host.Run("tap plus.png");
                _host.Run("tap OK");
                OverlaySteps.Until(_host, name);
                // For KML and GPX overlays, the layer is named "shp:" plus the plain file name.
                Assert.Contains("shp:" + name, OverlaySteps.Layers(_host));
            }

            OverlaySteps.SelectRows(_host, "ShapefilesListView", "obszar.kml", "slad.gpx");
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
            // Up to five backs, checking the dump after each one. Unlike ToMap in
            // PointsAndRoutesJobTests, each back is followed by its own "show".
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
            // Up to 50 further checks, with 200 ms between them, about 10 s in all. It then
            // asserts the final state and returns the last screen.
            for (var i = 0; i < 50 && screen.Contains(text) != shown; i++, Thread.Sleep(200))
                screen = host.Run("show");
            Assert.Equal(shown, screen.Contains(text));
            return screen;
        }

        /// <summary>Taps the rows of a list that show these texts.</summary>
        public static void SelectRows(HostApp host, string list, params string[] texts)
        {
            // The dump is read once, so every row number comes from the same screen.
            var rows = host.Run("show").Split('\n');
            foreach (var text in texts)
            {
                // The text must be a whole cell between " " and " |". First throws if no row shows
                // it.
                var row = rows.First(x => x.Contains(" " + text + " |"));
                // The row number is the text between the first "[" and "]" of the row's line.
                host.Run($"select {list} {row.Substring(row.IndexOf('[') + 1, row.IndexOf(']') - row.IndexOf('[') - 1)}");
            }
        }
    }
}
