using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using draroTec.Model.BelmetecMaps;
using draroTec.Services;
using Mapsui.ArcGIS.DynamicProvider;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace draroTec.Views.BelmetecMaps
{
    /// <summary>
    /// The legend of an online thematic map, read from its map server: one group per layer.
    /// Creating the page starts the fetch; the capabilities and the legend are kept on the item.
    /// </summary>
    public class FullLegendPage : ContentPage
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly BelmetecMapItem _item;

        /// <summary>
        /// Raised when both the capabilities and the legend have been received; not raised when
        /// either request fails.
        /// </summary>
        public event EventHandler CapabilitiesAndLegendReceived;

        public FullLegendPage(BelmetecMapItem item)
        {
            _item = item;
            Title = item.ListViewText;
            _ = LoadCapabilitiesAndLegend();
        }

        private async Task LoadCapabilitiesAndLegend()
        {
            try
            {
                // UrlForLegend already points English readers at the "_en" twin service.
                var url = _item.UrlForLegend;
                _item.Capabilities = JsonConvert.DeserializeObject<ArcGISDynamicCapabilities>(
                    await HttpClient.GetStringAsync(ServerSetting.Redirect(url + "?f=json")));
                _item.LegendLayers = JsonConvert.DeserializeObject<ArcGISLegendResponse>(
                    await HttpClient.GetStringAsync(ServerSetting.Redirect(url + "/legend?f=json"))).layers;
                if (_item.ExpandedGroups == null)
                    _item.ExpandedGroups = new ObservableCollection<LegendGroup>();
                var groups = new StackLayout { Padding = 10 };
                foreach (var layer in _item.LegendLayers)
                    groups.Children.Add(new LegendGroup(layer, _item));
                Content = new ScrollView { Content = groups };
                CapabilitiesAndLegendReceived?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
