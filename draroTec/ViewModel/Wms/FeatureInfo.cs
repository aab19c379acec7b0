/*
 * Groups the feature records that one named service returned, each as nested string dictionaries.
 */
using System.Collections.Generic;

namespace draroTec.ViewModel.Wms
{
    public class FeatureInfo
    {
        public string ServiceName { get; set; }
        public List<Dictionary<string, Dictionary<string,string>>> FeatureInfos { get; set; }

        public FeatureInfo()
        {
        }
    }
}
