/*
 * Drives the shared running app through its WMS maps menu with text commands sent to HostApp.Run.
 * Each result is checked three ways: in the "show" screen dump, in App.Database, and in the map's
 * overlay layers. The first test adds, edits and deletes one service, with a refused address tried
 * first. The second test puts a failing service straight into the app-wide Wms view model, checks
 * its error icon and message, then takes it out again.
 */
using System.Linq;
using draroTec.Host;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Menu "WMS maps": the stand-in server's WMS added, switched on, moved, renamed and deleted.
    /// </summary>
    [Collection("App")]
    public class WmsJobTests
    {
        /// <summary>
        /// Identifies the added service both in the database and in its overlay id.
        /// </summary>
        private const string Address = "https://wms.example/obszary";
        private readonly HostApp _host;

        /// <summary>
        /// The host comes from the shared AppFixture, so database rows and view-model entries left
        /// by one test are seen by the next.
        /// </summary>
        public WmsJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void WmsService_IsAddedSwitchedOnMovedUpRenamedAndDeleted()
        {
            OverlaySteps.ToMap(_host);
            _host.Run("menu");
            // Labels are read from AppResources rather than hard-coded, so the test taps the text
            // the app actually displays.
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.WmsMaps));
            var name = _host.Ui.Invoke(() => AppResources.EnterName);

            // A service whose capabilities lack EPSG:3857 is refused.
            _host.Run("tap plus.png");
            _host.Run($"type \"{name}\" Granice");
            _host.Run("type AddressLabel https://maps.example/arcgis/services/Granice_PUWG92/MapServer/WMSServer");
            _host.Run("tap ok.png");
            // Waits for the refusal message formatted with the name "Granice"; "tap OK" then
            // closes it.
            OverlaySteps.Until(_host, _host.Ui.Invoke(() => string.Format(AppResources.WmsCoordinatesError, "Granice")));
            _host.Run("tap OK");

            _host.Run("tap plus.png");
            _host.Run("type AddressLabel " + Address);
            // With only the address filled in, the ok button is disabled, so a name is required
            // before saving.
            Assert.Contains("ImageButton \"ok.png\" disabled", _host.Run("show"));
            _host.Run($"type \"{name}\" Obszary");
            _host.Run("tap ok.png");
            OverlaySteps.Until(_host, "group: Obszary");
            // Waits for the loading popup to close before any layer is toggled.
            OverlaySteps.Until(_host, "PopupLoadingPage", false);
            // Toggling this layer is what leaves the second layer unconnected in the [true, false]
            // check below.
            _host.Run("toggle Rezerwaty przyrody");
            _host.Run("tap Obszary");
            // Moving the selected group up places it before the predefined service, checked as a
            // smaller Order.
            _host.Run("tap up.png");
            var services = _host.Ui.Invoke(() => App.Database.GetWmsServices());
            var added = services.Single(x => x.Address == Address);
            Assert.True(added.Connected);
            Assert.Equal(new[] { true, false }, added.Layers.Select(x => x.Connected));
            Assert.True(added.Order < services.Single(x => x.IsServicePredefined).Order);

            // Leaving the page draws the switched-on service.
            _host.Run("back");
            // The overlay id joins the service's WmsId and its address.
            Assert.Contains($"wms:{added.WmsId}:{Address}", OverlaySteps.Layers(_host));

            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.WmsMaps));
            // The selection outlives the page: the view model is app-wide.
            _host.Run("tap edit.png");
            _host.Run($"type \"{name}\" Obszary chronione");
            _host.Run("tap ok.png");
            // Until returns the screen dump once the popup is gone, so the renamed group is
            // checked on that dump.
            Assert.Contains("group: Obszary chronione", OverlaySteps.Until(_host, "PopupLoadingPage", false));
            Assert.Equal("Obszary chronione", _host.Ui.Invoke(() => App.Database.GetWmsServices()).Single(x => x.Address == Address).Name);

            _host.Run("tap kosz.png");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.Yes));
            OverlaySteps.Until(_host, "group: Obszary chronione", false);
            Assert.DoesNotContain(_host.Ui.Invoke(() => App.Database.GetWmsServices()), x => x.Address == Address);
            _host.Run("back");
            // No "wms:" overlay remains after leaving, so the deleted service is no longer drawn.
            Assert.DoesNotContain(OverlaySteps.Layers(_host), x => x.StartsWith("wms:"));
        }

        [Fact]
        public void WmsServiceFailingAtStart_ShowsItsErrorIconAndMessage()
        {
            // A saved service whose server no longer answers, checked as App.OnStart does.
            var service = new BelmetecWmsService { Name = "Wycofana", Address = "https://maps.example/arcgis/services/Wycofana/MapServer/WMSServer" };
            // The group goes straight into the app-wide view model, not the database, and
            // UpdateWmsStatuses then marks it as failing.
            _host.Ui.Invoke(() => App.Locator.Wms.WmsServices.Add(new WmsGroup(service, 99)));
            _host.Ui.Invoke(() => App.Locator.Wms.UpdateWmsStatuses());

            OverlaySteps.ToMap(_host);
            _host.Run("menu");
            _host.Run("tap " + _host.Ui.Invoke(() => AppResources.WmsMaps));
            Assert.Contains("group: Wycofana | error.png", _host.Run("show"));
            _host.Run("tap error.png");
            Assert.Contains(_host.Ui.Invoke(() => AppResources.WmsLoadingError), _host.Run("show"));
            _host.Run("tap OK");

            // Removing the group again keeps the shared view model clean for later tests in the
            // "App" collection.
            _host.Ui.Invoke(() => App.Locator.Wms.WmsServices.Remove(App.Locator.Wms.WmsServices.Single(x => x.Service == service)));
            _host.Run("back");
        }
    }
}
