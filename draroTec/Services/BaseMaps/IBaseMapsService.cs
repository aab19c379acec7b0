/*
 * Declares base map operations: list the items, look a layer up by name, set the current base map
 * and build an OpenStreetMap layer.
 */
using System.Collections.ObjectModel;
using draroTec.Model.BaseMaps;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;

namespace draroTec.Services.BaseMaps
{
    public interface IBaseMapsService
    {
        ObservableCollection<BaseMapItem> GetBaseMapItems();
        void SetBasemap(ILayer basemap);
        ILayer GetBaseMapByName(string name);
        TileLayer CreateOpenStreetMapLayer();
    }
}
