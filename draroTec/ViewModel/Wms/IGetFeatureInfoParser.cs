/*
 * Contract for turning a named service's response stream into a FeatureInfo.
 */
using System.IO;

namespace draroTec.ViewModel.Wms
{
    public interface IGetFeatureInfoParser
    {
        FeatureInfo ParseWMSResult(string serviceName, Stream result);
    }
}
