using System;
using System.IO;
using draroTec.Host;
using draroTec.Resources.Localization;
using Xamarin.Forms;
using Xunit;

// Forms' platform and ServerSetting are process-wide: the tests that set their own (FormsPlatform.Init,
// ServerSetting.Address) must not run while the app's tests do.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace draroTec.Tests
{
    /// <summary>
    /// The app as the host starts it, with a fresh data folder. Forms and the device are
    /// process-wide, so all tests that run the app share this one start: [Collection("App")].
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public AppFixture() => Host = HostApp.Start(Path.Combine(Path.GetTempPath(), "draroTec-tests-" + Path.GetRandomFileName()));

        public HostApp Host { get; }

        public void Dispose() => Host.Dispose();
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    [Collection("App")]
    public class StartTests
    {
        private readonly HostApp _host;

        public StartTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void Start_ShowsTheMapPageAndTheMenu()
        {
            Assert.Same(_host.App, Application.Current);

            // Back closes what lies over the map: the first run's tutorial, popups, alerts.
            var screen = _host.Run("show");
            for (var i = 0; i < 5 && !screen.Contains("> MapPage]"); i++)
                screen = _host.Run("back") + _host.Run("show");
            Assert.Contains("> MapPage]", screen);
            Assert.Contains("MapView MapControl", screen);

            var menu = _host.Run("menu") + _host.Run("show");
            _host.Run("menu");
            Assert.Contains("[MasterMenuPage > ContentPage]", menu);
            foreach (var item in _host.Ui.Invoke(() => new[]
                     {
                         AppResources.BelmetecMaps, AppResources.BasemapMaps, AppResources.WmsMaps, AppResources.RegisterRoute,
                         AppResources.PointsAndRoutes, AppResources.OfflineData, AppResources.Shapefiles, AppResources.WorkOffline,
                         AppResources.Help
                     }))
                Assert.Contains(item, menu);
        }
    }
}
