using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using draroTec.Model.DatabaseItems;

namespace draroTec.Services.Soap
{
    /// <summary>
    /// A plain SOAP 1.1 client of the app's messages and usage-statistics service: each operation
    /// is posted as an element of the service namespace holding one child element per argument.
    /// </summary>
    public static class SoapClient
    {
        public const string Endpoint = "https://www.forest-data.example/drarotec/DraroTecService.asmx";
        public const string Namespace = "http://www.forest-data.example/drarotec/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Throws when the service cannot be reached or answers with a fault.
        /// </summary>
        public static async Task<XDocument> CallAsync(string operation, params (string Name, object Value)[] arguments)
        {
            XNamespace ns = Namespace;
            var envelope = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(ns + operation, arguments.Select(a => new XElement(ns + a.Name, a.Value))))));
            var request = new HttpRequestMessage(HttpMethod.Post, ServerSetting.Redirect(Endpoint))
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", "\"" + Namespace + operation + "\"");
            using (var response = await HttpClient.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                return XDocument.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Every BelmetecMessage element of the answer, whatever its namespace prefix.
        /// </summary>
        public static List<BelmetecMessage> ParseMessages(XDocument response) =>
            response.Descendants().Where(x => x.Name.LocalName == nameof(BelmetecMessage)).Select(x => new BelmetecMessage
            {
                MessageId = int.Parse(Child(x, nameof(BelmetecMessage.MessageId))),
                MessageText = Child(x, nameof(BelmetecMessage.MessageText)),
                MessageTextEn = Child(x, nameof(BelmetecMessage.MessageTextEn)),
                Date = Child(x, nameof(BelmetecMessage.Date)),
                AppVersion = Child(x, nameof(BelmetecMessage.AppVersion))
            }).ToList();

        private static string Child(XElement element, string name) =>
            element.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
    }
}
