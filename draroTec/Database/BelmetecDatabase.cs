using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Model.DatabaseItems;
using draroTec.Model.OfflineData;
using draroTec.Model.Search;
using draroTec.Model.Shapefile;
using draroTec.Services;
using Mapsui;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json.Linq;
using SQLite;

namespace draroTec.Database
{
    /// <summary>
    /// The app's SQLite database. Methods that return no Task are synchronous, whatever their
    /// names say, because their callers use them so. Task methods run on worker threads and never
    /// need the UI thread, so callers may block on them with .Result.
    /// </summary>
    public class BelmetecDatabase
    {
        /// <summary>
        /// Read-only tables, filled on first start from the embedded SeedData.json.
        /// </summary>
        private static readonly Type[] SeedTables =
        {
            typeof(Region), typeof(Inspectorate), typeof(ForestDistrict), typeof(ForestRange), typeof(County),
            typeof(District), typeof(Municipality), typeof(BelmetecMap), typeof(BelmetecMapLayer), typeof(BelmetecIdentifyField)
        };

        /// <summary>
        /// The address levels of the downloaded subareas, from the top.
        /// </summary>
        private static readonly string[] AddressLevels =
            { "RegionCd", "InspectorateCd", "ForestDistrictCd", "ForestRangeCd", "CompartmentCd" };

        private const string ExtentSubareas = "BelmetecDownLoadedSubareasExtent";
        private const string InspectorateSubareas = "BelmetecDownLoadedSubareasInspectorate";

        private readonly SQLiteAsyncConnection _database;

        public BelmetecDatabase()
        {
            _database = new SQLiteAsyncConnection(Xamarin.Forms.DependencyService.Get<ISQLiteService>().GetPath("draroTec.db3"));
            Locked(c =>
            {
                c.CreateTables(CreateFlags.None, SeedTables.Concat(new[]
                {
                    typeof(BelmetecPoint), typeof(BelmetecPointPhoto), typeof(BelmetecRoute), typeof(BelmetecRoutePhoto),
                    typeof(BelmetecShp), typeof(BelmetecWmsService), typeof(BelmetecWmsServiceLayer), typeof(BelmetecMessage),
                    typeof(BelmetecDownloadedExtent), typeof(BelmetecDownloadedInspectorate),
                    typeof(BelmetecDownloadedExtentSubarea), typeof(BelmetecDownloadedInspectorateSubarea)
                }).ToArray());
                if (c.Table<Region>().Count() == 0)
                    c.RunInTransaction(() => Seed(c));
                return true;
            });
        }

        #region Points, routes and shapefiles

        public List<BelmetecPoint> GetPointsAsync() => Locked(c =>
        {
            var points = c.Table<BelmetecPoint>().ToList();
            var photos = c.Table<BelmetecPointPhoto>().ToList();
            points.ForEach(p => p.Photos = photos.Where(x => x.PointId == p.PointId).ToList());
            return points;
        });

        /// <summary>
        /// Saves the point and its photos; stored photos no longer in the list are deleted.
        /// </summary>
        public Task SavePointAsync(BelmetecPoint point) => _database.RunInTransactionAsync(c =>
        {
            Upsert(c, point);
            SaveChildren(c, point.Photos, nameof(BelmetecPointPhoto.PointId), point.PointId);
        });

        public Task DeletePointAsync(BelmetecPoint point) =>
            DeleteWithChildrenAsync(point, nameof(BelmetecPointPhoto), nameof(BelmetecPointPhoto.PointId), point.PointId);

        public List<BelmetecRoute> GetRoutesAsync() => Locked(c =>
        {
            var routes = c.Table<BelmetecRoute>().ToList();
            var photos = c.Table<BelmetecRoutePhoto>().ToList();
            routes.ForEach(r => r.Photos = photos.Where(x => x.RouteId == r.RouteId).ToList());
            return routes;
        });

        /// <summary>
        /// Saves the route with its points and colour, and its photos as SavePointAsync does.
        /// </summary>
        public Task SaveRouteAsync(BelmetecRoute route) => _database.RunInTransactionAsync(c =>
        {
            Upsert(c, route);
            SaveChildren(c, route.Photos, nameof(BelmetecRoutePhoto.RouteId), route.RouteId);
        });

        public Task DeleteRouteAsync(BelmetecRoute route) =>
            DeleteWithChildrenAsync(route, nameof(BelmetecRoutePhoto), nameof(BelmetecRoutePhoto.RouteId), route.RouteId);

        public ObservableCollection<BelmetecShp> GetShapefilesAsync() =>
            Locked(c => new ObservableCollection<BelmetecShp>(c.Table<BelmetecShp>().ToList()));

        /// <summary>
        /// Inserts a new shapefile and updates a stored one. A save that comes late for a deleted
        /// shapefile (its list row being unbound resets the label column) does not store it again.
        /// </summary>
        public Task SaveShpAsync(BelmetecShp shp) => _database.RunInTransactionAsync(c =>
        {
            if (shp.ShpId == 0) c.Insert(shp);
            else c.Update(shp);
        });

        public Task DeleteShpAsync(BelmetecShp shp) => _database.DeleteAsync(shp);

        #endregion

        #region WMS services and messages

        /// <summary>
        /// The services in their list order, each with its layers.
        /// </summary>
        public List<BelmetecWmsService> GetWmsServices() => Locked(c =>
        {
            var services = c.Table<BelmetecWmsService>().OrderBy(x => x.Order).ToList();
            var layers = c.Table<BelmetecWmsServiceLayer>().ToList();
            services.ForEach(s => s.Layers = layers.Where(x => x.WmsId == s.WmsId).ToList());
            return services;
        });

        public Task SaveWmsServiceAsync(BelmetecWmsService service) => _database.RunInTransactionAsync(c =>
        {
            Upsert(c, service);
            SaveChildren(c, service.Layers, nameof(BelmetecWmsServiceLayer.WmsId), service.WmsId);
        });

        public Task DeleteWmsServiceAsync(BelmetecWmsService service) =>
            DeleteWithChildrenAsync(service, nameof(BelmetecWmsServiceLayer), nameof(BelmetecWmsServiceLayer.WmsId), service.WmsId);

        /// <summary>
        /// Marks the server's messages: a message is seen once SaveMessageAsync has stored it.
        /// </summary>
        public List<BelmetecMessage> GetMessagesToShow(List<BelmetecMessage> messages)
        {
            var seen = Locked(c => c.QueryScalars<int>("SELECT MessageId FROM BelmetecMessage"));
            messages.ForEach(x => x.MessageSeen = seen.Contains(x.MessageId));
            return messages;
        }

        /// <summary>
        /// Stores the message as seen, once per MessageId.
        /// </summary>
        public Task SaveMessageAsync(BelmetecMessage message) => _database.RunInTransactionAsync(c =>
        {
            if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM BelmetecMessage WHERE MessageId = ?", message.MessageId) == 0)
                c.Insert(message);
        });

        #endregion

        #region Downloaded extents and inspectorates

        public Task<List<BelmetecDownloadedExtent>> GetDownloadedExtentsAsync() =>
            _database.Table<BelmetecDownloadedExtent>().ToListAsync();

        public Task<List<BelmetecDownloadedInspectorate>> GetDownloadedInspectoratesAsync() =>
            _database.Table<BelmetecDownloadedInspectorate>().ToListAsync();

        /// <summary>
        /// Saves the extent; a new one gets its ExtentId here.
        /// </summary>
        public Task SaveExtentAsync(BelmetecDownloadedExtent extent) => _database.RunInTransactionAsync(c => Upsert(c, extent));

        /// <summary>
        /// Saves the inspectorate. A new download of an inspectorate and map already stored
        /// replaces the stored row.
        /// </summary>
        public Task SaveInspectorateAsync(BelmetecDownloadedInspectorate inspectorate) => _database.RunInTransactionAsync(c =>
        {
            if (inspectorate.ExtentId == 0)
                inspectorate.ExtentId = c.ExecuteScalar<int>(
                    "SELECT ExtentId FROM BelmetecDownloadedInspectorate WHERE RegionCd = ? AND InspectorateCd = ? AND BelmetecMap = ?",
                    inspectorate.RegionCd, inspectorate.InspectorateCd, inspectorate.BelmetecMap);
            Upsert(c, inspectorate);
        });

        /// <summary>
        /// Deletes the extent and its subareas.
        /// </summary>
        public Task DeleteExtentAsync(BelmetecDownloadedExtent extent) =>
            DeleteWithChildrenAsync(extent, ExtentSubareas, nameof(BelmetecDownloadedSubarea.ExtentId), extent.ExtentId);

        /// <summary>
        /// Deletes the inspectorate; its subareas go with the last of its downloaded maps.
        /// </summary>
        public Task DeleteInspectorateAsync(BelmetecDownloadedInspectorate inspectorate) => _database.RunInTransactionAsync(c =>
        {
            c.Delete(inspectorate);
            c.Execute($"DELETE FROM {InspectorateSubareas} WHERE RegionCd = ? AND InspectorateCd = ? AND NOT EXISTS " +
                      "(SELECT 1 FROM BelmetecDownloadedInspectorate WHERE RegionCd = ? AND InspectorateCd = ?)",
                inspectorate.RegionCd, inspectorate.InspectorateCd, inspectorate.RegionCd, inspectorate.InspectorateCd);
        });

        public bool WereSubareasDownloaded(string regionCd, string inspectorateCd) => Locked(c => c.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM {InspectorateSubareas} WHERE RegionCd = ? AND InspectorateCd = ?", regionCd, inspectorateCd) > 0);

        /// <summary>
        /// Replaces the inspectorate's subareas with those of a downloaded package: an SQLite file
        /// holding a BelmetecDownLoadedSubareasInspectorate table of the same columns (its ExtentId
        /// is not read).
        /// </summary>
        public Task CopySubareas(string sqlitePath, BelmetecDownloadedInspectorate inspectorate) => _database.RunInTransactionAsync(c =>
        {
            List<BelmetecDownloadedInspectorateSubarea> subareas;
            using (var package = new SQLiteConnection(sqlitePath, SQLiteOpenFlags.ReadOnly))
                subareas = package.Table<BelmetecDownloadedInspectorateSubarea>().ToList();
            subareas.ForEach(x => x.ExtentId = inspectorate.ExtentId);
            c.Execute($"DELETE FROM {InspectorateSubareas} WHERE RegionCd = ? AND InspectorateCd = ?",
                inspectorate.RegionCd, inspectorate.InspectorateCd);
            c.InsertAll(subareas, false);
        });

        /// <summary>
        /// Stores the subareas of a downloaded extent, replacing those it had before.
        /// </summary>
        public Task SaveSubareasAsync<T>(List<T> subareas) where T : BelmetecDownloadedSubarea => _database.RunInTransactionAsync(c =>
        {
            foreach (var extentId in subareas.Select(x => x.ExtentId).Distinct())
                c.Execute($"DELETE FROM {c.GetMapping<T>().TableName} WHERE ExtentId = ?", extentId);
            c.InsertAll(subareas, false);
        });

        #endregion

        #region Offline search over the downloaded subareas

        public Task<List<Region>> GetRegionOfflineAsync() => GetOfflineAsync<Region>(ExtentSubareas, "RegionCd, RegionName");

        public Task<List<Region>> GetRegionOfflineInspAsync() => GetOfflineAsync<Region>(InspectorateSubareas, "RegionCd, RegionName");

        public Task<List<Inspectorate>> GetInspectorateOfflineAsync(string regionCd) =>
            GetOfflineAsync<Inspectorate>(ExtentSubareas, "InspectorateCd, InspectorateName", regionCd);

        public Task<List<Inspectorate>> GetInspectorateOfflineInspAsync(string regionCd) =>
            GetOfflineAsync<Inspectorate>(InspectorateSubareas, "InspectorateCd, InspectorateName", regionCd);

        public Task<List<ForestDistrict>> GetForestDistrictOfflineAsync(string regionCd, string inspectorateCd) =>
            GetOfflineAsync<ForestDistrict>(ExtentSubareas, "ForestDistrictCd, ForestDistrictName", regionCd, inspectorateCd);

        public Task<List<ForestDistrict>> GetForestDistrictOfflineInspAsync(string regionCd, string inspectorateCd) =>
            GetOfflineAsync<ForestDistrict>(InspectorateSubareas, "ForestDistrictCd, ForestDistrictName", regionCd, inspectorateCd);

        public Task<List<ForestRange>> GetForestRangeOfflineAsync(string regionCd, string inspectorateCd, string districtCd) =>
            GetOfflineAsync<ForestRange>(ExtentSubareas, "ForestRangeCd, ForestRangeName", regionCd, inspectorateCd, districtCd);

        public Task<List<ForestRange>> GetForestRangeOfflineInspAsync(string regionCd, string inspectorateCd, string districtCd) =>
            GetOfflineAsync<ForestRange>(InspectorateSubareas, "ForestRangeCd, ForestRangeName", regionCd, inspectorateCd, districtCd);

        public Task<List<Compartment>> GetCompartmentOfflineAsync(string regionCd, string inspectorateCd, string districtCd, string rangeCd) =>
            GetOfflineAsync<Compartment>(ExtentSubareas, "CompartmentCd", regionCd, inspectorateCd, districtCd, rangeCd);

        public Task<List<Compartment>> GetCompartmentOfflineInspAsync(string regionCd, string inspectorateCd, string districtCd, string rangeCd) =>
            GetOfflineAsync<Compartment>(InspectorateSubareas, "CompartmentCd", regionCd, inspectorateCd, districtCd, rangeCd);

        public Task<List<Subarea>> GetSubareaOfflineAsync(string regionCd, string inspectorateCd, string districtCd, string rangeCd, string compartmentCd) =>
            GetOfflineAsync<Subarea>(ExtentSubareas, "SubareaCd", regionCd, inspectorateCd, districtCd, rangeCd, compartmentCd);

        public Task<List<Subarea>> GetSubareaOfflineInspAsync(string regionCd, string inspectorateCd, string districtCd, string rangeCd, string compartmentCd) =>
            GetOfflineAsync<Subarea>(InspectorateSubareas, "SubareaCd", regionCd, inspectorateCd, districtCd, rangeCd, compartmentCd);

        /// <summary>
        /// The subareas whose forest address matches the LIKE pattern, wildcards included.
        /// </summary>
        public Task<List<BelmetecDownloadedExtentSubarea>> GetFoundAddressesAsync(string addressLike) =>
            _database.QueryAsync<BelmetecDownloadedExtentSubarea>($"SELECT * FROM {ExtentSubareas} WHERE AddressForest LIKE ?", addressLike);

        public Task<List<BelmetecDownloadedInspectorateSubarea>> GetFoundAddressesInspAsync(string addressLike) =>
            _database.QueryAsync<BelmetecDownloadedInspectorateSubarea>($"SELECT * FROM {InspectorateSubareas} WHERE AddressForest LIKE ?", addressLike);

        /// <summary>
        /// The geometry (EPSG:3857) of the downloaded subarea with this forest address.
        /// </summary>
        public MultiPolygon GetDownloadedSubarea(string address) => (MultiPolygon)new GaiaGeoReader().Read(Locked(c =>
            c.ExecuteScalar<byte[]>($"SELECT SubareaGeom FROM {ExtentSubareas} WHERE AddressForest = ? UNION ALL " +
                                    $"SELECT SubareaGeom FROM {InspectorateSubareas} WHERE AddressForest = ? LIMIT 1", address, address)));

        /// <summary>
        /// The downloaded subarea containing the tapped point (EPSG:3857), or null.
        /// </summary>
        public Task<BelmetecDownloadedSubarea> GetClickedDownloadedSubarea(MPoint point) => Task.Run(() => Locked(c =>
        {
            var tapped = new Point(point.X, point.Y);
            var reader = new GaiaGeoReader();
            bool Contains(BelmetecDownloadedSubarea x) => x.SubareaGeom != null && reader.Read(x.SubareaGeom).Contains(tapped);
            return c.DeferredQuery<BelmetecDownloadedExtentSubarea>($"SELECT * FROM {ExtentSubareas}").FirstOrDefault(Contains) ??
                   (BelmetecDownloadedSubarea)c.DeferredQuery<BelmetecDownloadedInspectorateSubarea>($"SELECT * FROM {InspectorateSubareas}").FirstOrDefault(Contains);
        }));

        #endregion

        #region Dictionaries and identify configuration

        public Task<List<Region>> GetRegionAsync() => _database.Table<Region>().ToListAsync();

        public Task<List<Inspectorate>> GetInspectorateAsync(string regionCd) =>
            _database.Table<Inspectorate>().Where(x => x.RegionCd == regionCd).ToListAsync();

        public Task<List<ForestDistrict>> GetForestDistrictAsync(string regionCd, string inspectorateCd) =>
            _database.Table<ForestDistrict>().Where(x => x.RegionCd == regionCd && x.InspectorateCd == inspectorateCd).ToListAsync();

        public Task<List<ForestRange>> GetForestRangeAsync(string regionCd, string inspectorateCd, string districtCd) =>
            _database.Table<ForestRange>().Where(x => x.RegionCd == regionCd && x.InspectorateCd == inspectorateCd && x.DistrictCd == districtCd).ToListAsync();

        /// <summary>
        /// The "98" objects, national parks included.
        /// </summary>
        public Task<List<Inspectorate>> GetObjectMgAsync() => GetInspectorateAsync("98");

        public Task<List<County>> GetCountyAsync() => _database.Table<County>().ToListAsync();

        /// <summary>
        /// The districts of a county given by its letter (the search lists' county code).
        /// </summary>
        public Task<List<District>> GetDistrictAsync(string countyLtr) => _database.QueryAsync<District>(
            "SELECT District.* FROM District JOIN County ON County.CountyCd = District.CountyCd WHERE County.CountryLtr = ?", countyLtr);

        public Task<List<Municipality>> GetMunicipalityAsync(string countyLtr, string districtCd) => _database.QueryAsync<Municipality>(
            "SELECT Municipality.* FROM Municipality JOIN County ON County.CountyCd = Municipality.CountyCd " +
            "WHERE County.CountryLtr = ? AND Municipality.DistrictCd = ?", countyLtr, districtCd);

        /// <summary>
        /// The identify maps in MapId order, with their layer names and fields (by Order). The
        /// thematic maps come first: IdentifyViewModel takes the first name contained in the map's
        /// address, and the administrative map's name "a" is contained in nearly any address.
        /// </summary>
        public IList<BelmetecMap> GetBelmetecIdentifyFieldsAsync() => Locked(c =>
        {
            var maps = c.Table<BelmetecMap>().OrderBy(x => x.MapId).ToList();
            var layers = c.Table<BelmetecMapLayer>().OrderBy(x => x.MapLayerId).ToList();
            var fields = c.Table<BelmetecIdentifyField>().OrderBy(x => x.Order).ToList();
            foreach (var map in maps)
            {
                map.MapLayersNames = layers.Where(x => x.MapId == map.MapId).Select(x => x.MapLayerName).ToList();
                map.IdentifyFields = fields.Where(x => x.MapId == map.MapId).ToList();
            }
            return maps;
        });

        #endregion

        #region Helpers

        private T Locked<T>(Func<SQLiteConnection, T> work)
        {
            var connection = _database.GetConnection();
            using (connection.Lock())
                return work(connection);
        }

        private static void Seed(SQLiteConnection c)
        {
            using (var reader = new StreamReader(typeof(BelmetecDatabase).Assembly.GetManifestResourceStream("draroTec.Database.SeedData.json")))
            {
                var seed = JObject.Parse(reader.ReadToEnd());
                foreach (var table in SeedTables)
                    c.InsertAll((IEnumerable)seed[table.Name].ToObject(typeof(List<>).MakeGenericType(table)), table, false);
            }
        }

        /// <summary>
        /// Updates a stored row, or inserts a new one, which sets the item's new id.
        /// </summary>
        private static void Upsert(SQLiteConnection c, object item)
        {
            if (c.Update(item) == 0)
                c.Insert(item);
        }

        /// <summary>
        /// Saves the children of one parent under its id and deletes its stored children that are
        /// no longer in the list.
        /// </summary>
        private static void SaveChildren<T>(SQLiteConnection c, IEnumerable<T> children, string parentColumn, int parentId)
        {
            var map = c.GetMapping<T>();
            var kept = new List<int>();
            foreach (var child in children)
            {
                map.FindColumn(parentColumn).SetValue(child, parentId);
                Upsert(c, child);
                kept.Add((int)map.PK.GetValue(child));
            }
            foreach (var id in c.QueryScalars<int>($"SELECT {map.PK.Name} FROM {map.TableName} WHERE {parentColumn} = ?", parentId).Except(kept))
                c.Delete<T>(id);
        }

        private Task DeleteWithChildrenAsync(object item, string childTable, string parentColumn, int parentId) =>
            _database.RunInTransactionAsync(c =>
            {
                c.Delete(item);
                c.Execute($"DELETE FROM {childTable} WHERE {parentColumn} = ?", parentId);
            });

        /// <summary>
        /// Distinct values of the columns among the downloaded subareas of one table, under the
        /// address levels given from the top, e.g. the ranges of region 17, inspectorate 02,
        /// district 1.
        /// </summary>
        private Task<List<T>> GetOfflineAsync<T>(string table, string columns, params string[] levels) where T : new()
        {
            var where = string.Concat(levels.Select((_, i) => (i == 0 ? " WHERE " : " AND ") + AddressLevels[i] + " = ?"));
            return _database.QueryAsync<T>($"SELECT DISTINCT {columns} FROM {table}{where}", levels.Cast<object>().ToArray());
        }

        #endregion
    }
}
