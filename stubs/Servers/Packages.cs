// Stand-in for the offline package server (/drarotec/): the tiles zip of an inspectorate (one
// MBTiles file, rows in XYZ order as the app reads them) and the subareas zip (one SQLite file
// with the columns the app copies), both built on request from the data, and each map folder's date.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using SQLite;

namespace draroTec.Stubs
{
    public sealed partial class Servers
    {
        private const string SubareasTable = "BelmetecDownLoadedSubareasInspectorate";

        /// <summary>The columns of BelmetecDownloadedSubarea and the attribute each is read from.</summary>
        private static readonly (string Column, string Type, string Attribute)[] SubareaColumns =
        {
            ("ExtentId", "INTEGER", null), ("ArodesIntNum", "INTEGER", "arodes_int_num"), ("Year", "INTEGER", "a_year"),
            ("AddressForest", "TEXT", "adress_forest"), ("OwnerCatName", "TEXT", "owner_cat_name"), ("RegionName", "TEXT", "region_name"),
            ("InspectorateName", "TEXT", "inspectorate_name"), ("ForestDistrictName", "TEXT", "forest_dist_name"),
            ("ForestRangeName", "TEXT", "forest_range_name"), ("CountyName", "TEXT", "county_name"), ("DistrictName", "TEXT", "district_name"),
            ("MunicipalityName", "TEXT", "municipality_name"), ("CommunityName", "TEXT", "community_name"),
            ("CompartmentAndSubarea", "TEXT", null), ("SubArea", "REAL", "sub_area"), ("Silviculture", "TEXT", "silviculture_cd"),
            ("RotationAge", "INTEGER", "rotation_age"), ("AreaType", "TEXT", "area_type_cd"), ("StandStruct", "TEXT", "stand_struct_cd"),
            ("SiteType", "TEXT", "site_type_cd"), ("Degradation", "TEXT", "degradation_cd"), ("Moisture", "TEXT", "moisture_name"),
            ("SoilType", "TEXT", "soil_subtype_cd"), ("VegCover", "TEXT", "veg_cover_name"), ("PlantCommunity", "TEXT", "plant_comm_name"),
            ("ProtCategory", "TEXT", "prot_category_name"), ("ForestFunction", "TEXT", "forest_func_name"),
            ("ProtSite", "TEXT", "arod_prot_site_desc"), ("Cause", "TEXT", "cause_cd"), ("DamageDegree", "TEXT", "damage_degree"),
            ("ArodStoreysDesc", "TEXT", "arod_storey_desc"), ("StoreySpeciesDesc", "TEXT", "storey_species_desc"),
            ("ArodCuesDesc", "TEXT", "arod_cue_desc"), ("RegionCd", "TEXT", "region_cd"), ("InspectorateCd", "TEXT", "inspectorate_cd"),
            ("ForestDistrictCd", "TEXT", "forest_dist_cd"), ("ForestRangeCd", "TEXT", "forest_range_cd"),
            ("CompartmentCd", "TEXT", "compartment_cd"), ("SubareaCd", "TEXT", "subarea_cd"), ("SubareaGeom", "BLOB", null)
        };

        /// <summary>
        /// /drarotec/{MapService}/{RR}-{II}_{NAME}.mbtiles.zip or /drarotec/wydzielenia/{RR}-{II}_{NAME}.sqlite.zip,
        /// NAME being the inspectorate's name with upper-case Polish letters folded and spaces as "_".
        /// </summary>
        private static Reply Package(string path)
        {
            // A map's folder answers with the date of that map's newest data, which the app
            // compares with the dates of the extents it downloaded of it.
            if (Regex.IsMatch(path, "^/drarotec/[^/]+$") && FindService(path[10..], out _) != null)
                return new Reply(200, "text/plain", Array.Empty<byte>(), PackageDate);
            var match = Regex.Match(path, @"^/drarotec/([^/]+)/((\d\d)-(\d\d)_(.+)\.(mbtiles|sqlite))\.zip$");
            if (!match.Success)
                return NotFound;
            var (folder, region, inspectorate) = (match.Groups[1].Value, match.Groups[3].Value, match.Groups[4].Value);
            var tiles = match.Groups[6].Value == "mbtiles";
            var service = tiles ? FindService(folder, out _) : null;
            // Pairs: an upper-case Polish letter and its plain letter, then space and "_", as the app folds names.
            var unit = Data["units"].FirstOrDefault(f => (string)f.Attributes["_unit"] == "nadlesnictwo"
                && (string)f.Attributes["region_cd"] == region && (string)f.Attributes["inspectorate_cd"] == inspectorate
                && "ĄAĘEÓOŚSĆCŻZŹZŃNŁL _".Chunk(2).Aggregate((string)f.Attributes["inspectorate_name"], (n, p) => n.Replace(p[0], p[1]))
                == match.Groups[5].Value);
            if (unit == null || (tiles ? service == null : folder != "wydzielenia"))
                return NotFound;

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
            try
            {
                using (var db = new SQLiteConnection(file))
                {
                    if (tiles)
                        WriteTiles(db, unit.Geometry.EnvelopeInternal, service.Color, match.Groups[5].Value);
                    else
                        WriteSubareas(db, region, inspectorate);
                }
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry(match.Groups[2].Value).Open())
                    entry.Write(File.ReadAllBytes(file));
                return new Reply(200, "application/zip", zip.ToArray(), PackageDate);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Levels 6-13 over the extent, every tile the same placeholder picture.</summary>
        private static void WriteTiles(SQLiteConnection db, Envelope extent, uint color, string name)
        {
            var bounds = string.Join(",", LonLat(extent.MinX, extent.MinY).Concat(LonLat(extent.MaxX, extent.MaxY))
                .Select(v => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)));
            db.Execute("CREATE TABLE metadata (name TEXT, value TEXT)");
            db.Execute("CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)");
            db.Execute("CREATE UNIQUE INDEX tile_index ON tiles (zoom_level, tile_column, tile_row)");
            foreach (var (key, value) in new[] { ("name", name), ("type", "baselayer"), ("version", "1"), ("format", "png"),
                         ("minzoom", "6"), ("maxzoom", "13"), ("bounds", bounds) })
                db.Execute("INSERT INTO metadata VALUES (?, ?)", key, value);
            var png = Png(256, 256, color);
            db.RunInTransaction(() =>
            {
                for (var zoom = 6; zoom <= 13; zoom++)
                {
                    var size = 2 * Origin / Math.Pow(2, zoom);
                    // XYZ (OSM) order: row 0 at the top.
                    for (var column = (int)((extent.MinX + Origin) / size); column <= (int)((extent.MaxX + Origin) / size); column++)
                        for (var row = (int)((Origin - extent.MaxY) / size); row <= (int)((Origin - extent.MinY) / size); row++)
                            db.Execute("INSERT INTO tiles VALUES (?, ?, ?, ?)", zoom, column, row, png);
                }
            });
        }

        /// <summary>The LP subareas of the inspectorate, text trimmed as the app stores identify results.</summary>
        private static void WriteSubareas(SQLiteConnection db, string region, string inspectorate)
        {
            db.Execute($"CREATE TABLE {SubareasTable} ({string.Join(", ", SubareaColumns.Select(c => c.Column + " " + c.Type))})");
            var insert = $"INSERT INTO {SubareasTable} VALUES ({string.Join(", ", SubareaColumns.Select(_ => "?"))})";
            foreach (var feature in Data["subareas"].Where(f => (string)f.Attributes["_forest"] == "LP"
                         && (string)f.Attributes["region_cd"] == region && (string)f.Attributes["inspectorate_cd"] == inspectorate))
            {
                var a = feature.Attributes;
                db.Execute(insert, SubareaColumns.Select(c => c.Column switch
                {
                    "ExtentId" => 0,
                    "CompartmentAndSubarea" => Str(a["compartment_cd"]).Trim() + Str(a["subarea_cd"]).Trim(),
                    "SubareaGeom" => new GaiaGeoWriter().Write(new MultiPolygon(Parts(feature.Geometry).Cast<Polygon>().ToArray()) { SRID = 3857 }),
                    _ => c.Type == "TEXT" ? Str(a.GetOptionalValue(c.Attribute))?.Trim() : a.GetOptionalValue(c.Attribute)
                }).ToArray());
            }
        }
    }
}
