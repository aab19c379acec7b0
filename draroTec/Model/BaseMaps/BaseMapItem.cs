/*
 * Pairs the text shown in a list with the Mapsui layer it stands for.
 */
using Mapsui.Layers;

namespace draroTec.Model.BaseMaps
{
    public class BaseMapItem
    {
        public string ListViewText { get; set; }
        public ILayer BaseMapLayer { get; set; }

        public BaseMapItem()
        {

        }
    }
}
