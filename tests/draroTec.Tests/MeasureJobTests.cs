using System.IO;
using System.Linq;
using draroTec.Host;
using draroTec.Resources.Localization;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Measuring on the map from its tools panel, with vertices at known coordinates. The expected
    /// figures: along a meridian 0.1° is 11.12 km, along 52.1°N 0.1° is 6.83 km; the 0.1° square at
    /// 19.5–19.6°E, 52.0–52.1°N is 7,622.75 ha in PUWG 1992, its halves 3,815.64 ha (without the
    /// north-west corner) and 3,807.13 ha (without the south-west one).
    /// </summary>
    [Collection("App")]
    public class MeasureJobTests
    {
        private readonly HostApp _host;

        public MeasureJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void MeasureDistance_ShowsTheLengthAsVerticesAreAddedAndMoved()
        {
            StartTool("MeasureDistanceButton");
            _host.Run("map 19.5 52.0");
            _host.Run("map 19.5 52.1");
            Assert.Contains(Shown("MeasureDistanceValueLabel", 11.12, "", "km"), _host.Run("show"));
            _host.Run("map 19.6 52.1");
            Assert.Contains(Shown("MeasureDistanceValueLabel", 17.95, "", "km"), _host.Run("show"));

            // The vertex's menu, "edit point", then a drag: the vertex moves, the map does not.
            _host.Run("map 19.6 52.1");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.EditPoint));
            _host.Run("drag 19.6 52.1 19.7 52.1");
            Assert.Contains(Shown("MeasureDistanceValueLabel", 24.78, "", "km"), _host.Run("show"));
            _host.Run("map 19.5 52.0");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.DeletePoint));
            Assert.Contains(Shown("MeasureDistanceValueLabel", 13.66, "", "km"), _host.Run("show"));

            _host.Run("tap ShareMeasureDistanceButton");
            var shared = _host.Run("tap ButtonOk");
            Assert.Contains("<LineString>", File.ReadAllText(shared.Split("share file:")[1].Split('\n')[0].Trim()));

            EndTool("DeleteMeasureDistanceButton");
            Assert.Contains(_host.Servers.UsedTools, t => t["toolId"] == "7" && t["param"] == "odległość");
        }

        [Fact]
        public void MeasureArea_ShowsTheAreaInPuwg1992AsVerticesAreAddedOrDeleted()
        {
            StartTool("MeasureAreaButton");
            _host.Run("map 19.5 52.0");
            _host.Run("map 19.6 52.0");
            _host.Run("map 19.6 52.1");
            Assert.Contains(Shown("MeasureAreaValueLabel", 3815.64, "N", "ha"), _host.Run("show"));

            // The fourth vertex is the GPS position.
            _host.Run("gps 52.1 19.5");
            _host.Run("tap AddCurrentLocationPointAreaImageButton");
            Assert.Contains(Shown("MeasureAreaValueLabel", 7622.75, "N", "ha"), _host.Run("show"));

            _host.Run("map 19.5 52.0");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.DeletePoint));
            Assert.Contains(Shown("MeasureAreaValueLabel", 3807.13, "N", "ha"), _host.Run("show"));

            EndTool("DeleteMeasureAreaButton");
            Assert.Contains(_host.Servers.UsedTools, t => t["toolId"] == "7" && t["param"] == "powierzchnia");
        }

        /// <summary>The label's line as the host shows it, the number written in the app's culture.</summary>
        private string Shown(string label, double number, string format, string unit) =>
            $"{label} \"{_host.Ui.Invoke(() => number.ToString(format))} {unit}\"";

        /// <summary>From the map page, zoomed in to a town's scale, a tool of the tools panel.</summary>
        private void StartTool(string button)
        {
            for (var i = 0; i < 5 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
            for (var i = 0; i < 6; i++)
                _host.Run("map 19.55 52.05 2");
            _host.Run("tap ToolsButton");
            _host.Run("tap " + button);
        }

        /// <summary>Clears the measurement, turns the tools off and zooms out again.</summary>
        private void EndTool(string clearButton)
        {
            _host.Run("tap " + clearButton);
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
            _host.Run("tap ToolsButton");
            _host.Run("tap ToolsOffButton");
            foreach (var _ in Enumerable.Range(0, 6))
                _host.Run("tap ZoomOutButton");
        }
    }
}
