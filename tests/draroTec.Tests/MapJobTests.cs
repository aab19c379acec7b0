/*
 * Drives the running app through a host shared by the "App" collection. Each test first brings the
 * map page to the front with ToMap. It then sends text commands through _host.Run and reads app
 * state through _host.Ui.Invoke, which runs a lambda on the UI thread and returns its value.
 * Checks are made on the text that "show" prints and on the map's layer names, where index 0 is
 * the base map and index 1 the thematic one. All tests share one app, so several put the zoom,
 * chosen maps or language back before returning, and Until polls for results that arrive later,
 * such as the tool reports collected in _host.Servers.UsedTools.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using BruTile;
using BruTile.Web;
using draroTec.Host;
using draroTec.Resources.Localization;
using draroTec.Services;
using draroTec.Views;
using draroTec.Views.BaseMaps;
using Mapsui;
using Mapsui.Projections;
using Mapsui.Tiling.Layers;
using SkiaSharp;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// The map page's own jobs: the start, the thematic and base maps with the legend, zoom, the
    /// language, sleep and resume, and app links.
    /// </summary>
    [Collection("App")]
    public class MapJobTests
    {
        /// <summary>
        /// The layer name the tests expect for the thematic map at row 0. It is also expected as
        /// the base map at row 5 and as the stored "belmetec" preference.
        /// </summary>
        private const string Basic = "https://mobile-mapserver.forestdata.example/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/tile/";
        private readonly HostApp _host;

        /// <summary>
        /// xUnit injects the collection fixture, so every class in the "App" collection drives the
        /// same host and the same app.
        /// </summary>
        public MapJobTests(AppFixture app) => _host = app.Host;

        /// <summary>
        /// Read anew on each use; every use below is wrapped in _host.Ui.Invoke so the map is
        /// touched on the UI thread.
        /// </summary>
        private Navigator Navigator => App.Locator.Map.MapControl.Map.Navigator;

        [Fact]
        public void Start_ShowsTheMapPageWithTheServersMapsTheMenuAndTheTutorialOnce()
        {
            // Back closes what lies over the map: the first run's tutorial, popups, alerts.
            ToMap();
            Assert.Contains("MapView MapControl", _host.Run("show"));
            // Take(2) pins the first two layers in order: the OpenStreetMap base map at index 0,
            // then the thematic map.
            Assert.Equal(new[] { "OpenStreetMap", Basic }, Layers().Take(2));

            // The base map's tiles, as its server draws them, and the thematic map's green tiles
            // over them, seen from the start's country-wide view (another job may have zoomed in).
            var (x, y) = SphericalMercator.FromLonLat(19.48, 52.06);
            // FromLonLat turns degrees into spherical-mercator metres; Resolutions[6] is the
            // seventh level of the navigator's list.
            _host.Ui.Invoke(() => Navigator.CenterOnAndZoomTo(new MPoint(x, y), Navigator.Resolutions[6]));
            var picture = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            _host.Run("picture " + picture);
            // The cast throws if the first layer is not a TileLayer over an HttpTileSource, so
            // this also checks what the base map is.
            var source = _host.Ui.Invoke(() => (HttpTileSource)((TileLayer)App.Locator.Map.MapControl.Map.Layers.First()).TileSource);
            using var client = new HttpClient { DefaultRequestHeaders = { { "User-Agent", "draroTec.Tests" } } };
            // Tile 0/0/0 is fetched directly from the base map's server as a reference, outside
            // the app, with its own User-Agent header.
            using var tile = SKBitmap.Decode(source.GetTileAsync(client, new TileInfo { Index = new TileIndex(0, 0, 0) }).Result);
            using (var bitmap = SKBitmap.Decode(picture))
            {
                // An exact colour match: the reference tile's top-left pixel must occur somewhere
                // in the screenshot.
                Assert.Contains(tile.GetPixel(0, 0), bitmap.Pixels);
                // A pixel counts as green when green beats both red and blue by more than 20; for
                // example (60, 120, 70) passes, since 120 > 80 and 120 > 90.
                Assert.Contains(bitmap.Pixels, p => p.Green > p.Red + 20 && p.Green > p.Blue + 20);
            }
            File.Delete(picture);

            var menu = _host.Run("menu") + _host.Run("show");
            // "menu" toggles the flyout, so this second call closes what the first one opened
            // after its contents were captured.
            _host.Run("menu");
            Assert.Contains("[MasterMenuPage > ContentPage]", menu);
            foreach (var item in _host.Ui.Invoke(() => new[]
                     {
                         AppResources.BelmetecMaps, AppResources.BasemapMaps, AppResources.WmsMaps, AppResources.RegisterRoute,
                         AppResources.PointsAndRoutes, AppResources.OfflineData, AppResources.Shapefiles, AppResources.WorkOffline,
                         AppResources.Help
                     }))
                Assert.Contains(item, menu);

            // The tutorial came at the first start; a later start does not show it.
            _host.Ui.Invoke(() => ((MapPage)((NavigationPage)((FlyoutPage)App.Current.MainPage).Detail).RootPage).ShowTutorial());
            // The page in front must still be the map page after ShowTutorial is called.
            Assert.Contains("> MapPage]", _host.Run("show"));
        }

        [Fact]
        public void Messages_UnreadOnesOpenFromTheBadgeAndSeenOnesStaySeen()
        {
            ToMap();
            // None seen yet, as on a fresh install (another job may have read them), then the start's fetch.
            using (var database = new SQLiteConnection(DependencyService.Get<ISQLiteService>().GetPath("draroTec.db3")))
                database.Execute("DELETE FROM BelmetecMessage");
            _host.Ui.Invoke(async () => App.Locator.Map.Messages = await DependencyService.Get<ISoapService>().GetMessages());
            // The expected text follows the nesting in the "show" output: the badge's children
            // appear on the next lines, indented four spaces.
            Assert.Contains("MessagesBadge\n    CircleView\n    Label \"2\"", _host.Run("show"));

            _host.Run("tap MessagesButton");
            Assert.Contains("popup: PopupMessagesPage", _host.Run("show"));
            _host.Run("back");

            // After the popup has been opened once, a new fetch is expected to leave one unread
            // message on the badge.
            _host.Ui.Invoke(async () => App.Locator.Map.Messages = await DependencyService.Get<ISoapService>().GetMessages());
            Assert.Contains("MessagesBadge\n    CircleView\n    Label \"1\"", _host.Run("show"));
        }

        [Fact]
        public void NoInternetBanner_ShowsWhileOfflineAndHidesWhenBackOnline()
        {
            ToMap();
            // Switches the host's connectivity; the banner is checked by its name in the "show"
            // output.
            _host.Run("online off");
            Assert.Contains("Label NoInternetBanner", _host.Run("show"));
            _host.Run("online on");
            Assert.DoesNotContain("NoInternetBanner", _host.Run("show"));
        }

        [Fact]
        public void ThematicMap_IsChosenFromTheMenuAndReportedAndItsLegendShown()
        {
            ToMap();
            // The three resource strings are read in one UI-thread call and returned as a tuple.
            var (maps, tourist, offline) = _host.Ui.Invoke(() => (AppResources.BelmetecMaps, AppResources.TouristMap, AppResources.WorkOffline));
            ChooseFromMenu(maps, 6);
            Assert.EndsWith("Mapa_turystyczna_draroTec_dynamic/MapServer", Layers()[1]);
            // A report counts when toolId is "1" and param is the localized tourist map name;
            // Until waits up to about 10 s for it to arrive.
            Assert.True(Until(() => _host.Servers.UsedTools.Any(t => t["toolId"] == "1" && t["param"] == tourist)));

            // The server's legend of the map chosen, then its static picture while working offline.
            _host.Run("tap LegendButton");
            // The "is var legend" pattern lets a single "show" output be tested for both the page
            // title and a legend entry on each poll.
            Assert.True(Until(() => _host.Run("show") is var legend && legend.Contains($"page: {tourist} [") && legend.Contains("Parkingi leśne")));
            _host.Run("back");
            OpenMenu();
            // With the work-offline switch on, the legend is expected to be a bundled image rather
            // than the server's legend.
            _host.Run("toggle " + offline);
            _host.Run("tap LegendButton");
            Assert.Contains("Image \"legend_tourist.png\"", _host.Run("show"));
            _host.Run("back");
            OpenMenu();
            _host.Run("toggle " + offline);
            // Row 0 puts the default thematic map back, which later tests expect.
            ChooseFromMenu(maps, 0);
            Assert.Equal(Basic, Layers()[1]);
        }

        [Fact]
        public void BaseMap_IsChosenFromTheMenuIncludingNoneAndReported()
        {
            ToMap();
            var (baseMaps, imagery) = _host.Ui.Invoke(() => (AppResources.BasemapMaps, AppResources.EsriWorldImagery));
            // Row 2 of the base maps list is expected to give the "base:EsriWorldImagery" layer,
            // reported as toolId "2".
            ChooseFromMenu(baseMaps, 2);
            Assert.Equal("base:EsriWorldImagery", Layers()[0]);
            Assert.True(Until(() => _host.Servers.UsedTools.Any(t => t["toolId"] == "2" && t["param"] == imagery)));
            ChooseFromMenu(baseMaps, 5);
            Assert.Equal(Basic, Layers()[0]);
            // Row 0 restores OpenStreetMap, the base map the start shows.
            ChooseFromMenu(baseMaps, 0);
            Assert.Equal("OpenStreetMap", Layers()[0]);
        }

        [Fact]
        public void Zoom_ButtonsAndDoubleTapStepThroughTheMapsResolutions()
        {
            ToMap();
            var (start, resolutions) = _host.Ui.Invoke(() => (Navigator.Viewport.Resolution, Navigator.Resolutions.ToList()));
            // The first entry below the current resolution is the level the zoom-in button is
            // expected to reach.
            var closer = resolutions.First(r => r < start);
            _host.Run("tap ZoomInButton");
            // Compared to six decimal places.
            Assert.Equal(closer, Resolution(), 6);
            // The trailing 2 is the double tap; it is expected to zoom in by one more level.
            _host.Run("map 19.5 52.1 2");
            Assert.Equal(resolutions.First(r => r < closer), Resolution(), 6);
            _host.Run("tap ZoomOutButton");
            Assert.Equal(closer, Resolution(), 6);
            _host.Run("tap ZoomOutButton");
            // Two zoom-outs undo the two zoom-ins, leaving the view at its starting resolution.
            Assert.Equal(start, Resolution(), 6);
        }

        [Fact]
        public void Language_SwitchesTextsMenuAndLegendsAndIsKeptForTheNextStart()
        {
            ToMap();
            OpenMenu();
            // The flag image switches the app to English.
            _host.Run("tap en.png");
            OpenMenu();
            Assert.Contains("Forest maps", _host.Run("show"));
            _host.Run("menu");
            _host.Run("online off");
            // AppResources.NoInternet is read after the switch, so it is the English text.
            Assert.Contains($"NoInternetBanner \"{_host.Ui.Invoke(() => AppResources.NoInternet)}\"", _host.Run("show"));
            _host.Run("online on");
            _host.Run("tap LegendButton");
            Assert.True(Until(() => _host.Run("show").Contains("Forest inspectorates")));
            _host.Run("back");

            // The language is kept, and the next start sets it.
            Assert.Equal("en", _host.Ui.Invoke(() => Preferences.Get("culture", "")));
            // Applies the stored culture as a new start would.
            _host.Ui.Invoke(() => App.Locator.Map.SetCultureFromSettings());
            Assert.Equal("en", _host.Ui.Invoke(() => AppResources.Culture.TwoLetterISOLanguageName));

            OpenMenu();
            // Switching back to Polish leaves the language as the other tests expect it.
            _host.Run("tap pl.png");
            ToMap();
            Assert.Equal("pl", _host.Ui.Invoke(() => Preferences.Get("culture", "")));
        }

        [Fact]
        public void SleepAndResume_KeepTheMapsCentreZoomAndMaps()
        {
            ToMap();
            _host.Run("tap ZoomInButton");
            // The state is captured after a zoom-in, so the comparison would catch a resume that
            // falls back to the start's view.
            var before = MapState();
            _host.Run("sleep");
            _host.Run("resume");
            Assert.Equal(before, MapState());
            // The thematic map chosen is kept in the "belmetec" preference.
            Assert.Equal(Basic, _host.Ui.Invoke(() => Preferences.Get("belmetec", "")));
            // Undoes the zoom-in made at the start of the test.
            _host.Run("tap ZoomOutButton");
        }

        [Fact]
        public void AppLink_AppliesItsLocationScaleAndMap()
        {
            ToMap();
            // Saved so that the view can be put back at the end of the test.
            var (centre, resolution) = _host.Ui.Invoke(() => (new MPoint(Navigator.Viewport.CenterX, Navigator.Viewport.CenterY), Navigator.Viewport.Resolution));
            _host.Run("sleep");
            _host.Run("resume");
            _host.Run("link https://portal.forestmaps.example/mapa/x?location=21.0,52.2&scale=25000&map=4");

            var (x, y) = SphericalMercator.FromLonLat(21.0, 52.2);
            var viewport = _host.Ui.Invoke(() => Navigator.Viewport);
            Assert.Equal(x, viewport.CenterX, 3);
            Assert.Equal(y, viewport.CenterY, 3);
            // The scale is turned into metres per pixel at 96 dpi with 0.0254 m to the inch: 25000
            // / 3779.53 ≈ 6.6146.
            Assert.Equal(25000 / (96 / 0.0254), viewport.Resolution, 6);
            Assert.EndsWith("Mapa_fito_draroTec/MapServer/tile/", Layers()[1]);
            // The base maps list, rebuilt with the map, shows the current one as chosen.
            var baseMap = Layers()[0];
            // Single throws unless exactly one base map item carries the current base layer; the
            // page's ListView selection must be that same instance.
            var (current, chosen) = _host.Ui.Invoke(() => (App.Locator.BaseMaps.BaseMapItems.Single(x => x.BaseMapLayer?.Name == baseMap),
                ((BaseMapsPage)App.Locator.MasterMenu.MasterMenuItems.Single(x => x.NavigationPage is BaseMapsPage).NavigationPage).FindByName<ListView>("ListView").SelectedItem));
            Assert.Same(current, chosen);

            // Restores the saved view and, below, the default thematic map.
            _host.Ui.Invoke(() => Navigator.CenterOnAndZoomTo(centre, resolution));
            ChooseFromMenu(_host.Ui.Invoke(() => AppResources.BelmetecMaps), 0);
        }

        /// <summary>The map page in front, once the start is over (it ends with the server's messages).</summary>
        private void ToMap()
        {
            // At most five "back" commands, each followed by a check of whether the map page is in
            // front.
            for (var i = 0; i < 5 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
            // Until's result is ignored, so ToMap returns after about 10 s even if no messages
            // have arrived.
            Until(() => _host.Ui.Invoke(() => App.Locator.Map.Messages.Count) > 0);
        }

        private void OpenMenu()
        {
            // Opens the menu only when it is closed, since "menu" toggles it.
            if (!_host.Run("show").Contains("[MasterMenuPage > ContentPage]"))
                _host.Run("menu");
        }

        /// <summary>
        /// Row is the index in the list on the page opened by the menu item.
        /// </summary>
        private void ChooseFromMenu(string item, int row)
        {
            OpenMenu();
            _host.Run("tap " + item);
            _host.Run("select ListView " + row);
        }

        /// <summary>
        /// Names in the map's layer order, where index 0 is the base map.
        /// </summary>
        private string[] Layers() => _host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Layers.Select(l => l.Name).ToArray());

        private double Resolution() => _host.Ui.Invoke(() => Navigator.Viewport.Resolution);

        /// <summary>
        /// Centre, resolution and layer names are joined into one string, so a single equality
        /// check compares them all.
        /// </summary>
        private string MapState() => _host.Ui.Invoke(() =>
            $"{Navigator.Viewport.CenterX} {Navigator.Viewport.CenterY} {Navigator.Viewport.Resolution} {string.Join(" ", App.Locator.Map.MapControl.Map.Layers.Select(l => l.Name))}");

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s, and then returns one final check. The
        /// condition may run many times, so it should only read state or, as "show" does, print it.
        /// </summary>
        private static bool Until(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }
    }
}
