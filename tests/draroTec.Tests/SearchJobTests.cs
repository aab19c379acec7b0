/*
 * Runs end-to-end search tests through HostApp commands: forest address searches of three kinds,
 * coordinate searches, and parcel geometry lookup through IGeometryHelpersService. Answers from
 * the servers arrive off the UI thread, so RunUntil and the loop in the first test poll the screen
 * dump or the search layer for up to 30 seconds. Tests first go back to the map page. The first
 * test saves the map's centre and resolution and restores them at the end, so later tests see the
 * same view.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using draroTec.Host;
using draroTec.Services.Utilities;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Xunit;

namespace draroTec.Tests
{
    [Collection("App")]
    public class SearchJobTests
    {
        private readonly HostApp _host;

        public SearchJobTests(AppFixture app) => _host = app.Host;

        /// <summary>Runs the command, then looks at the screen until it shows the text (the servers answer off the UI thread).</summary>
        private void RunUntil(string command, string text)
        {
            // Text from the command's own output or from a fresh dump both count. If the text
            // never appears, polling stops after 30 seconds and the assertion fails.
            var screen = _host.Run(command) + _host.Run("show");
            for (var watch = Stopwatch.StartNew(); !screen.Contains(text) && watch.ElapsedMilliseconds < 30000;)
                screen = _host.Run("show");
            Assert.Contains(text, screen);
        }

        /// <summary>
        /// Single requires exactly one layer named "searchLayer", and the cast assumes it is a
        /// MemoryLayer.
        /// </summary>
        private IFeature[] SearchFeatures() =>
            _host.Ui.Invoke(() => ((MemoryLayer)App.Locator.Map.MapControl.Map.Layers.FindLayer("searchLayer").Single()).Features.ToArray());

        [Fact]
        public void ForestAddressLnp_LevelsFromDictionaryAndServer_SubareaOnMapUntilCleared()
        {
            for (var i = 0; i < 5 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
            var navigator = _host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Navigator);
            // The viewport's centre and resolution are copied now, so the navigation done by the
            // search can be undone at the end of the test.
            var (centre, resolution) = _host.Ui.Invoke(() => (new MPoint(navigator.Viewport.CenterX, navigator.Viewport.CenterY), navigator.Viewport.Resolution));

            _host.Run("tap SearchButton");
            _host.Run("tap Adresy leśne");
            _host.Run("tap Lasy niepaństwowe");
            // The voivodeship is picked by its letter, and the district and municipality lists are found by it.
            RunUntil("tap Województwo", "W | mazowieckie");
            RunUntil("tap mazowieckie", "Województwo | W |");
            RunUntil("tap Powiat", "17 | otwocki");
            RunUntil("tap otwocki", "Powiat | 17 |");
            RunUntil("tap Gmina", "022 | Celestynów");
            // The precinct, ownership category and compartment have one choice each on the server and fill themselves.
            RunUntil("tap Celestynów", "W170220001-011   -XXXX");
            RunUntil("tap Szukaj", "W170220001-011   -a");
            _host.Run("select ListView 0");
            RunUntil("tap Pokaż na mapie", "> MapPage]");

            // The compartment found is drawn as one feature. Its mercator extent, rounded to whole
            // metres, is a 1000 m square.
            var extent = Assert.Single(SearchFeatures()).Extent;
            Assert.Equal(new[] { 2383000d, 6809000, 2384000, 6810000 },
                new[] { extent.MinX, extent.MinY, extent.MaxX, extent.MaxY }.Select(x => Math.Round(x)));

            // 2383500, 6809500 is the middle of the extent above (2383000 to 2384000 and 6809000
            // to 6810000). Tapping there offers the option to clear the selection.
            var (lon, lat) = SphericalMercator.ToLonLat(2383500, 6809500);
            RunUntil(FormattableString.Invariant($"map {lon} {lat}"), "Wyczyść zaznaczenie");
            _host.Run("tap Wyczyść zaznaczenie");
            // The option is reported after the label's tap animation.
            for (var watch = Stopwatch.StartNew(); SearchFeatures().Length > 0 && watch.ElapsedMilliseconds < 30000;)
                _host.Run("show");
            Assert.Empty(SearchFeatures());
            // Restores the view saved at the start.
            _host.Ui.Invoke(() => navigator.CenterOnAndZoomTo(centre, resolution));
        }

        [Fact]
        public void ForestAddress_OfEachKindIsThereAgainWhenTheSearchReopens()
        {
            // Each tuple gives the address kind, the first level to tap, and a choice expected in
            // that level's list.
            foreach (var (kind, level, choice) in new[] { ("Lasy Państwowe", "RDLP", "Warszawa"),
                         ("Lasy parków narodowych", "Obiekt", "Białowieski Park Narodowy"), ("Lasy niepaństwowe", "Województwo", "mazowieckie") })
            {
                ToMap();
                _host.Run("tap SearchButton");
                _host.Run("tap Adresy leśne");
                _host.Run("tap " + kind);
                RunUntil("tap " + level, choice);
                RunUntil("tap " + choice, "> SearchAddressPage]");
                // The address is read after the choice returns to SearchAddressPage. Leaving and
                // reopening the same kind must give an equal SearchAddress.
                var address = _host.Ui.Invoke(() => App.Locator.SearchAddress.SearchAddress);
                _host.Run("back");
                _host.Run("tap " + kind);
                Assert.Equal(address, _host.Ui.Invoke(() => App.Locator.SearchAddress.SearchAddress));
            }
            ToMap();
        }

        [Fact]
        public void Coordinates_TypedIntoSeparateFieldsAreFoundAgainWhenTheSearchReopens()
        {
            // The WGS84 row is typed in degrees. The PUWG 1992 row is typed as X/Y metres, and the
            // test expects it to land on 21.0122, 52.2297.
            foreach (var (radio, first, second, lon, lat) in new[] { ("RadioWGS", "EntryN 52.2", "EntryE 21.0", 21.0, 52.2),
                         ("Radio92", "EntryX 486757.21", "EntryY 637382.20", 21.0122, 52.2297) })
            {
                ToMap();
                _host.Run("tap SearchButton");
                _host.Run("tap Współrzędne");
                _host.Run("tap " + radio);
                _host.Run("type " + first);
                _host.Run("type " + second);
                // Reopened, the page clears the other systems' fields, which switches the search
                // button off until a field is typed in again.
                _host.Run("back");
                _host.Run("tap SearchButton");
                _host.Run("type " + first);
                _host.Run("back");
                _host.Run("tap SearchButton");
                RunUntil("tap Szukaj", "> MapPage]");
                var viewport = _host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Navigator.Viewport);
                var (x, y) = SphericalMercator.ToLonLat(viewport.CenterX, viewport.CenterY);
                // The viewport centre is turned back into lon/lat and rounded to four decimals
                // before comparing.
                Assert.Equal((lon, lat), (Math.Round(x, 4), Math.Round(y, 4)));
            }
        }

        [Fact]
        public void ParcelGeometry_IsReadWhateverTheWktsSeparatorAfterItsCommas()
        {
            var helpers = Ioc.Default.GetService<IGeometryHelpersService>();
            // For each parcel id, the geometry's envelope MinX must equal the value given. A null
            // geometry turns into null through ?., and the assertion fails.
            foreach (var (id, minX) in new[] { ("141702_2.0010.123", 2378100d), ("141702_2.0010.124/2", 2378400) })
                Assert.Equal(minX, _host.Ui.Invoke(() => helpers.GetParcelGeometry(id))?.EnvelopeInternal.MinX);
        }

        private void ToMap()
        {
            for (var i = 0; i < 5 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
        }
    }
}
