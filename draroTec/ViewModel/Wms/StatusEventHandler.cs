/*
 * Signature for handlers that receive a sender and a FeatureInfo result.
 */
namespace draroTec.ViewModel.Wms
{
    public delegate void StatusEventHandler(object sender, FeatureInfo featureInfo);
}
