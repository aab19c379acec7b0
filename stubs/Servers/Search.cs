// Stand-in for the parcel service (ULDK-style plain text) and the postal address service
// (UUG-style JSON), answered from Data/parcels.json and Data/addresses.json.
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace draroTec.Stubs
{
    public sealed partial class Servers
    {
        private static readonly JObject Parcels = JObject.Parse(Resource("parcels.json"));
        private static readonly JArray Addresses = JArray.Parse(Resource("addresses.json"));

        /// <summary>
        /// GetParcelById: one line per parcel with the asked results joined by "|" (teryt, or
        /// geom_wkt as "SRID=3857;" and the parcel's WKT as stored, only in EPSG:3857).
        /// Get{Voivodeship|County|Commune|Region}ById: the units of that level whose TERYT code starts
        /// with id, as "name|teryt" lines. Line 0 is the status: "0", or "-1 ..." when nothing is found.
        /// </summary>
        private static Reply Parcel(string operation, NameValueCollection args)
        {
            var id = args["id"] ?? "";
            var results = (args["result"] ?? "teryt").Split(',');
            var lines = operation == "getparcelbyid"
                ? Parcels["parcels"].Where(p => (string)p["id"] == id && (args["srid"] ?? "3857") == "3857")
                    .Select(p => string.Join("|", results.Select(r => r == "geom_wkt" ? "SRID=3857;" + (string)p["wkt"] : (string)p["id"])))
                : Parcels["units"].Where(u => "get" + (string)u["level"] + "byid" == operation && ((string)u["teryt"]).StartsWith(id))
                    .Select(u => string.Join("|", results.Select(r => r == "teryt" ? (string)u["teryt"] : (string)u["name"])));
            var list = lines.ToList();
            return Text(string.Join("\n", list.Count == 0 ? new[] { "-1 brak wyników" } : list.Prepend("0")) + "\n");
        }

        /// <summary>
        /// GetAddress: the addresses holding every word of the asked text (as word starts), as
        /// {"results": {"1": {"jednostka", "x", "y"}, ...}} with x, y as lon/lat strings.
        /// </summary>
        private static Reply AddressService(NameValueCollection args)
        {
            string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w != "").ToArray();
            var asked = Words(args["address"] ?? "");
            var found = Addresses.Where(a => asked.Length > 0 && asked.All(w => Words((string)a["address"]).Any(x => x.StartsWith(w)))).ToList();
            var results = new JObject(found.Select((a, i) => new JProperty((i + 1).ToString(),
                new JObject(new JProperty("jednostka", a["jednostka"]), new JProperty("x", a["x"]), new JProperty("y", a["y"])))));
            return Json(new { type = "address", found_objects = found.Count, returned_objects = found.Count, results });
        }
    }
}
