using System;
using System.Collections.Generic;
using System.Linq;
using GeometryUtils;
using draroTec.ViewModel.Wms;
using draroTec.Views.Identify;
using draroTec.Views.StandDescription;
using Xamarin.Forms;
using AppResources = draroTec.Resources.Localization.AppResources;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.UI.Forms;

namespace draroTec.Views
{
  public partial class MapPage : ContentPage
  {
    /// <summary>
    /// Runs an identify against the current map server and, once it returns results, a
    /// GetFeatureInfo on each connected WMS service; the results page opens only after every
    /// service has answered, failed or thrown.
    /// </summary>
    private void RequestIdentify(MPoint point)
    {
      var identify = new ArcGISRequests("https://gis.example");
      identify.IdentifyFinished += (sender, info) =>
      {
        if (info.Results.Length > 0)
        {
          try
          {
            // The viewport is read once, so every WMS request uses the same extent and screen size
            // even if the map moves before the loop ends.
            var extent = MapControl.Map.Navigator.Viewport.ToExtent();
            var width = MapControl.Map.Navigator.Viewport.Width;
            var height = MapControl.Map.Navigator.Viewport.Height;
            // Screen pixel of the tapped point; it is truncated to int in the request, so 120.9
            // becomes 120.
            var x = MapControl.Map.Navigator.Viewport.WorldToScreen(point).X;
            var y = MapControl.Map.Navigator.Viewport.WorldToScreen(point).Y;

            // Includes "ortofotomapa" services, which send no request; the loop counts them up
            // front so that the counter can still reach this total.
            var connectedServicesCount = App.Locator.Wms.WmsServices.Count(x => x.Service.Connected);
            var connectedServicesCounter = 0;

            IDictionary<string, FeatureInfo> featureInfos = new Dictionary<string, FeatureInfo>();

            // With no connected services, or only an "ortofotomapa" one, no GetFeatureInfo
            // callback will ever fire, so the page has to be shown here or it would never open.
            if (App.Locator.Wms.WmsServices.Count(x => x.Service.Connected) == 0 || (App.Locator.Wms.WmsServices.Count(x => x.Service.Connected) == 1 && App.Locator.Wms.WmsServices.Where(x => x.Service.Connected).ToList()[0].DisplayedName.ToLowerInvariant().Contains("ortofotomapa")))
            {
              Device.BeginInvokeOnMainThread(() =>
              {
                var id = GetIdentifyPage();
                id.RefreshIdentify(info.Results, featureInfos);
                ShowIdentifyPage(id);
              });
            }

            foreach (var wmsService in App.Locator.Wms.WmsServices)
            {
              if (wmsService.Service.Connected && wmsService.DisplayedName.ToLowerInvariant().Contains("ortofotomapa"))
              {
                // These services are skipped below, so they count as already answered.
                connectedServicesCounter++;
              }

              if (!wmsService.Service.Connected || wmsService.DisplayedName.ToLowerInvariant().Contains("ortofotomapa")) continue;

              var getFeatureInfo = new GetFeatureInfo(null);

              // The service's display name is passed as the sender and used as the dictionary key.
              getFeatureInfo.IdentifyFinished += (wmsServiceName, featureInfo) =>
              {
                Device.BeginInvokeOnMainThread(() =>
                {
                  // Counting and the dictionary update run on the main thread, and the page opens
                  // on the answer that brings the counter up to the total.
                  connectedServicesCounter++;
                  // Only the first result for a given service name is kept, so a repeated name
                  // cannot overwrite an earlier one.
                  if (!featureInfos.ContainsKey(wmsServiceName.ToString()))
                    featureInfos[wmsServiceName.ToString()] = featureInfo;

                  if (connectedServicesCount == connectedServicesCounter)
                  {
                    var id = GetIdentifyPage();
                    id.RefreshIdentify(info.Results, featureInfos);
                    ShowIdentifyPage(id);
                  }
                });

              };

              // A failed service still counts as answered, so one failure does not stop the page
              // from opening; it just adds no entry.
              getFeatureInfo.IdentifyFailed += (s, featureInfo) =>
              {
                Device.BeginInvokeOnMainThread(() =>
                {
                  connectedServicesCounter++;
                  if (connectedServicesCount == connectedServicesCounter)
                  {
                    var id = GetIdentifyPage();
                    id.RefreshIdentify(info.Results, featureInfos);
                    ShowIdentifyPage(id);
                  }
                });
              };

              try
              {
                var tempWmsVersion = wmsService.Service.Version;

                // The version and the formats are looked up once and stored on the service, so
                // later taps skip these extra requests.
                if (string.IsNullOrEmpty(tempWmsVersion))
                {
                  tempWmsVersion = _wmsService.GetWmsVersion(wmsService.Service.AddressWithProxyIfNeeded);
                  wmsService.Service.Version = tempWmsVersion;
                }

                var tempWmsFeatureInfoFormats = wmsService.Service.FeatureInfoFormats;

                if (tempWmsFeatureInfoFormats.Count == 0)
                {
                  tempWmsFeatureInfoFormats = _wmsService.GetFeatureInfoFormats(wmsService.Service.AddressWithProxyIfNeeded);
                  wmsService.Service.FeatureInfoFormats = tempWmsFeatureInfoFormats;
                }

                // The layer list is every connected inner layer of this service, trimmed and
                // joined with commas, for example "a,b".
                getFeatureInfo.Request(wmsService.DisplayedName,
                  wmsService.Service.AddressWithProxyIfNeeded,
                  tempWmsVersion,
                  tempWmsFeatureInfoFormats,
                  "EPSG:3857",
                  string.Join(",", wmsService.Where(x => x.Connected).Select(x => x.InnerName.Trim())),
                  extent.MinX,
                  extent.MinY,
                  extent.MaxX,
                  extent.MaxY,
                  (int)x,
                  (int)y,
                  (int)width,
                  (int)height);
              }
              catch (Exception)
              {
                Device.BeginInvokeOnMainThread(() =>
                {
                  connectedServicesCounter++;
                  if (connectedServicesCount == connectedServicesCounter)
                  {
                    var id = GetIdentifyPage();
                    id.RefreshIdentify(info.Results, featureInfos);
                    ShowIdentifyPage(id);
                  }
                });
              }
            }
          }
          catch (Exception e)
          {
            Logger.Error(e);

            // The map click handler is reconnected and the running flag cleared, so the user can
            // tap again after the error.
            Device.BeginInvokeOnMainThread(async () =>
            {
              ConnectMapClickedEvent();
              await DisplayAlert(AppResources.Error, AppResources.IdentifyError, "OK");
              App.Locator.Map.IdentifyRunning = false;
            });
          }
        }
      };
      // This failure only logs; no alert is shown.
      identify.IdentifyFailed += (sender, message) =>
      {
        App.Locator.Map.IdentifyRunning = false;
        ConnectMapClickedEvent();
        Logger.Error(new Exception("IdentifyFailed"), message);
      };

      var url = CreateUrlForIdentify();

      var mRect = point.MRect;

      // For "turystyczna" maps the search rectangle is grown by 100 map units, so a tap near a
      // feature can still hit it.
      if (url.Contains("turystyczna")) mRect = point.MRect.Grow(100, 100);

      // 102100 is the Esri code for Web Mercator, matching the EPSG:3857 used in the WMS requests.
      identify.Identify(url, 2, null, mRect,
        App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
        App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
        App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
        false, 102100, App.GetDeviceInfo());

      // The flag is cleared again in ShowIdentifyPage or on the failure paths.
      App.Locator.Map.IdentifyRunning = true;
    }

    /// <summary>
    /// The flag is cleared before navigation, and the map click handler is reconnected only after
    /// the page has been pushed.
    /// </summary>
    private async void ShowIdentifyPage(IdentifyPage identifyPage)
    {
      App.Locator.Map.IdentifyRunning = false;
      await Navigation.PushAsync(identifyPage);

      ConnectMapClickedEvent();
    }

    private async void ShowStandDescriptionPage(StandDescriptionPage standDescriptionPage)
    {
      await Navigation.PushAsync(standDescriptionPage);

      ConnectMapClickedEvent();
    }

    /// <summary>
    /// Turns the current map name into a MapServer URL for identify. A "/tile..." suffix is cut
    /// off. A "/wmsserver" suffix is also cut off, and "rest/" is inserted after "arcgis/" (7
    /// characters). For example, ".../arcgis/services/X/MapServer/WMSServer" becomes
    /// ".../arcgis/rest/services/X/MapServer".
    /// </summary>
    private string CreateUrlForIdentify()
    {
      // The index is found on the lowercased name but used on the original; lowercasing keeps the
      // length, so the position is the same.
      var index = App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant().IndexOf("/tile", StringComparison.Ordinal);
      var url = App.Locator.Map.CurrentBelmetecMap.Name;
      if (index > -1)
      {
        url = App.Locator.Map.CurrentBelmetecMap.Name.Remove(index);
      }

      index = App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant().IndexOf("/wmsserver", StringComparison.Ordinal);
      if (index > -1)
      {
        url = App.Locator.Map.CurrentBelmetecMap.Name.Remove(index);
        url = url.Insert(url.IndexOf("arcgis", StringComparison.Ordinal) + 7, "rest/");
      }

      return url;
    }

    /// <summary>
    /// Looks up the stand description in three services in turn, stopping at the first that returns
    /// results. Only when the third also returns nothing is "no subarea" shown.
    /// </summary>
    private void RequestOnlineStandDescription(MRect point)
    {
      var identify = new ArcGISRequests("https://gis.example");
      identify.IdentifyFinished += (sender, info) =>
      {
        // The flag is cleared on every answer, and set again below if the next service is queried.
        App.Locator.Map.StandDescriptionRunning = false;
        if (info.Results.Length > 0)
        {
          try
          {
            Device.BeginInvokeOnMainThread(async () =>
            {
              var standDescriptionPage = GetStandDescriptionPage();
              standDescriptionPage.CreateStandDescription(info.Results[0]);
              var geometry = await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, false, App.Locator.StandDescription.GetForestType);
              // Only the first service alerts on a missing geometry; the fallbacks still open the
              // page, just without the outline.
              if (geometry == null) await DisplayAlert(AppResources.Error, AppResources.GeometryError, "OK");
              else _geometryHelpersService.AddSubareaGraphicToMap(geometry);
              ShowStandDescriptionPage(standDescriptionPage);
            });
          }
          catch (Exception e)
          {
            Logger.Error(e);

            Device.BeginInvokeOnMainThread(async () =>
            {
              await DisplayAlert(AppResources.Error, AppResources.StandDescError, "OK");
            });

            ConnectMapClickedEvent();
          }

          // The fallback services are queried only when this one returns no results.
          return;
        }

        // The second service is queried only when the first returns nothing.
        var identifyLnpModel = new ArcGISRequests("https://gis.example");
        identifyLnpModel.IdentifyFinished += (sender2, info2) =>
        {
          App.Locator.Map.StandDescriptionRunning = false;
          if (info2.Results.Length > 0)
          {
            try
            {
              Device.BeginInvokeOnMainThread(async () =>
              {
                var standDescriptionPage = GetStandDescriptionPage();
                standDescriptionPage.CreateStandDescription(info2.Results[0]);
                var geometry = await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, false, App.Locator.StandDescription.GetForestType);
                if (geometry != null) _geometryHelpersService.AddSubareaGraphicToMap(geometry);
                ShowStandDescriptionPage(standDescriptionPage);
              });
            }
            catch (Exception e)
            {
              Logger.Error(e);

              Device.BeginInvokeOnMainThread(async () =>
              {
                await DisplayAlert(AppResources.Error, AppResources.StandDescError, "OK");
              });

              ConnectMapClickedEvent();
            }

            return;
          }

          // Last fallback; if it also returns nothing, the user is told that no subarea was found.
          var identifyDiagnSubarea = new ArcGISRequests("https://gis.example");
          identifyDiagnSubarea.IdentifyFinished += (sender3, info3) =>
          {
            App.Locator.Map.StandDescriptionRunning = false;
            if (info3.Results.Length > 0)
            {
              try
              {
                Device.BeginInvokeOnMainThread(async () =>
                {
                  var standDescriptionPage = GetStandDescriptionPage();
                  standDescriptionPage.CreateStandDescription(info3.Results[0]);
                  var geometry = await _geometryHelpersService.GetSubareaGeometry(App.Locator.StandDescription.AddressForest, false, App.Locator.StandDescription.GetForestType);
                  if (geometry != null) _geometryHelpersService.AddSubareaGraphicToMap(geometry);
                  ShowStandDescriptionPage(standDescriptionPage);
                });
              }
              catch (Exception e)
              {
                Logger.Error(e);

                Device.BeginInvokeOnMainThread(async () =>
                {
                  await DisplayAlert(AppResources.Error, AppResources.StandDescError, "OK");
                });

                ConnectMapClickedEvent();
              }
            }
            else
            {
              Device.BeginInvokeOnMainThread(async () =>
              {
                await DisplayAlert("", AppResources.NoSubarea, "OK");
              });

              // The map click handler is reconnected so that another place can be tapped.
              ConnectMapClickedEvent();
            }
          };
          identifyDiagnSubarea.IdentifyFailed += (sender3, message3) =>
          {
            App.Locator.Map.StandDescriptionRunning = false;
            ConnectMapClickedEvent();
            Logger.Error(new Exception("IdentifyFailed"), message3);
          };

          identifyDiagnSubarea.Identify("https://gis.example/arcgis/rest/services/Mobile/Opis_taksacyjny_98_draroTec/MapServer", 2, new[] { "0" }, point,
            App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
            App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
            App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
            true, 102100, App.GetDeviceInfo());

          App.Locator.Map.StandDescriptionRunning = true;

        };

        // Unlike the final fallback, these failure handlers do not reconnect the map click
        // handler.
        identifyLnpModel.IdentifyFailed += (sender2, message2) =>
        {
          App.Locator.Map.StandDescriptionRunning = false;
          Logger.Error(new Exception("IdentifyFailed"), message2);
        };

        identifyLnpModel.Identify("https://gis.example/arcgis/rest/services/Mobile/Opis_taksacyjny_lnp_draroTec/MapServer", 2, new[] { "0" }, point,
          App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
          App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
          App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
          true, 102100, App.GetDeviceInfo());

        // Set again because the handler above cleared it before starting this request.
        App.Locator.Map.StandDescriptionRunning = true;
      };

      identify.IdentifyFailed += (sender, message) =>
      {
        App.Locator.Map.StandDescriptionRunning = false;
        Logger.Error(new Exception("IdentifyFailed"), message);
      };

      identify.Identify("https://gis.example/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer", 2, new[] { "0" }, point,
        App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MinY,
        App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxX, App.Locator.Map.MapControl.Map.Navigator.Viewport.ToExtent().MaxY,
        App.Locator.Map.MapControl.Map.Navigator.Viewport.Width, App.Locator.Map.MapControl.Map.Navigator.Viewport.Height, App.Locator.Map.MapControl.Map.Navigator.Viewport.Resolution,
        true, 102100, App.GetDeviceInfo());

      App.Locator.Map.StandDescriptionRunning = true;
    }
  }
}
