using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using draroTec.Host;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using draroTec.Services;
using Mapsui.Layers;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Identify and stand description: a tool, then a tap on the map near Regut (inspectorate
    /// 17-01 in the stand-in server's data), answered by the servers.
    /// </summary>
    [Collection("App")]
    public class IdentifyJobTests
    {
        private readonly HostApp _host;

        public IdentifyJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void Identify_ShowsUnitsForestDivisionAndThematicData_OpensALink_AndSaysWhenThereIsNothing()
        {
            ToMap();
            _host.Run("menu");
            _host.Run("tap \"" + _host.Ui.Invoke(() => AppResources.BelmetecMaps) + "\"");
            _host.Run("select ListView 6"); // the tourist map
            CenterOn(21.373166, 52.054579); // on the nature trail, in subarea 12-b

            _host.Run("tap ToolsButton");
            _host.Run("tap IdentifyButton");
            _host.Run("map 21.373166 52.054579");
            var screen = WaitFor("IdentifyPage");
            if (!screen.Contains("ForestDivisionListView"))
                _host.Run("tap ForestDivisionButton");
            if (!screen.Contains("ThematicDataStackLayout"))
                _host.Run("tap ThematicDataButton");
            screen = _host.Run("show");
            var link = _host.Run("tap \"Opis:link\"");
            _host.Run("back");
            _host.Run("map 15.0 51.0"); // nothing there
            var none = WaitFor("alert:");
            _host.Run("tap OK");
            _host.Run("map 21.373166 52.054579");
            var again = WaitFor("IdentifyPage");
            _host.Run("back");
            // Orthophoto services send no feature request: with only two of them on, the page opens at once.
            var orthophotos = new[] { "Ortofotomapa 1", "Ortofotomapa 2" }.Select((name, i) =>
                new WmsGroup(new BelmetecWmsService { Name = name, Address = "https://wms.example/ortofotomapa", Connected = true }, 90 + i)).ToList();
            _host.Ui.Invoke(() => orthophotos.ForEach(App.Locator.Wms.WmsServices.Add));
            _host.Run("map 21.373166 52.054579");
            var onlyOrthophotos = WaitFor("IdentifyPage");
            _host.Ui.Invoke(() => orthophotos.ForEach(x => App.Locator.Wms.WmsServices.Remove(x)));
            _host.Run("back");
            _host.Run("tap ToolsButton");
            _host.Run("tap ToolsOffButton");
            _host.Run("menu");
            _host.Run("tap \"" + _host.Ui.Invoke(() => AppResources.BelmetecMaps) + "\"");
            _host.Run("select ListView 0");

            Assert.Contains("Label \"Gmina:\"", screen);
            Assert.Contains("Label \"Celestynów\"", screen);
            // One forest address: the subarea's, the most detailed of the layers hit.
            Assert.Single(Regex.Matches(screen, "Label \"Adres leśny:\""));
            Assert.Contains("Label \"17-01-1-01-12    -b\"", screen);
            Assert.Contains("Label \"Nazwa:Ścieżka przyrodnicza Regut\"", screen);
            Assert.Contains("open: https://www.forest-data.example/sciezka-regut", link);
            Assert.Contains(_host.Ui.Invoke(() => AppResources.IdentifyError), none);
            Assert.Contains("IdentifyPage", again);
            Assert.Contains("IdentifyPage", onlyOrthophotos);
        }

        [Fact]
        public void StandDescription_ShowsTheSubareaAndItsOutline_OrSaysThereIsNone()
        {
            ToMap();
            CenterOn(21.370921, 52.060102); // subarea 17-01-1-01-12 a

            _host.Run("tap StandDescriptionButton");
            _host.Run("map 21.469735 52.109783"); // no forest there
            var none = WaitFor("alert:");
            _host.Run("tap OK");
            // A request that fails (no server answers) leaves the map ready for the next tap.
            var servers = ServerSetting.Address;
            ServerSetting.Address = "http://127.0.0.1:9";
            _host.Run("map 21.370921 52.060102");
            for (var i = 0; i < 100 && _host.Ui.Invoke(() => App.Locator.Map.StandDescriptionRunning); i++)
                Thread.Sleep(100);
            ServerSetting.Address = servers;
            _host.Run("map 21.370921 52.060102");
            var screen = WaitFor("StandDescriptionPage");
            var outline = _host.Ui.Invoke(() => App.Locator.Map.MapControl.Map.Layers.FindLayer("searchLayer").Single().Extent);
            _host.Run("tap Piętro");
            var storey = _host.Run("tap UMIAR") + _host.Run("show");
            _host.Run("back");
            _host.Run("back");
            _host.Run("tap StandDescriptionButton");

            Assert.Contains(_host.Ui.Invoke(() => AppResources.NoSubarea), none);
            Assert.Contains("Label \"17-01-1-01-12    -a\"", screen);
            Assert.Equal(new[] { 2378000d, 6810500, 2380000, 6812000 },
                new[] { outline.MinX, outline.MinY, outline.MaxX, outline.MaxY }.Select(v => Math.Round(v)));
            Assert.Contains("[StoreyDetails]", storey);
            Assert.Contains("Zasobność   220 m³/ha", storey);
        }

        private void ToMap()
        {
            var screen = _host.Run("show");
            for (var i = 0; i < 5 && !screen.Contains("> MapPage]"); i++)
                screen = _host.Run("back") + _host.Run("show");
        }

        /// <summary>A link to a spot at 1:5000, as a shared location opens the app from the background.</summary>
        private void CenterOn(double lon, double lat)
        {
            _host.Run("sleep");
            _host.Run("resume");
            _host.Run(FormattableString.Invariant($"link https://www.forestmaps.example/a/b?location={lon},{lat}&scale=5000"));
        }

        /// <summary>The screen once it holds the text; the servers answer off the UI thread.</summary>
        private string WaitFor(string text)
        {
            var screen = "";
            for (var i = 0; i < 100 && !screen.Contains(text); i++)
            {
                Thread.Sleep(100);
                screen += _host.Run("show");
            }
            return screen;
        }
    }
}
