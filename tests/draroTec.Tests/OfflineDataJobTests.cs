/*
 * Exercises offline data through the shared host: downloading a view's extent and inspectorate
 * packages, renaming, showing and deleting them, and working offline. Views are set with the
 * sleep, resume and app-link sequence in ZoomTo. Downloads are awaited with WaitFor. Results are
 * checked through files under the app's SQLite path and queries on App.Database. Each test deletes
 * what it downloaded before it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using draroTec.Host;
using draroTec.Resources.Localization;
using draroTec.Services;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Offline data: the stand-in servers' subareas 12a, 12b and 13a of Celestynów (17-01) lie at
    /// 21.36–21.40°E, 52.05–52.07°N; a view there at scale 1:2000 is about 57 ha.
    /// </summary>
    [Collection("App")]
    public class OfflineDataJobTests
    {
        private readonly HostApp _host;

        public OfflineDataJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void DownloadExtent_FetchesTheTilesAndSubareasOfTheViewWithinTheLimit()
        {
            // From the start's country-wide view, whatever an earlier job left.
            ZoomOut();
            OpenOfflineData();
            _host.Run("tap AddExtentButton");
            // Tapping download returns the alert's text; at the country-wide view the area exceeds
            // the limit.
            Assert.Contains(_host.Ui.Invoke(() => AppResources.TooLargeArea), _host.Run("tap ButtonDownload"));
            _host.Run("back");

            DownloadExtent("Las");
            using (var tiles = new SQLiteConnection(Path("Las.mbtiles")))
                Assert.Equal(Enumerable.Range(10, 8), tiles.QueryScalars<int>("SELECT DISTINCT zoom_level FROM tiles ORDER BY 1"));
            Assert.True(File.Exists(Path("LasOSM.mbtiles")));
            // Three addresses for inspectorate 17-01, the subareas 12a, 12b and 13a in the view;
            // the argument is a LIKE pattern.
            Assert.Equal(3, _host.Ui.Invoke(() => App.Database.GetFoundAddressesAsync("17-01-%")).Count);

            Delete();
            Assert.False(File.Exists(Path("Las.mbtiles")));
            ToMap();
        }

        [Fact]
        public void DownloadInspectorates_UnpacksThePackagesAndUpdatesFromANewerOne()
        {
            OpenOfflineData();
            _host.Run("tap AddInspectoratesButton");
            _host.Run("pick RegionsListPicker 3");
            _host.Run("toggle Celestynów");
            _host.Run("toggle Chojnów");
            _host.Run("toggle Jabłonna");
            // Three downloads at most: the fourth switch snaps back.
            Assert.Contains(_host.Ui.Invoke(() => string.Format(AppResources.MaxDownloadsWarning, 3)), _host.Run("toggle Mińsk"));
            _host.Run("back");
            // Toggling Chojnów and Jabłonna again leaves only Celestynów chosen, which the Single
            // call below relies on.
            _host.Run("toggle Chojnów");
            _host.Run("toggle Jabłonna");
            _host.Run("tap ButtonOk");
            var inspectorate = _host.Ui.Invoke(() => App.Locator.OfflineData.DownloadedInspectorates.Single());
            WaitFor(() => !inspectorate.IsDownloading);
            Assert.True(File.Exists(Path(System.IO.Path.Combine("Mapa_podstawowa_draroTec", "Celestynów.mbtiles"))));
            Assert.True(_host.Ui.Invoke(() => App.Database.WereSubareasDownloaded("17", "01")));

            // A package older than the server's is offered for an update.
            _host.Ui.Invoke(() =>
            {
                // An older timestamp makes CheckForUpdates treat the server's package as newer;
                // the returned task goes back through Invoke.
                inspectorate.TimeStamp = "01-01-2024 10:00";
                return App.Locator.OfflineData.CheckForUpdates();
            });
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Update));
            WaitFor(() => !inspectorate.IsDownloading);
            // After the update, the flag is cleared and the timestamp is replaced by the new
            // package's.
            Assert.False(inspectorate.UpdateNeeded);
            Assert.NotEqual("01-01-2024 10:00", inspectorate.TimeStamp);

            Delete();
            Assert.False(_host.Ui.Invoke(() => App.Database.WereSubareasDownloaded("17", "01")));
            ToMap();
        }

        [Fact]
        public void OfflineDataPage_RenamesShowsOnTheMapAndDeletes()
        {
            OpenOfflineData();
            _host.Run("tap AddExtentButton");
            DownloadExtent("Las1");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.ChangeName));
            _host.Run("type Entry Las2");
            _host.Run("tap ok.png");
            Assert.Contains("Label \"Las2\"", _host.Run("show"));
            // Renaming also renames the extent's file.
            Assert.True(File.Exists(Path("Las2.mbtiles")) && !File.Exists(Path("Las1.mbtiles")));

            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.ShowOnMap));
            Assert.Contains("> MapPage]", _host.Run("show"));
            var (layers, resolution) = _host.Ui.Invoke(() => (App.Locator.Map.MapControl.Map.Layers.Select(x => x.Name).ToList(),
                App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution));
            Assert.Equal(new[] { "extent", "extent", "polska" }, layers.Take(3));
            // At 1:2000 the resolution is 2000 / 3779.53 ≈ 0.529 m per pixel, inside this range.
            Assert.InRange(resolution, 0.5, 0.6);

            OpenOfflineData();
            Delete();
            Assert.DoesNotContain("Las2", _host.Run("show"));
            Assert.Empty(_host.Ui.Invoke(() => App.Database.GetFoundAddressesAsync("17-01-%")));
            SwitchOffline();
        }

        [Fact]
        public void WorkOffline_ShowsDownloadedDataAndRestoresTheOnlineMaps()
        {
            OpenOfflineData();
            _host.Run("tap AddInspectoratesButton");
            _host.Run("pick RegionsListPicker 3");
            _host.Run("toggle Celestynów");
            _host.Run("tap ButtonOk");
            var inspectorate = _host.Ui.Invoke(() => App.Locator.OfflineData.DownloadedInspectorates.Single());
            WaitFor(() => !inspectorate.IsDownloading);
            // The inspectorate's own switch turns its data on for offline work.
            _host.Run("toggle " + _host.Ui.Invoke(() => inspectorate.SwitchDescription));
            ToMap();

            SwitchOffline();
            _host.Run("menu");
            var menu = _host.Run("show");
            _host.Run("menu");
            // The "show" output marks disabled menu items with " disabled".
            Assert.Contains(_host.Ui.Invoke(() => AppResources.BelmetecMaps) + " disabled", menu);
            Assert.Contains(_host.Ui.Invoke(() => AppResources.BasemapMaps) + " disabled", menu);
            Assert.Equal(new[] { "inspectorate", "polska", "points" },
                _host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Layers.Select(x => x.Name).Take(3).ToList()));
            // The country file is not shipped: the map draws without it.
            var picture = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "offline.png");
            Assert.Contains("picture:", _host.Run("picture " + picture));
            File.Delete(picture);

            // The stand description of a downloaded subarea.
            ZoomTo("21.38,52.0573", 2000);
            _host.Run("tap StandDescriptionButton");
            _host.Run("map 21.38 52.0573");
            Assert.Contains("17-01-1-01-13    -a", _host.Run("show"));
            _host.Run("back");
            _host.Run("tap ToolsButton");
            _host.Run("tap ToolsOffButton");
            ZoomOut();

            SwitchOffline();
            // Back online, the current thematic map is in the layers again and the "polska" layer
            // is gone.
            Assert.True(_host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Layers.Contains(App.Locator.Map.CurrentBelmetecMap) &&
                                              App.Locator.Map.MapControl.Map.Layers.All(x => x.Name != "polska")));
            OpenOfflineData();
            Delete();
            ToMap();
        }

        /// <summary>
        /// This method hides System.IO.Path inside the class, which is why System.IO.Path is
        /// written out in full elsewhere.
        /// </summary>
        private string Path(string name) => _host.Ui.Invoke(() => DependencyService.Get<ISQLiteService>().GetPath(name));

        private void ToMap()
        {
            for (var i = 0; i < 5 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
        }

        private void OpenOfflineData()
        {
            ToMap();
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.OfflineData));
        }

        /// <summary>
        /// From the map's download buttons: the view zoomed in by an app link, downloaded under
        /// the name, the view zoomed out again.
        /// </summary>
        private void DownloadExtent(string name)
        {
            // The same subareas' view at 1:2000 used by the other tests.
            ZoomTo("21.38,52.0573", 2000);
            _host.Run("tap ButtonDownload");
            _host.Run("type Entry " + name);
            _host.Run("tap ok.png");
            var extent = _host.Ui.Invoke(() => App.Locator.OfflineData.DownloadedExtents.Single());
            WaitFor(() => !extent.IsDownloading);
            var shown = _host.Run("show");
            // A finished extent shows its timestamp and a switch that starts off.
            Assert.Contains($"Label \"{extent.TimeStamp}\"", shown);
            Assert.Contains("Switch \"off\"", shown);
            ZoomOut();
        }

        /// <summary>
        /// A scale of 13,228,000 centred on the country gives the country-wide view.
        /// </summary>
        private void ZoomOut() => ZoomTo("19.48,52.06", 13228000);

        private void ZoomTo(string location, int scale)
        {
            // Every app link in these tests follows a sleep and a resume.
            _host.Run("sleep");
            _host.Run("resume");
            _host.Run($"link https://www.forestmaps.example/a/b?location={location}&scale={scale}");
        }

        /// <summary>The first item's delete button on the offline data page, confirmed.</summary>
        private void Delete()
        {
            // Taps the first button labelled with the Delete text, then confirms.
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Delete));
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
        }

        private void SwitchOffline()
        {
            ToMap();
            _host.Run("menu");
            _host.Run("toggle " + _host.Ui.Invoke(() => AppResources.WorkOffline));
        }

        /// <summary>
        /// Polls on the UI thread up to 300 times at 100 ms, about 30 s. It reports no timeout; the
        /// checks that follow catch one.
        /// </summary>
        private void WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 300 && !_host.Ui.Invoke(done); i++)
                Thread.Sleep(100);
            _host.Run("show");
        }
    }
}
