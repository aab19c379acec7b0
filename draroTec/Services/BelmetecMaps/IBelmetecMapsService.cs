using System.Collections.ObjectModel;
using draroTec.Model.BelmetecMaps;
using Mapsui.Layers;

namespace draroTec.Services.BelmetecMaps
{
    public interface IBelmetecMapsService
    {
        /// <summary>
        /// With all false the access-ban and fire-danger maps are left out.
        /// </summary>
        ObservableCollection<BelmetecMapItem> GetBelmetecMapItems(bool all);
        void SetBelmetecMap(BelmetecMapItem belmetecMap);
        ILayer GetBasicBelmetecMap();
        ILayer GetBelmetecMapByUrl(string url);
    }
}
