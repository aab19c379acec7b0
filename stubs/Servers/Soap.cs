// Stand-in for the app's messages and usage SOAP service: GetMessages answers the messages of
// Data/messages.json, SaveUsedTool records its arguments (read through Servers.UsedTools).
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace draroTec.Stubs
{
    public sealed partial class Servers
    {
        private static readonly JArray Messages = JArray.Parse(Resource("messages.json"));

        /// <summary>
        /// Answers in the request's SOAP version and operation namespace: the operation element
        /// "{Operation}Response" holding "{Operation}Result".
        /// </summary>
        private Reply Soap(string body)
        {
            var envelope = XDocument.Parse(body).Root!;
            var soap = envelope.Name.Namespace;
            var call = envelope.Element(soap + "Body")?.Elements().FirstOrDefault();
            var ns = call?.Name.Namespace ?? XNamespace.None;
            XElement answer;
            var status = 200;
            if (call?.Name.LocalName == "GetMessages")
                answer = new XElement(ns + "GetMessagesResponse", new XElement(ns + "GetMessagesResult",
                    Messages.Select(m => new XElement(ns + "BelmetecMessage",
                        ((JObject)m).Properties().Select(p => new XElement(ns + p.Name, (string)p.Value))))));
            else if (call?.Name.LocalName == "SaveUsedTool")
            {
                lock (_usedTools)
                    _usedTools.Add(call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value));
                answer = new XElement(ns + "SaveUsedToolResponse", new XElement(ns + "SaveUsedToolResult", "true"));
            }
            else
            {
                status = 500;
                // The fault keeps SOAP 1.1's faultcode and faultstring children even inside a SOAP
                // 1.2 envelope, where the standard's fault holds Code and Reason elements and
                // names the client side Sender.
                answer = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Unknown operation"));
            }
            var reply = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", answer));
            var type = soap == "http://www.w3.org/2003/05/soap-envelope" ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8";
            return new Reply(status, type, Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting)));
        }
    }
}
