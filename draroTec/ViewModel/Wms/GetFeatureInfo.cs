using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using draroTec.Services;

namespace draroTec.ViewModel.Wms
{
    /// <summary>
    /// WMS GetFeatureInfo for one service at a tapped pixel; IdentifyFinished and IdentifyFailed
    /// get the service name as the sender. The request is built and, without a parser of its own,
    /// read by Mapsui's GetFeatureInfo (GML or XML answers); each feature becomes one group named
    /// after the queried layers.
    /// </summary>
    public class GetFeatureInfo
    {
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly string[] ReadableFormats = { "application/vnd.ogc.gml", "text/xml" };
        private readonly IGetFeatureInfoParser _parser;

        public event StatusEventHandler IdentifyFinished;
        public event StatusEventHandler IdentifyFailed;

        /// <summary>
        /// Null chooses the parser by the answer's format.
        /// </summary>
        public GetFeatureInfo(IGetFeatureInfoParser parser)
        {
            _parser = parser;
        }

        public async void Request(string serviceName, string url, string version, IList<string> formats, string crs,
            string layers, double minx, double miny, double maxx, double maxy, int x, int y, int width, int height)
        {
            FeatureInfo featureInfo;
            try
            {
                var format = formats.FirstOrDefault(f => ReadableFormats.Any(f.StartsWith)) ?? formats.FirstOrDefault() ?? "text/xml";
                byte[] answer = null;
                var mapsuiInfo = await new Mapsui.Providers.Wms.GetFeatureInfo(async request =>
                        answer = await HttpClient.GetByteArrayAsync(ServerSetting.Redirect(request)))
                    .RequestAsync(url, version, format, crs, layers, minx, miny, maxx, maxy, x, y, width, height);
                featureInfo = _parser != null
                    ? _parser.ParseWMSResult(serviceName, new MemoryStream(answer))
                    : new FeatureInfo
                    {
                        ServiceName = serviceName,
                        FeatureInfos = mapsuiInfo.FeatureInfos
                            .Select(f => new Dictionary<string, Dictionary<string, string>> { [layers] = f }).ToList()
                    };
            }
            catch (Exception)
            {
                IdentifyFailed?.Invoke(serviceName, null);
                return;
            }
            IdentifyFinished?.Invoke(serviceName, featureInfo);
        }
    }
}
