/*
 * Rebuilds and removes the map's WMS layers for the services held in App.Locator.Wms.
 * RefreshWmsServicesOnMap drops every layer whose name starts with "wms". It then asks the
 * injected IWmsService for a layer for each connected service and inserts it below a reserved
 * block of top layers, collecting error text per service. Layers are named
 * "wms:{WmsId}:{Address}", which both the prefix removal and the exact lookup in RemoveFromMap
 * depend on. WmsConnectedChanged fires once with the combined text after all services are handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using draroTec.Services.Wms;
using Mapsui.Layers;
using Xamarin.Forms;

namespace draroTec.ViewModel.Map;

public class MapWmsViewModel
{
    private readonly IWmsService _wmsService;

    private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

    public MapWmsViewModel(IWmsService wmsService)
    {
        _wmsService = wmsService;
    }

    public async Task RefreshWmsServicesOnMap()
    {
        var wmsLayers = App.Locator.Map.MapControl.Map.Layers.Where(x => x.Name.StartsWith("wms")).ToList();
        // Matching layers are copied to a list first, so removing them does not change the
        // sequence being walked.
        for (var i = wmsLayers.Count - 1; i >= 0; i--)
            App.Locator.Map.MapControl.Map.Layers.Remove(wmsLayers[i]);
        var message = string.Empty;
        // Services are walked from last to first, and each is inserted at the same distance from
        // the end. WmsServices[2] is inserted first, then [1] after it, then [0] after that, so
        // the collection ends up in reverse list order.
        for (var i = App.Locator.Wms.WmsServices.Count - 1; i >= 0; i--)
        {
            WmsGroup wmsServiceItem = App.Locator.Wms.WmsServices[i];
            if (!wmsServiceItem.Service.Connected) continue;
            // Every connected service adds its text plus CRLF, so the message can consist only of
            // line breaks when all services succeed.
            message += await CreateLayer(wmsServiceItem.Service) + "\r\n";
        }

        WmsConnectedChanged?.Invoke(this, message);
    }

    #region Public methods
    private async Task<string> CreateLayer(BelmetecWmsService wmsServiceItem)
    {
        string message = "";
        try
        {
            // Returns an empty message without a request when the service neither ignores layers
            // nor has any connected layer.
            if (!wmsServiceItem.IgnoreLayers && !wmsServiceItem.Layers.Any(x => x.Connected)) return message;

            var wmsLayerResult = await _wmsService.CreateServiceLayer(wmsServiceItem);
            if (wmsLayerResult.Item1 != null)
            {
                // Naming the layer this way lets RefreshWmsServicesOnMap remove it by prefix and
                // FindWMSLayerOnMap find it by exact name.
                wmsLayerResult.Item1!.Name = $"wms:{wmsServiceItem.WmsId}:{wmsServiceItem.Address}";
                int indexToInsert = GetIndexToInsertWmsService();
                App.Locator.Map.MapControl.Map.Layers.Insert(indexToInsert, wmsLayerResult.Item1);
                await Task.Delay(500);
            }
            else
            {
                // When no layer comes back, Item2 carries the error text, and the service is
                // marked disconnected, so later refreshes skip it.
                message = wmsLayerResult.Item2!;
                wmsServiceItem.Connected = false;
            }
        }
        catch (Exception e)
        {
            await Logger.Error(e);

            // Any exception, including a failed insert, becomes the localized WmsErrorLong message
            // with the service name.
            message = string.Format(AppResources.WmsErrorLong, wmsServiceItem.Name);
        }

        return message;
    }

    private ILayer FindWMSLayerOnMap(BelmetecWmsService service)
    {
        // Matches the whole name, "wms:{WmsId}:{Address}", so a service whose id ends in this
        // one's digits is not taken for it.
        return App.Locator.Map.MapControl.Map.Layers.FirstOrDefault(x =>
            x.Name == "wms:" + service.WmsId + ":" + service.Address);
    }

    /// <summary>
    /// Leaves five layers after the insert position, plus one for the points layer if it exists,
    /// plus one if either route layer exists. With 10 layers and both present, this gives
    /// 10-1-1-4=4 and returns 3, so the new layer has 7 layers after it.
    /// </summary>
    private int GetIndexToInsertWmsService()
    {
        var totalLayersOnMap = App.Locator.Map.MapControl.Map.Layers.Count;

        if (App.Locator.Map.MapPointViewModel.PointsLayer != null)
            totalLayersOnMap--;
        if (App.Locator.Map.MapRouteViewModel.RoutesLayern != null || App.Locator.Map.MapRouteViewModel.RoutesRasterizingLayer != null)
            totalLayersOnMap--;

        totalLayersOnMap--;
        totalLayersOnMap--;
        totalLayersOnMap--;

        totalLayersOnMap--;

        return totalLayersOnMap - 1;
    }

    /// <summary>
    /// Does nothing when no layer carries this service's exact name.
    /// </summary>
    public void RemoveFromMap(BelmetecWmsService belmetecWmsService)
    {
        var wmsOnMap = FindWMSLayerOnMap(belmetecWmsService);
        if (wmsOnMap != null)
        {
            App.Locator.Map.MapControl.Map.Layers.Remove(wmsOnMap);
        }
    }
    #endregion

    #region Events
    /// <summary>
    /// Raised once per refresh with the combined per-service messages.
    /// </summary>
    public event WmsConnectedChangedEventHandler? WmsConnectedChanged;
    public delegate void WmsConnectedChangedEventHandler(object sender, string message);
    #endregion
}
