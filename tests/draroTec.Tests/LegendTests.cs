using System.IO;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Host;
using draroTec.Model.BelmetecMaps;
using draroTec.Services;
using draroTec.Services.BelmetecMaps;
using draroTec.Stubs;
using draroTec.Views.BelmetecMaps;
using Xunit;

namespace draroTec.Tests
{
    [Collection(nameof(ServerSetting))]
    public class LegendTests
    {
        static LegendTests() =>
            FormsPlatform.Init(new UiThread(), Path.Combine(Path.GetTempPath(), "draroTec.Tests"));

        /// <summary>
        /// The tourist map's restore and its saved layer visibility rest on the legend page putting
        /// the map server's capabilities and legend on the item.
        /// </summary>
        [Fact]
        public async Task FullLegendPage_PutsTheServersCapabilitiesAndLegendOnTheItem()
        {
            using var servers = Servers.Start();
            var address = ServerSetting.Address;
            ServerSetting.Address = servers.Address;
            try
            {
                var item = new BelmetecMapsService().GetBelmetecMapItems(false).First(x => x.BelmetecMapType == BelmetecMapTypes.Tourist);
                var received = new TaskCompletionSource<bool>();

                new FullLegendPage(item).CapabilitiesAndLegendReceived += (sender, args) => received.SetResult(true);

                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
                Assert.Contains(item.Capabilities.layers, x => x.defaultVisibility);
                Assert.Contains(item.Capabilities.layers, x => !x.defaultVisibility);
                Assert.All(item.LegendLayers, x => Assert.NotEmpty(x.legend));
            }
            finally
            {
                ServerSetting.Address = address;
            }
        }
    }
}
