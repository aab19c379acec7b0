/*
 * Contract for managing WMS services: building a Mapsui tile layer (paired with a string) from a
 * stored service item, loading and creating service groups, translating them, and querying an
 * address for version, feature-info formats, capabilities and coordinate-system support.
 */
using Mapsui.Tiling.Layers;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Wms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace draroTec.Services.Wms
{
    public interface IWmsService
    {
        Task<Tuple<TileLayer, string>> CreateServiceLayer(BelmetecWmsService item);
        ObservableCollection<WmsGroup> GetWmsServiceItems();
        /// <summary>
        /// When callers omit them, isPredefined and ignoreLayers both default to false.
        /// </summary>
        WmsGroup CreateAndSaveWmsService(string name, string address, int order, CancellationToken cancellationToken, bool isPredefined = false, bool ignoreLayers = false);
        bool AreServiceCoordinateSystemsSupported(string address);
        void Translate(ObservableCollection<WmsGroup> wmsServices, string culture);
        string GetWmsVersion(string address);
        IList<string> GetFeatureInfoFormats(string address);
        Task<XDocument> GetServiceCapabilitiesAsync(string url);
    }
}
