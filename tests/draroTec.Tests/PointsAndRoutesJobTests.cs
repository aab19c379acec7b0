/*
 * Drives the points and routes page through HostApp text commands such as "tap", "select", "file"
 * and "show", then checks the results against the database and the map layers, which R reads on
 * the UI thread. Each test starts with Open, which returns to the map, opens the page from the
 * menu, deletes everything and imports the KML points and the GPX route below, so no test depends
 * on what another left behind. Most tests end with ToMap so the next test in the "App" collection
 * starts from the map page. Import, Share and AddPhoto wrap the command sequences for picking a
 * file, sharing through the file name page and adding a photo. Files are written into a temp
 * folder made for each test-class instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using draroTec.Host;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;
using Mapsui.Projections;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// The "Points and routes" page from the menu, with two points (one with "&amp;" in its
    /// description) and a route imported from files at the start of each test.
    /// </summary>
    [Collection("App")]
    public class PointsAndRoutesJobTests
    {
        /// <summary>
        /// Two placemarks with coordinates written as lon,lat; the first description is escaped as
        /// "&amp;amp;", and import must turn it back into "stary &amp; duży".
        /// </summary>
        private const string PointsKml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>" +
            "<Placemark><name>Dąb</name><description>stary &amp; duży</description><Point><coordinates>19.51,52.01</coordinates></Point></Placemark>" +
            "<Placemark><name>Buk</name><description>b</description><Point><coordinates>19.52,52.02</coordinates></Point></Placemark></Document></kml>";

        /// <summary>
        /// A track of three points whose desc carries a duration in parentheses, which import
        /// splits into description "leśny" and duration "01:20", as the first test checks.
        /// </summary>
        private const string RouteGpx = "<?xml version=\"1.0\" encoding=\"utf-8\"?><gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
            "<trk><name>Szlak</name><desc>leśny (01:20)</desc><trkseg><trkpt lat=\"52.0\" lon=\"19.5\"></trkpt>" +
            "<trkpt lat=\"52.01\" lon=\"19.505\"></trkpt><trkpt lat=\"52.0\" lon=\"19.51\"></trkpt></trkseg></trk></gpx>";

        private readonly HostApp _host;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder for the
        /// files it writes.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("draroTec-points-").FullName;

        /// <summary>
        /// The AppFixture is shared by the "App" collection, so every test here drives the same
        /// running app.
        /// </summary>
        public PointsAndRoutesJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void Import_TellsPointsFromRoutesSkipsDuplicateNamesWithTheMessageAndReadsZips()
        {
            Open();
            // The last import in Open is a route, and the screen dump then marks the Routes tab
            // with asterisks.
            Assert.Contains($"*{R(() => AppResources.Routes)}*", _host.Run("show"));
            Assert.Equal(new[] { "Dąb|stary & duży|19.51|52.01", "Buk|b|19.52|52.02" },
                Points().Select(p => $"{p.Name}|{p.Description}|{p.X}|{p.Y}"));
            // The three trkpt elements become three line points, and the "(01:20)" suffix is moved
            // out of the description into Duration.
            Assert.Equal("Szlak|leśny|01:20|3", string.Join("|", Routes().Select(r => $"{r.Name}|{r.Description}|{r.Duration}|{r.LinePoints.Count}")));

            // Importing the same KML again finds both names taken, so the message lists them
            // joined as "Dąb, Buk" and nothing is added; after OK the count is still 2.
            Assert.Contains(R(() => string.Format(AppResources.PointsExist, "Dąb, Buk")), Import(PointsKml, "points.kml"));
            _host.Run("tap OK");
            Assert.Equal(2, Points().Count);

            // A zip as zip tools make it: folder entries, the file in a folder, the photos in foto/<name>/.
            var zip = Path.Combine(_folder, "hand.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Directory entries end in "/" and have no content; import must pass over them
                // rather than read them as files.
                foreach (var folder in new[] { "dane/", "foto/", "foto/Sosna/" })
                    archive.CreateEntry(folder);
                using (var gpx = new StreamWriter(archive.CreateEntry("dane/sosna.gpx").Open()))
                    gpx.Write("<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><wpt lat=\"52.03\" lon=\"19.53\"><name>Sosna</name></wpt></gpx>");
                // The photo sits under foto/ in a folder named after the point, which is how it
                // gets attached to the imported point "Sosna".
                using (var photo = archive.CreateEntry("foto/Sosna/1.jpg").Open())
                    photo.Write(new byte[] { 4, 5 });
            }

            // This calls the path overload directly, because the zip already exists on disk and
            // has no text to write.
            Import(zip);
            Assert.Equal(new byte[] { 4, 5 }, Points().Single(p => p.Name == "Sosna").Photos.Single().Photo);
            ToMap();
        }

        [Fact]
        public void SelectAllClearAndShowHide_ShowOrHideIsSavedAndDrawn()
        {
            Open();
            _host.Run("tap " + R(() => AppResources.Points));
            // Row 1 is Buk. Selecting a row enables the edit button, so the dump no longer shows
            // it as disabled.
            _host.Run("select PointsListView 1");
            Assert.DoesNotContain("\"edit.png\" disabled", _host.Run("show"));
            _host.Run("tap " + R(() => AppResources.SelectAll));
            // SelectAll sets Selected on every view-model item, and RemoveSelection clears it on
            // every item.
            Assert.All(R(() => App.Locator.PointsAndRoutes.Points.ToList()), p => Assert.True(p.Selected));
            _host.Run("tap " + R(() => AppResources.RemoveSelection));
            Assert.All(R(() => App.Locator.PointsAndRoutes.Points.ToList()), p => Assert.False(p.Selected));

            // The page-wide switch hides all points: each saved point gets Visible false and the
            // map's points layer is left with no features.
            _host.Run("toggle Switch");
            Assert.All(Points(), p => Assert.False(p.Visible));
            Assert.Empty(R(() => App.Locator.Map.MapPointViewModel.PointsLayer.Features.ToList()));
            // The per-row menu switch for Buk shows only that point again, so exactly one saved
            // point is visible and the layer holds one feature.
            _host.Run($"toggle {R(() => AppResources.MenuSwitch)} Buk");
            Assert.Equal("Buk", Points().Single(p => p.Visible).Name);
            Assert.Single(R(() => App.Locator.Map.MapPointViewModel.PointsLayer.Features.ToList()));
            ToMap();
        }

        [Fact]
        public void Zoom_ShowsTheMapCentredOnThePoint()
        {
            Open();
            _host.Run("tap " + R(() => AppResources.Points));
            // Row 1 is Buk at 19.52, 52.02.
            _host.Run("select PointsListView 1");
            _host.Run("tap " + R(() => AppResources.Zoom));
            Assert.Contains("> MapPage]", _host.Run("show"));
            var centre = R(() => App.Locator.Map.MapControl.Map.Navigator.Viewport);
            // The viewport centre is in spherical mercator metres, so the point's lon/lat is
            // projected the same way. Precision 0 compares the values rounded to whole metres.
            var (x, y) = SphericalMercator.FromLonLat(19.52, 52.02);
            Assert.Equal(x, centre.CenterX, 0);
            Assert.Equal(y, centre.CenterY, 0);
        }

        [Fact]
        public void Edit_RefusesAnEmptyNameAndSavesNameAndDescription()
        {
            Open();
            _host.Run("tap " + R(() => AppResources.Points));
            // Row 0 is Dąb.
            _host.Run("select PointsListView 0");
            _host.Run("tap " + R(() => AppResources.Edit));
            // The text after the quoted placeholder is empty, which leaves the name blank, so the
            // OK button is reported as disabled.
            _host.Run($"type \"{R(() => AppResources.EnterName)}\" ");
            Assert.Contains("disabled", _host.Run("tap ButtonOk"));
            // "buk" differs from the stored "Buk" only in case and still raises PointExists, so
            // the name check ignores case.
            _host.Run($"type \"{R(() => AppResources.EnterName)}\" buk");
            Assert.Contains(R(() => AppResources.PointExists), _host.Run("tap ButtonOk"));
            _host.Run("tap OK");
            _host.Run($"type \"{R(() => AppResources.EnterName)}\" Jesion");
            _host.Run($"type \"{R(() => AppResources.EnterDescription)}\" nowy");
            _host.Run("tap ButtonOk");
            // The edited point stays first in the stored list, with both the name and the
            // description saved.
            Assert.Equal("Jesion|nowy", Points().Select(p => $"{p.Name}|{p.Description}").First());
            ToMap();
        }

        [Fact]
        public void RenamedRoute_IsSavedAfterAColourChangeOnItsEditPage()
        {
            Open();
            _host.Run("select RoutesListView 0");
            _host.Run("tap " + R(() => AppResources.Edit));
            _host.Run($"type \"{R(() => AppResources.EnterName)}\" Ścieżka");
            _host.Run("tap " + R(() => AppResources.ChangeColor));
            // Picking entry 30 and confirming returns to the route's edit page; the second
            // ButtonOk then saves the route. The rename must go through without a RouteExists
            // alert.
            _host.Run("pick ColorPickerName 30");
            _host.Run("tap ButtonOk");
            Assert.DoesNotContain(R(() => AppResources.RouteExists), _host.Run("tap ButtonOk"));
            // A route's colour is stored as one string with "|"-separated parts. Entry 30 gives
            // the value asserted here and in RouteColour_IsPickedAndKept.
            Assert.Equal("Ścieżka|#FF33FF00|0.3|0.5", Routes().Select(r => $"{r.Name}|{r.RouteColor}").Single());
            ToMap();
        }

        [Fact]
        public void Photos_AreAddedFromAPickedFileShownAndDeleted()
        {
            Open();
            // Row 1 is Buk, so the three-byte photo ends up on Points()[1].
            AddPhoto(1);
            Assert.Equal(new byte[] { 1, 2, 3 }, Points()[1].Photos.Single().Photo);

            _host.Run("tap " + R(() => AppResources.EditPhotos));
            _host.Run("tap " + R(() => AppResources.Photo));
            // Tapping a photo opens PhotoPage, and "back" returns to the photo editing page.
            Assert.Contains("[PhotoPage]", _host.Run("show"));
            _host.Run("back");
            // The checkbox marks the photo. Delete, then Yes, removes it from the page, and only
            // Save writes that removal to the database.
            _host.Run("toggle CheckBox");
            _host.Run("tap " + R(() => AppResources.Delete));
            _host.Run("tap " + R(() => AppResources.Yes));
            _host.Run("tap " + R(() => AppResources.Save));
            Assert.Empty(Points()[1].Photos);
            ToMap();
        }

        [Fact]
        public void RouteColour_IsPickedAndKept()
        {
            Open();
            _host.Run("tap " + R(() => AppResources.ChangeColor));
            _host.Run("pick ColorPickerName 30");
            _host.Run("tap ButtonOk");
            Assert.Equal("#FF33FF00|0.3|0.5", Routes().Single().RouteColor);

            // Confirming the colour page again without picking must keep the stored colour rather
            // than reset it.
            _host.Run("tap " + R(() => AppResources.ChangeColor));
            _host.Run("tap ButtonOk");
            Assert.Equal("#FF33FF00|0.3|0.5", Routes().Single().RouteColor);
            ToMap();
        }

        [Fact]
        public void Delete_RemovesTheSelectedAfterConfirming()
        {
            Open();
            _host.Run("tap " + R(() => AppResources.Points));
            _host.Run("select PointsListView 0");
            _host.Run("tap " + R(() => AppResources.Delete));
            // Answering No leaves both points. Answering Yes removes row 0 (Dąb) from the database
            // and from the map's points layer.
            _host.Run("tap " + R(() => AppResources.No));
            Assert.Equal(2, Points().Count);
            _host.Run("tap " + R(() => AppResources.Delete));
            _host.Run("tap " + R(() => AppResources.Yes));
            Assert.Equal("Buk", Points().Single().Name);
            Assert.Single(R(() => App.Locator.Map.MapPointViewModel.PointsLayer.Features.ToList()));
            ToMap();
        }

        [Fact]
        public void Share_WritesEscapedKmlAndRoutesAsLonLatWithTheDuration()
        {
            Open();
            _host.Run("tap " + R(() => AppResources.Points));
            _host.Run("tap " + R(() => AppResources.SelectAll));
            // Send opens the file name page. Naming the file "eksport" and confirming writes a KML
            // of every selected point; Share reads back the path the app reports.
            var kml = File.ReadAllText(Share("tap " + R(() => AppResources.Send), "type FilenameEntry eksport"));
            // The exported KML escapes "&" again and puts the description on the next line,
            // indented by two spaces.
            Assert.Contains("<name>Dąb</name>\n  <description>stary &amp; duży</description>", kml);
            Assert.Contains("<coordinates>19.52,52.02</coordinates>", kml);

            _host.Run("tap " + R(() => AppResources.Routes));
            _host.Run("select RoutesListView 0");
            // A shared route takes its file name from the route name. Its desc joins the duration
            // back in parentheses.
            var gpxFile = Share("tap " + R(() => AppResources.Send), "toggle formatGPX");
            Assert.EndsWith("Szlak.gpx", gpxFile);
            var gpx = File.ReadAllText(gpxFile);
            Assert.Contains("<desc>leśny (01:20)</desc>", gpx);
            // The middle point 52.01, 19.505 passes through mercator metres and back, so the
            // pattern also accepts nearby values such as 52.0099… or 19.5049….
            Assert.Matches("<trkpt lat=\"52\\.0(1|099)[0-9]*\" lon=\"19\\.50(5|49|50)[0-9]*\">", gpx);
            ToMap();
        }

        [Fact]
        public void MapTaps_OnAPointOrARouteOpenTheMenuWhoseOptionsAct()
        {
            Open();
            _host.Run("select RoutesListView 0");
            // Zooming to the route brings both the route and the points near it into view, so the
            // "map" taps below land on them.
            _host.Run("tap " + R(() => AppResources.Zoom));
            // A map tap at Dąb's lon/lat opens the point menu. EditPoint opens its edit page,
            // whose entry holds the name.
            _host.Run("map 19.51 52.01");
            _host.Run("tap " + R(() => AppResources.EditPoint));
            Assert.Contains("Entry \"Dąb\"", _host.Run("show"));
            _host.Run("back");
            _host.Run("map 19.51 52.01");
            Assert.Contains(".kml", Share("tap " + R(() => AppResources.SharePoint)));

            // A route of one point elsewhere, which makes no line, does not keep the route's menu from opening.
            _host.Run("menu");
            // Open is not used here, so the existing point, the existing route and the new
            // one-point route "Start" all stay saved.
            _host.Run("tap " + R(() => AppResources.PointsAndRoutes));
            Import("<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><name>Start</name><trkseg><trkpt lat=\"52.3\" lon=\"19.7\"></trkpt></trkseg></trk></gpx>", "start.gpx");
            ToMap();
            // 19.505, 52.01 is Szlak's middle point. Deleting from its menu leaves only "Start".
            _host.Run("map 19.505 52.01");
            _host.Run("tap " + R(() => AppResources.DeleteRoute));
            Assert.Equal("Start", Routes().Single().Name);
            ToMap();
        }

        [Theory]
        [InlineData("formatKML")]
        [InlineData("formatGPX")]
        public void ExportedFiles_ImportBackAsTheSamePointsAndRoutesWithPhotos(string format)
        {
            Open();
            // A photo on row 0 makes the points export include photo files, and the route is set
            // to separate files. The assertions expect both exports to be zip files.
            AddPhoto(0);
            var points = Points().Select(p => $"{p.Name}|{p.Description}|{p.X}|{p.Y}|{p.Photos.Count}").ToList();
            var routes = Routes();

            _host.Run("tap " + R(() => AppResources.SelectAll));
            // With photos included, the points file is expected to be a zip even though a KML or
            // GPX format is chosen.
            var pointsFile = Share("tap " + R(() => AppResources.Send), "toggle " + format, "type FilenameEntry eksport", "toggle ExportPhotosCheckBox");
            _host.Run("tap " + R(() => AppResources.Routes));
            _host.Run("select RoutesListView 0");
            var routesFile = Share("tap " + R(() => AppResources.Send), "toggle " + format, "toggle separateFiles");
            Assert.EndsWith(".zip", pointsFile);
            Assert.EndsWith(".zip", routesFile);

            // Everything is deleted before re-importing, so the comparison only sees what came
            // back from the two files.
            DeleteAll();
            Import(pointsFile);
            Import(routesFile);
            Assert.Equal(points, Points().Select(p => $"{p.Name}|{p.Description}|{p.X}|{p.Y}|{p.Photos.Count}"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Points()[0].Photos.Single().Photo);
            var imported = Routes().Single();
            Assert.Equal($"{routes[0].Name}|{routes[0].Description}|{routes[0].Duration}", $"{imported.Name}|{imported.Description}|{imported.Duration}");
            // The route's mercator metres go to degrees and back.
            Assert.All(routes[0].LinePoints.Zip(imported.LinePoints), p => Assert.True(p.First.Distance(p.Second) < 1e-3));
            // Zip pairs items only up to the shorter list, so the lengths have to be compared
            // separately.
            Assert.Equal(routes[0].LinePoints.Count, imported.LinePoints.Count);
            ToMap();
        }

        /// <summary>
        /// Runs the read on the UI thread through the host and returns its value; every read of app
        /// state goes through here.
        /// </summary>
        private T R<T>(Func<T> read) => _host.Ui.Invoke(read);

        private System.Collections.Generic.List<BelmetecPoint> Points() => R(() => App.Database.GetPointsAsync());

        private System.Collections.Generic.List<BelmetecRoute> Routes() => R(() => App.Database.GetRoutesAsync());

        private void ToMap()
        {
            // Presses back at most six times and stops as soon as the dump shows MapPage in front.
            // It does not assert, so a test can end even if the map is never reached.
            for (var i = 0; i < 6 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
        }

        /// <summary>The page from the menu with nothing saved but the points and the route of the files above.</summary>
        private void Open()
        {
            // Starts from the map, so the menu command is available no matter where the previous
            // test stopped.
            ToMap();
            _host.Run("menu");
            _host.Run("tap " + R(() => AppResources.PointsAndRoutes));
            DeleteAll();
            Import(PointsKml, "points.kml");
            Import(RouteGpx, "route.gpx");
        }

        private void DeleteAll()
        {
            // Selects every point and route on the view model and runs its delete commands
            // directly, instead of tapping through the page. ToList copies each collection before
            // Selected is changed.
            _host.Ui.Invoke(() =>
            {
                var points = App.Locator.PointsAndRoutes;
                points.Points.ToList().ForEach(p => p.Selected = true);
                points.PointDeleteClicked.Execute(null);
                points.Routes.ToList().ForEach(r => r.Selected = true);
                points.RouteDeleteClicked.Execute(null);
            });
            // This trailing "show" makes one more round trip through the host after the UI-thread
            // work.
            _host.Run("show");
        }

        private string Import(string text, string name)
        {
            // The text is written under the given name in the test folder, and the returned screen
            // is the one where alerts such as PointsExist appear.
            File.WriteAllText(Path.Combine(_folder, name), text);
            return Import(Path.Combine(_folder, name));
        }

        private string Import(string path)
        {
            // The "file" command sets the file that the picker opened by plus.png will hand back.
            // Tapping the choose button then runs the import.
            _host.Run("tap plus.png");
            _host.Run("file " + path);
            return _host.Run("tap " + R(() => AppResources.ChooseKmlOrGpxFile));
        }

        /// <summary>Adds a photo of three bytes to the point in the row given, which stays selected.</summary>
        private void AddPhoto(int row)
        {
            // The same three bytes, 1, 2, 3, are what the photo tests assert after adding.
            File.WriteAllBytes(Path.Combine(_folder, "photo.jpg"), new byte[] { 1, 2, 3 });
            _host.Run("tap " + R(() => AppResources.Points));
            _host.Run("select PointsListView " + row);
            _host.Run("tap " + R(() => AppResources.EditPhotos));
            _host.Run("file " + Path.Combine(_folder, "photo.jpg"));
            _host.Run("tap " + R(() => AppResources.AddPhoto));
            _host.Run("tap " + R(() => AppResources.Save));
        }

        /// <summary>Opens the file name page with the command, runs the steps on it, and returns the shared file.</summary>
        private string Share(string open, params string[] steps)
        {
            _host.Run(open);
            foreach (var step in steps)
                _host.Run(step);
            // Takes the path that follows "share file:" in the final screen, up to the end of that
            // line. If nothing was shared, indexing [1] throws.
            return _host.Run("tap ButtonOk").Split("share file:")[1].Split('\n')[0].Trim();
        }
    }
}
