/*
 * Unit tests for three services: heading averaging, ESRI JSON rings turned into an NTS
 * multipolygon, and parsing of a SOAP GetMessages answer.
 */
using System.Linq;
using System.Xml.Linq;
using draroTec.Services.Soap;
using draroTec.Services.Utilities;
using GeometryUtils;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;
using Xunit;

namespace draroTec.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void Averager_AveragesHeadingsAcrossNorth()
        {
            // The averager is resolved as a singleton from a ServiceCollection. The first call,
            // 350°, is kept as state for the next call.
            var averager = new ServiceCollection().AddSingleton<IAveragerService, AveragerService>()
                .BuildServiceProvider().GetRequiredService<IAveragerService>();
            averager.GetAverageDegrees(350);
            var average = averager.GetAverageDegrees(10);
            // Averaging 350° and 10° must give about 0° (or 360°), not the arithmetic mean of
            // 180°.
            Assert.True(average < 0.001 || average > 359.999, average.ToString());
        }

        [Fact]
        public void PolygonUtils_PutsEsriHolesIntoTheirOuterRings()
        {
            // Two clockwise outer squares; a counter-clockwise hole inside the first.
            var esri = JObject.Parse(@"{""rings"": [
                [[0,0],[0,10],[10,10],[10,0],[0,0]],
                [[2,2],[4,2],[4,4],[2,4],[2,2]],
                [[20,0],[20,5],[25,5],[25,0],[20,0]]]}");
            var multiPolygon = (MultiPolygon)new PolygonUtils().CreateMultiPolygon(esri);
            // The hole is joined to the first square instead of becoming a polygon of its own.
            // Areas: 10×10 − 2×2 = 96, and 96 + 5×5 = 121.
            Assert.Equal(2, multiPolygon.NumGeometries);
            var first = (Polygon)multiPolygon.GetGeometryN(0);
            Assert.Equal(1, first.NumInteriorRings);
            Assert.Equal(96, first.Area, 6);
            Assert.Equal(121, multiPolygon.Area, 6);
        }

        [Fact]
        public void SoapClient_ReadsTheMessagesOfAGetMessagesAnswer()
        {
            var answer = XDocument.Parse(@"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""><soap:Body>
                <GetMessagesResponse xmlns=""http://www.forest-data.example/drarotec/""><GetMessagesResult>
                <BelmetecMessage><MessageId>7</MessageId><MessageText>Nowa wersja</MessageText><MessageTextEn>New version</MessageTextEn>
                <Date>2024-05-01</Date><AppVersion>1.0</AppVersion></BelmetecMessage>
                <BelmetecMessage><MessageId>8</MessageId><MessageText>Druga</MessageText></BelmetecMessage>
                </GetMessagesResult></GetMessagesResponse></soap:Body></soap:Envelope>");
            // MessageId is read as an int. Elements missing from the second message, such as
            // AppVersion, come out as null.
            var messages = SoapClient.ParseMessages(answer);
            Assert.Equal(new[] { 7, 8 }, messages.Select(x => x.MessageId));
            Assert.Equal("New version", messages[0].MessageTextEn);
            Assert.Equal("2024-05-01", messages[0].Date);
            Assert.Null(messages[1].AppVersion);
        }
    }
}
