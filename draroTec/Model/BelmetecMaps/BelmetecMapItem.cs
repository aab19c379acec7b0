/*
 * Describes one selectable map: its list text, Mapsui layer, map type, download address and legend
 * data, which can be a static legend path, ArcGIS legend layers and capabilities, expanded legend
 * groups, or a full legend page.
 */
using draroTec.Resources.Localization;
using draroTec.Views.BelmetecMaps;
using Mapsui.ArcGIS.DynamicProvider;
using Mapsui.Layers;
using System;
using System.Collections.ObjectModel;

namespace draroTec.Model.BelmetecMaps
{
    public class BelmetecMapItem
    {
        private string _urlForLegend;
        public string ListViewText { get; set; }
        public ILayer BelmetecMapLayer { get; set; }
        public string PathToStaticLegend { get; set; }
        public ObservableCollection<LegendGroup> ExpandedGroups;
        public BelmetecMapTypes BelmetecMapType { get; set; }
        public string UrlToDownload { get; set; }
        public string UrlForLegend
        {
            get
            {
                // With no culture set, the stored address is returned unchanged.
                if (AppResources.Culture == null)
                    return _urlForLegend;
                else if (AppResources.Culture.TwoLetterISOLanguageName.Equals("en"))
                    return _urlForLegend.Replace("/MapServer", "_en/MapServer");
                return _urlForLegend;
                
            }
            set => _urlForLegend = value;
        }
        public ArcGISDynamicCapabilities Capabilities { get; set; }
        public ArcGISLegendResponseLayer[] LegendLayers { get; set; }
        public FullLegendPage LegendPage { get; set; }
        public BelmetecMapItem() 
        {

        }
    }
}
