/*
 * Calls the app's SOAP service through SoapClient and adds the device info from App to each
 * request. Any failure becomes a log entry, so GetMessages returns an empty list and SaveUsedTool
 * simply ends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using draroTec.Model.DatabaseItems;
using Xamarin.Forms;

[assembly: Dependency(typeof(draroTec.Services.Soap.SoapService))]
namespace draroTec.Services.Soap
{
    /// <summary>
    /// Every call carries the device info (version, platform, system version).
    /// </summary>
    public class SoapService : ISoapService
    {
        /// <summary>
        /// Resolved once, when the class is first used, so ILogManager must be registered by then.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        public async Task<List<BelmetecMessage>> GetMessages()
        {
            try
            {
                return SoapClient.ParseMessages(await SoapClient.CallAsync("GetMessages",
                    ("deviceInfo", App.GetDeviceInfoForDRAROTECService())));
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                return new List<BelmetecMessage>();
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it or see its errors, and every exception
        /// has to be caught here.
        /// </summary>
        public async void SaveUsedTool(int toolId, string param = "")
        {
            try
            {
                await SoapClient.CallAsync("SaveUsedTool", ("toolId", toolId), ("param", param),
                    ("deviceInfo", App.GetDeviceInfoForDRAROTECService()));
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }
    }
}
