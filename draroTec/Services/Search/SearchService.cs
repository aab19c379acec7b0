/*
 * Builds the option lists and field layouts for a hierarchical forest-address search, reading from
 * the local database or from remote map-server queries. Local lookups, from region down to subarea
 * and from county down to municipality, block on App.Database tasks and put an empty-choice entry
 * first. In offline mode they merge two tables and drop repeated codes. Remote lookups build query
 * strings, send them through the one ArcGISRequests helper made in the constructor, and parse JSON
 * features or line-based text into SearchListItemModel or string lists. Each database or server
 * lookup swallows exceptions and returns whatever it had collected, so callers get an empty or
 * partial list instead of an error.
 */
using GeometryUtils;
using draroTec.Model.OfflineData;
using draroTec.Model.Search;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Region = draroTec.Model.Search.Region;

namespace draroTec.Services.Search
{
    /// <summary>
    /// One instance keeps the select-item and address-item collections as state, so every caller of
    /// the same instance shares them.
    /// </summary>
    public class SearchService : ISearchService
    {
        /// <summary>
        /// Not readonly, because the SearchSelectItems setter can swap it out. GetSearchSelectItems
        /// clears and refills whichever collection is assigned at that moment.
        /// </summary>
        private ObservableCollection<SearchSelectItemModel> _searchSelectItems = new ObservableCollection<SearchSelectItemModel>();
        /// <summary>
        /// Reused by GetSearchAddressItems: each call clears it in place, so a collection returned
        /// earlier changes contents as well.
        /// </summary>
        readonly ObservableCollection<SearchAddressItemModel> _searchAddressItems = new ObservableCollection<SearchAddressItemModel>();
        /// <summary>
        /// Every remote query below is a relative path handed to this helper. The base address is
        /// set once in the constructor.
        /// </summary>
        private readonly ArcGISRequests _arcGISRequests;
        /// <summary>
        /// Resolved through DependencyService when the type is first initialised. Only the JSON
        /// error handler in GetObjectsByAddress writes to it.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        public SearchService()
        {
            // All layer paths and parcel/address query strings used later are relative to this
            // base address.
            _arcGISRequests = new ArcGISRequests("https://mobile-mapserver.forestdata.example");
        }
        /// <summary>
        /// Returns regions as code/description pairs for a picker. Online reads one table sorted by
        /// name; offline merges two tables in their stored order, keeping the first entry seen for
        /// each code.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetRegion(bool isOffline)
        {
            // Created before the try so the catch can still return it. At minimum the caller
            // always gets the empty-choice entry.
            ObservableCollection<SearchListItemModel> regionList = new ObservableCollection<SearchListItemModel>();
            // The empty-choice entry has Code "" and the localised Empty text. It always sits at
            // index 0.
            regionList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                if (!isOffline)
                {
                    // .Result blocks the calling thread until the database task completes. A
                    // failure arrives wrapped in an AggregateException, which the bare catch below
                    // absorbs.
                    var dataResult = App.Database.GetRegionAsync().Result.OrderBy(x => x.RegionName);
                    foreach (Region el in dataResult)
                        regionList.Add(new SearchListItemModel()
                        {
                            Code = el.RegionCd,
                            Description = el.RegionName.Trim()
                        });
                }
                else
                {
                    // The first offline source wins any code collision with the second source.
                    List<Region> dataOffline = App.Database.GetRegionOfflineAsync().Result;
                    foreach (Region el in dataOffline)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.RegionCd,
                            Description = el.RegionName.Trim()
                        };
                        // Dedup is a linear scan by code over everything added so far, including
                        // the placeholder. A region whose RegionCd is "" is therefore never added,
                        // and a code found in both sources appears once, with the first source's
                        // name.
                        if (!regionList.Any(x => x.Code == el.RegionCd))
                            regionList.Add(item);
                    }
                    // The second offline source adds only codes that neither the placeholder nor
                    // the first source supplied.
                    List<Region> dataOfflineInsp = App.Database.GetRegionOfflineInspAsync().Result;
                    foreach (Region el in dataOfflineInsp)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.RegionCd,
                            Description = el.RegionName.Trim()
                        };
                        if (!regionList.Any(x => x.Code == el.RegionCd))
                            regionList.Add(item);
                    }
                }

                return regionList;
            }
            catch
            {
                // Any failure, including a null RegionName hitting Trim, ends the loop early. The
                // list built up to that point is returned, so a partial list looks like a complete
                // one.
                return regionList;
            }
        }
        /// <summary>
        /// Same shape as GetRegion, filtered by regionCd. Online rows are taken in database order
        /// with no sorting and no duplicate check.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetInspectorate(bool isOffline, string regionCd)
        {
            ObservableCollection<SearchListItemModel> inspectorateList = new ObservableCollection<SearchListItemModel>();
            inspectorateList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                if (!isOffline)
                {
                    // Unlike the offline branch, online rows are not checked for repeated codes.
                    List<Inspectorate> data = App.Database.GetInspectorateAsync(regionCd).Result;
                    foreach (Inspectorate el in data)
                        inspectorateList.Add(new SearchListItemModel()
                        {
                            Code = el.InspectorateCd,
                            Description = el.InspectorateName.Trim()
                        });
                }
                else
                {
                    // The offline merge works as in GetRegion: the first table's entry wins for a
                    // repeated InspectorateCd.
                    List<Inspectorate> dataOffline = App.Database.GetInspectorateOfflineAsync(regionCd).Result;
                    foreach (Inspectorate el in dataOffline)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.InspectorateCd,
                            Description = el.InspectorateName.Trim()
                        };
                        if (!inspectorateList.Any(x => x.Code == el.InspectorateCd))
                            inspectorateList.Add(item);
                    }
                    List<Inspectorate> dataOfflineInsp = App.Database.GetInspectorateOfflineInspAsync(regionCd).Result;
                    foreach (Inspectorate el in dataOfflineInsp)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.InspectorateCd,
                            Description = el.InspectorateName.Trim()
                        };
                        if (!inspectorateList.Any(x => x.Code == el.InspectorateCd))
                            inspectorateList.Add(item);
                    }
                }

                return inspectorateList;
            }
            catch
            {
                return inspectorateList;
            }
        }
        /// <summary>
        /// Returns forest districts for the chosen region and inspectorate. Online entries carry
        /// the trimmed name; offline entries carry only the code.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetForestDistrict(bool isOffline, string regionCd, string inspectorateCd)
        {
            ObservableCollection<SearchListItemModel> forestdistrictList = new ObservableCollection<SearchListItemModel>();
            forestdistrictList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                if (!isOffline)
                {
                    List<ForestDistrict> data = App.Database.GetForestDistrictAsync(regionCd, inspectorateCd).Result;
                    foreach (ForestDistrict el in data)
                        forestdistrictList.Add(new SearchListItemModel()
                        {
                            Code = el.ForestDistrictCd,
                            Description = el.ForestDistrictName.Trim()
                        });
                }
                else
                {
                    List<ForestDistrict> dataOffline = App.Database.GetForestDistrictOfflineAsync(regionCd, inspectorateCd).Result;
                    foreach (ForestDistrict el in dataOffline)
                    {
                        // Offline districts get an empty Description, so a picker bound to
                        // Description shows blank text for them.
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.ForestDistrictCd,
                            Description = ""
                        };
                        if (!forestdistrictList.Any(x => x.Code == el.ForestDistrictCd))
                            forestdistrictList.Add(item);
                    }
                    // The second offline table is merged with the same first-wins rule on
                    // ForestDistrictCd.
                    List<ForestDistrict> dataOfflineInsp = App.Database.GetForestDistrictOfflineInspAsync(regionCd, inspectorateCd).Result;
                    foreach (ForestDistrict el in dataOfflineInsp)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.ForestDistrictCd,
                            Description = ""
                        };
                        if (!forestdistrictList.Any(x => x.Code == el.ForestDistrictCd))
                            forestdistrictList.Add(item);
                    }
                }

                return forestdistrictList;
            }
            catch
            {
                return forestdistrictList;
            }
        }
        /// <summary>
        /// Returns forest ranges below the given region, inspectorate and district. The structure
        /// matches GetInspectorate, and names are trimmed in both modes.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetForestRange(bool isOffline, string regionCd, string inspectorateCd, string districtCd)
        {
            ObservableCollection<SearchListItemModel> forestrangeList = new ObservableCollection<SearchListItemModel>();
            forestrangeList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                if (!isOffline)
                {
                    List<ForestRange> data = App.Database.GetForestRangeAsync(regionCd, inspectorateCd, districtCd).Result;
                    foreach (ForestRange el in data)
                        forestrangeList.Add(new SearchListItemModel()
                        {
                            Code = el.ForestRangeCd,
                            Description = el.ForestRangeName.Trim()
                        });
                }
                else
                {
                    // A null ForestRangeName makes Trim throw. That stops the merge, and the catch
                    // returns the entries gathered so far.
                    List<ForestRange> dataOffline = App.Database.GetForestRangeOfflineAsync(regionCd, inspectorateCd, districtCd).Result;
                    foreach (ForestRange el in dataOffline)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.ForestRangeCd,
                            Description = el.ForestRangeName.Trim()
                        };
                        if (!forestrangeList.Any(x => x.Code == el.ForestRangeCd))
                            forestrangeList.Add(item);
                    }
                    List<ForestRange> dataOfflineInsp = App.Database.GetForestRangeOfflineInspAsync(regionCd, inspectorateCd, districtCd).Result;
                    foreach (ForestRange el in dataOfflineInsp)
                    {
                        SearchListItemModel item = new SearchListItemModel()
                        {
                            Code = el.ForestRangeCd,
                            Description = el.ForestRangeName.Trim()
                        };
                        if (!forestrangeList.Any(x => x.Code == el.ForestRangeCd))
                            forestrangeList.Add(item);
                    }
                }

                return forestrangeList;
            }
            catch
            {
                return forestrangeList;
            }
        }
        /// <summary>
        /// Has no online branch: it always merges the two offline compartment tables, first-wins on
        /// CompartmentCd, with empty descriptions.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetCompartment(string regionCd, string inspectorateCd, string districtCd, string rangeCd)
        {
            ObservableCollection<SearchListItemModel> compartmentList = new ObservableCollection<SearchListItemModel>();
            compartmentList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                List<Compartment> dataOffline = App.Database.GetCompartmentOfflineAsync(regionCd, inspectorateCd, districtCd, rangeCd).Result;
                foreach (Compartment el in dataOffline)
                {
                    SearchListItemModel item = new SearchListItemModel()
                    {
                        Code = el.CompartmentCd,
                        Description = ""
                    };
                    // Duplicates are dropped here, but codes are not trimmed, so "01" and "01 "
                    // count as different entries.
                    if (!compartmentList.Any(x => x.Code == el.CompartmentCd))
                        compartmentList.Add(item);
                }
                List<Compartment> dataOfflineInsp = App.Database.GetCompartmentOfflineInspAsync(regionCd, inspectorateCd, districtCd, rangeCd).Result;
                foreach (Compartment el in dataOfflineInsp)
                {
                    SearchListItemModel item = new SearchListItemModel()
                    {
                        Code = el.CompartmentCd,
                        Description = ""
                    };
                    if (!compartmentList.Any(x => x.Code == el.CompartmentCd))
                        compartmentList.Add(item);
                }

                return compartmentList;
            }
            catch
            {
                return compartmentList;
            }
        }
        /// <summary>
        /// Works like the synchronous GetCompartment one level deeper, keyed additionally by
        /// compartmentCd, and reads only offline tables.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetSubarea(string regionCd, string inspectorateCd, string districtCd, string rangeCd, string compartmentCd)
        {
            ObservableCollection<SearchListItemModel> subareaList = new ObservableCollection<SearchListItemModel>();
            subareaList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                List<Subarea> dataOffline = App.Database.GetSubareaOfflineAsync(regionCd, inspectorateCd, districtCd, rangeCd, compartmentCd).Result;
                foreach (Subarea el in dataOffline)
                {
                    SearchListItemModel item = new SearchListItemModel()
                    {
                        Code = el.SubareaCd,
                        Description = ""
                    };
                    if (!subareaList.Any(x => x.Code == el.SubareaCd))
                        subareaList.Add(item);
                }
                List<Subarea> dataOfflineInsp = App.Database.GetSubareaOfflineInspAsync(regionCd, inspectorateCd, districtCd, rangeCd, compartmentCd).Result;
                foreach (Subarea el in dataOfflineInsp)
                {
                    SearchListItemModel item = new SearchListItemModel()
                    {
                        Code = el.SubareaCd,
                        Description = ""
                    };
                    if (!subareaList.Any(x => x.Code == el.SubareaCd))
                        subareaList.Add(item);
                }

                return subareaList;
            }
            catch
            {
                return subareaList;
            }
        }
        /// <summary>
        /// Reads Inspectorate records from GetObjectMgAsync and maps
        /// InspectorateCd/InspectorateName to code/description. No filter or duplicate check is
        /// applied.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetObjectMg()
        {
            ObservableCollection<SearchListItemModel> objectMgList = new ObservableCollection<SearchListItemModel>();
            objectMgList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                List<Inspectorate> data = App.Database.GetObjectMgAsync().Result;
                foreach (Inspectorate el in data)
                    objectMgList.Add(new SearchListItemModel()
                    {
                        Code = el.InspectorateCd,
                        Description = el.InspectorateName.Trim()
                    });
                return objectMgList;
            }
            catch
            {
                return objectMgList;
            }
        }
        /// <summary>
        /// Code comes from the CountryLtr property and Description from the trimmed CountyName.
        /// This Code is the value later passed as countyLtr.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetCounty()
        {
            ObservableCollection<SearchListItemModel> countyList = new ObservableCollection<SearchListItemModel>();
            countyList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                List<County> data = App.Database.GetCountyAsync().Result;
                foreach (County el in data)
                    countyList.Add(new SearchListItemModel()
                    {
                        Code = el.CountryLtr,
                        Description = el.CountyName.Trim()
                    });
                return countyList;
            }
            catch
            {
                return countyList;
            }
        }
        /// <summary>
        /// Returns districts for one county, keyed by the countyLtr value taken from a GetCounty
        /// entry.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetDistrictOw(string countyLtr)
        {
            ObservableCollection<SearchListItemModel> districtList = new ObservableCollection<SearchListItemModel>();
            districtList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                List<District> data = App.Database.GetDistrictAsync(countyLtr).Result;
                foreach (District el in data)
                    districtList.Add(new SearchListItemModel()
                    {
                        Code = el.DistrictCd,
                        Description = el.DistrictName.Trim()
                    });
                return districtList;
            }
            catch
            {
                return districtList;
            }
        }
        /// <summary>
        /// Needs both the county value and the district code from the two previous levels. Rows are
        /// taken in database order.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetMunicipality(string countyLtr, string districtCd)
        {
            ObservableCollection<SearchListItemModel> municipalityList = new ObservableCollection<SearchListItemModel>();
            municipalityList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                List<Municipality> data = App.Database.GetMunicipalityAsync(countyLtr, districtCd).Result;
                foreach (Municipality el in data)
                    municipalityList.Add(new SearchListItemModel()
                    {
                        Code = el.MunicipalityCd,
                        Description = el.MunicipalityName.Trim()
                    });
                return municipalityList;
            }
            catch
            {
                return municipalityList;
            }
        }
        /// <summary>
        /// The try contains only the return, so the result is just the one-item list holding the
        /// empty-choice entry.
        /// </summary>
        public ObservableCollection<SearchListItemModel> GetProvinceParcel()
        {
            ObservableCollection<SearchListItemModel> provinceParcelList = new ObservableCollection<SearchListItemModel>();
            provinceParcelList.Add(new SearchListItemModel()
            {
                Code = "",
                Description = Resources.Localization.AppResources.Empty
            });
            try
            {
                return provinceParcelList;
            }
            catch
            {
                return provinceParcelList;
            }
        }
        /// <summary>
        /// Exposes the same field that GetSearchSelectItems refills. Assigning a new collection
        /// here redirects later refills to it.
        /// </summary>
        public ObservableCollection<SearchSelectItemModel> SearchSelectItems
        {
            get => _searchSelectItems;
            set => _searchSelectItems = value;
        }
        /// <summary>
        /// Builds the forest-type choices. LP is always selectable; the other two are enabled only
        /// when isOffline is false.
        /// </summary>
        public ObservableCollection<SearchSelectItemModel> GetSearchSelectItems(bool isOffline)
        {
            // Clearing in place raises collection-change notifications for anything bound to the
            // existing collection, rather than handing out a new instance.
            _searchSelectItems.Clear();
            _searchSelectItems.Add(new SearchSelectItemModel { Text = Resources.Localization.AppResources.LP, ForestType = ForestType.LP, IsEnabled = true });
            // IsEnabled is the negation of isOffline. With isOffline true, only the LP entry stays
            // enabled.
            _searchSelectItems.Add(new SearchSelectItemModel { Text = Resources.Localization.AppResources._98, ForestType = ForestType.L98, IsEnabled = !isOffline });
            _searchSelectItems.Add(new SearchSelectItemModel { Text = Resources.Localization.AppResources.LNP, ForestType = ForestType.LNP, IsEnabled = !isOffline });
            return _searchSelectItems;
        }
        /// <summary>
        /// Refills the shared address-field list with the ordered levels for the chosen forest
        /// type. LP and L98 produce six fields, LNP seven; the titles come from AddressParts.
        /// </summary>
        public ObservableCollection<SearchAddressItemModel> GetSearchAddressItems(ForestType forestType)
        {
            // Cleared before the switch, so an unmatched forestType leaves the shared collection
            // empty.
            _searchAddressItems.Clear();
            // A fresh AddressParts is created per call only to read the title properties for each
            // level.
            AddressParts searchAddressParts = new AddressParts();
            switch (forestType)
            {
                case ForestType.LP:
                    // Only the first level starts enabled, and each field starts with empty Text
                    // and OldText. Enabling the next levels is left to whoever consumes these
                    // items.
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.REGION, OldText = "", Text = "", IsEnabled = true });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.INSP, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.DISTRICT, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.RANGE, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COMPART, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.SUBAREA, OldText = "", Text = "", IsEnabled = false });
                    return _searchAddressItems;
                case ForestType.L98:
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.OBJECT98, OldText = "", Text = "", IsEnabled = true });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.DISTRICT98, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.RANGE98, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.CATEG98, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COMPART98, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.SUBAREA98, OldText = "", Text = "", IsEnabled = false });
                    return _searchAddressItems;
                case ForestType.LNP:
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COUNTY, OldText = "", Text = "", IsEnabled = true });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.DISTRICT_LNP, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.MUNICIP, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COMMUN, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.CATEG, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COMPART_LNP, OldText = "", Text = "", IsEnabled = false });
                    _searchAddressItems.Add(new SearchAddressItemModel { Title = searchAddressParts.SUBAREA_LNP, OldText = "", Text = "", IsEnabled = false });
                    return _searchAddressItems;
                // Any other ForestType value returns the already-cleared collection with no
                // fields.
                default:
                    return _searchAddressItems;
            }
        }
        /// <summary>
        /// Unlike GetSearchAddressItems, this returns a new collection each call with four parcel
        /// levels, only the first of them enabled.
        /// </summary>
        public ObservableCollection<SearchAddressItemModel> GetSearchParcelItems()
        {
            ObservableCollection<SearchAddressItemModel> parcelItems = new ObservableCollection<SearchAddressItemModel>();
            AddressParts searchAddressParts = new AddressParts();
            parcelItems.Add(new SearchAddressItemModel { Title = searchAddressParts.PROVINCE_PARCEL, OldText = "", Text = "", IsEnabled = true });
            parcelItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COUNTY_PARCEL, OldText = "", Text = "", IsEnabled = false });
            parcelItems.Add(new SearchAddressItemModel { Title = searchAddressParts.MUNICIP_PARCEL, OldText = "", Text = "", IsEnabled = false });
            parcelItems.Add(new SearchAddressItemModel { Title = searchAddressParts.COMMUN_PARCEL, OldText = "", Text = "", IsEnabled = false });
            return parcelItems;
        }
        /// <summary>
        /// Online overload: it asks the forest layer for distinct compartment_cd values matching
        /// uriCondition, sorted by that field on the server.
        /// </summary>
        public async Task<ObservableCollection<SearchListItemModel>> GetCompartment(string uriCondition)
        {
            ObservableCollection<SearchListItemModel> compartmentList = new ObservableCollection<SearchListItemModel>();
            // uriCondition is inserted verbatim after where=. The caller must supply a complete,
            // already formatted condition. outFields and orderByFields both name compartment_cd.
            var uri = "/query?where=" + uriCondition + "&outFields=compartment_cd" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&orderByFields=compartment_cd&returnZ=false&returnM=false" +
              "&returnDistinctValues=true&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringAsync("/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer/0" + uri);
                // When the helper returns null, the method returns an empty list without the
                // placeholder. Callers may then get zero entries here, where the synchronous
                // lookups return at least one.
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    // If the response has no features key, the cast yields null and array.Count
                    // throws. The catch then returns the empty list.
                    JArray array = (JArray)result["features"];
                    var count = array.Count;
                    compartmentList.Add(new SearchListItemModel()
                    {
                        Code = "",
                        Description = Resources.Localization.AppResources.Empty
                    });
                    for (var i = 0; i < count; i++)
                    {
                        // A null compartment_cd makes Trim throw, so only the items read before
                        // that feature are returned.
                        string compartmentCd = (string)result["features"][i]["attributes"]["compartment_cd"];
                        compartmentList.Add(new SearchListItemModel()
                        {
                            Code = compartmentCd.Trim(),
                            Description = ""
                        });
                    }

                }
                return compartmentList;
            }
            catch
            {
                return compartmentList;
            }
        }
        /// <summary>
        /// Same flow as the async GetCompartment, but it reads distinct subarea_cd values instead.
        /// </summary>
        public async Task<ObservableCollection<SearchListItemModel>> GetSubarea(string uriCondition)
        {
            ObservableCollection<SearchListItemModel> subareaList = new ObservableCollection<SearchListItemModel>();
            var uri = "/query?where=" + uriCondition + "&outFields=subarea_cd" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&orderByFields=subarea_cd&returnZ=false&returnM=false" +
              "&returnDistinctValues=true&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringAsync("/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer/0" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    var count = array.Count;
                    subareaList.Add(new SearchListItemModel()
                    {
                        Code = "",
                        Description = Resources.Localization.AppResources.Empty
                    });
                    for (var i = 0; i < count; i++)
                    {
                        string subareaCd = (string)result["features"][i]["attributes"]["subarea_cd"];
                        subareaList.Add(new SearchListItemModel()
                        {
                            Code = subareaCd.Trim(),
                            Description = ""
                        });
                    }

                }
                return subareaList;
            }
            catch
            {
                return subareaList;
            }
        }
        /// <summary>
        /// Generic lookup against the LNP layer. It returns distinct fieldCd values, optionally
        /// paired with fieldName, sorted by fieldCd, and places the placeholder first once a
        /// response arrives.
        /// </summary>
        public async Task<ObservableCollection<SearchListItemModel>> GetDataForLNP(string uriCondition, string fieldCd, string fieldName)
        {
            ObservableCollection<SearchListItemModel> list = new ObservableCollection<SearchListItemModel>();
            // With fieldCd "a_cd" and fieldName "a_name" this requests outFields=a_cd,a_name. With
            // fieldName "", only a_cd is requested, and Description stays empty.
            var uri = "/query?where=" + uriCondition + "&outFields=" + (fieldName != "" ? fieldCd + "," + fieldName : fieldCd) +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&orderByFields=" + fieldCd + "&returnZ=false&returnM=false" +
              "&returnDistinctValues=true&returnExtentsOnly=false&f=pjson";

            try
            {
                // This request goes through GetStringFormPostAsync instead of GetStringAsync. The
                // rest of the handling matches the other JSON lookups.
                var content = await _arcGISRequests.GetStringFormPostAsync("/arcgis/rest/services/Mobile/Opis_taksacyjny_lnp_draroTec/MapServer/0" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    var count = array.Count;
                    list.Add(new SearchListItemModel()
                    {
                        Code = "",
                        Description = Resources.Localization.AppResources.Empty
                    });
                    for (var i = 0; i < count; i++)
                    {
                        string valueCd = (string)result["features"][i]["attributes"][fieldCd];
                        string valueName = "";
                        // fieldName is compared with "" only. Passing null reads a null-named
                        // attribute, which yields a null token, and Trim on the null string then
                        // throws.
                        if (fieldName != "")
                            valueName = (string)result["features"][i]["attributes"][fieldName];
                        list.Add(new SearchListItemModel()
                        {
                            Code = valueCd.Trim(),
                            Description = valueName.Trim()
                        });
                    }

                }
                return list;
            }
            catch
            {
                return list;
            }
        }
        /// <summary>
        /// Identical to GetDataForLNP except that it queries the L98 layer path.
        /// </summary>
        public async Task<ObservableCollection<SearchListItemModel>> GetDataForL98(string uriCondition, string fieldCd, string fieldName)
        {
            ObservableCollection<SearchListItemModel> list = new ObservableCollection<SearchListItemModel>();
            var uri = "/query?where=" + uriCondition + "&outFields=" + (fieldName != "" ? fieldCd + "," + fieldName : fieldCd) +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&orderByFields=" + fieldCd + "&returnZ=false&returnM=false" +
              "&returnDistinctValues=true&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringFormPostAsync("/arcgis/rest/services/Mobile/Opis_taksacyjny_98_draroTec/MapServer/0" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    var count = array.Count;
                    list.Add(new SearchListItemModel()
                    {
                        Code = "",
                        Description = Resources.Localization.AppResources.Empty
                    });
                    for (var i = 0; i < count; i++)
                    {
                        string valueCd = (string)result["features"][i]["attributes"][fieldCd];
                        string valueName = "";
                        if (fieldName != "")
                            valueName = (string)result["features"][i]["attributes"][fieldName];
                        list.Add(new SearchListItemModel()
                        {
                            Code = valueCd.Trim(),
                            Description = valueName.Trim()
                        });
                    }

                }
                return list;
            }
            catch
            {
                return list;
            }
        }
        /// <summary>
        /// Queries the parcel endpoint and parses plain text: one record per line, as
        /// description|code.
        /// </summary>
        public async Task<ObservableCollection<SearchListItemModel>> GetDataForParcel(string request, string result, string id)
        {
            ObservableCollection<SearchListItemModel> list = new ObservableCollection<SearchListItemModel>();

            // The result list gets ",teryt" appended. For request "A", result "b" and id "7" the
            // query is "?request=A&result=b,teryt&id=7".
            var uri = "?request=" + request + "&result=" + result + ",teryt&id=" + id;


            try
            {
                var content = await _arcGISRequests.GetStringForParcelAsync(uri);
                if (content != null)
                {
                    // Splitting on '\n' leaves any '\r' at line ends; the Trim calls below remove
                    // it.
                    string[] contents = content.Split('\n');
                    var count = contents.Length;
                    list.Add(new SearchListItemModel()
                    {
                        Code = "",
                        Description = Resources.Localization.AppResources.Empty
                    });
                    for (var i = 0; i < count; i++)
                    {
                        string[] item = contents[i].Split('|');
                        // Only lines with exactly one '|' are kept. "Name|1234" gives Code "1234"
                        // and Description "Name"; blank lines or lines with extra separators are
                        // skipped.
                        if (item.Length == 2)
                            list.Add(new SearchListItemModel()
                            {
                                Code = item[1].Trim(),
                                Description = item[0].Trim()
                            });
                    }
                }
                return list;
            }
            catch
            {
                return list;
            }
        }
        /// <summary>
        /// Offline address search: collects AddressForest values matching addressLike from two
        /// local tables. Exceptions are swallowed and whatever was gathered is returned.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundAddresses(string addressLike)
        {
            List<string> addressesList = new List<string>();
            try
            {
                // Unlike the sync lookups, this awaits the database task instead of blocking on
                // .Result.
                List<BelmetecDownloadedExtentSubarea> dataOffline = await App.Database.GetFoundAddressesAsync(addressLike);
                // Values from the first table are added without a duplicate check, so repeats
                // inside it survive.
                foreach (BelmetecDownloadedExtentSubarea item in dataOffline)
                    addressesList.Add(item.AddressForest.Trim());
                List<BelmetecDownloadedInspectorateSubarea> dataOfflineInsp = await App.Database.GetFoundAddressesInspAsync(addressLike);
                foreach (BelmetecDownloadedInspectorateSubarea item in dataOfflineInsp)
                    if (!addressesList.Contains(item.AddressForest.Trim())) 
                        addressesList.Add(item.AddressForest.Trim());
            }
            catch
            {

            }

            // A new collection is built from the list, so there is no placeholder and no shared
            // state.
            return new ObservableCollection<string>(addressesList);
        }
        /// <summary>
        /// Online address search: returns every adress_forest value matching uriCondition, sorted,
        /// with duplicates kept because returnDistinctValues is false.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundAddresses(string uriCondition, ForestType forestType)
        {
            ObservableCollection<string> addressesList = new ObservableCollection<string>();
            var uri = "/query?where=" + uriCondition + "&outFields=adress_forest" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&orderByFields=adress_forest&returnZ=false&returnM=false" +
              "&returnDistinctValues=false&returnExtentsOnly=false&f=pjson";
            // LP and any unmatched ForestType use this default layer; only L98 and LNP switch to
            // their own layers.
            string mapServerLayer = "/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer/0";
            if (forestType == ForestType.L98)
                mapServerLayer = "/arcgis/rest/services/Mobile/Opis_taksacyjny_98_draroTec/MapServer/0";
            if (forestType == ForestType.LNP)
                mapServerLayer = "/arcgis/rest/services/Mobile/Opis_taksacyjny_lnp_draroTec/MapServer/0";

            try
            {
                var content = await _arcGISRequests.GetStringAsync(mapServerLayer + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    // A missing features array gives an empty result instead of an exception.
                    if (array != null)
                    {
                        var count = array.Count;
                        for (var i = 0; i < count; i++)
                        {
                            string addressForest = (string)result["features"][i]["attributes"]["adress_forest"];
                            // Values are added untrimmed and may be null if the attribute is
                            // absent.
                            addressesList.Add(addressForest);
                        }
                    }
                }
                return addressesList;
            }
            catch
            {
                return addressesList;
            }

        }
        /// <summary>
        /// Queries layer 10 of the base map service and returns one "region-inspectorate" string
        /// per feature, sorted by inspectorate_cd and not deduplicated.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundInspectorates(string uriCondition)
        {
            ObservableCollection<string> addressesList = new ObservableCollection<string>();
            var uri = "/query?where=" + uriCondition + "&outFields=region_cd,inspectorate_cd" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&orderByFields=inspectorate_cd&returnZ=false&returnM=false" +
              "&returnDistinctValues=false&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringAsync("/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/10" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    if (array != null)
                    {
                        var count = array.Count;
                        for (var i = 0; i < count; i++)
                        {
                            string reg = (string)result["features"][i]["attributes"]["region_cd"];
                            string ins = (string)result["features"][i]["attributes"]["inspectorate_cd"];
                            // For region_cd "12" and inspectorate_cd "34" this adds "12-34". A
                            // null part concatenates as empty, giving "-34" or "12-".
                            addressesList.Add(reg + "-" + ins);
                        }
                    }
                }
                return addressesList;
            }
            catch
            {
                return addressesList;
            }
        }
        /// <summary>
        /// Finds the first layer-12 feature whose adress_forest matches the like pattern and
        /// returns its first 7 characters as a single-item list.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundForestDistricts(string uriCondition)
        {
            ObservableCollection<string> addressesList = new ObservableCollection<string>();
            // Single quotes are doubled so the value stays inside the quoted literal: "O'k%"
            // becomes 'O''k%'. A null uriCondition becomes an empty pattern ''.
            var uri = "/query?where=adress_forest+like+'" + uriCondition?.Replace("'", "''") + "'&outFields=adress_forest" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false" +
              "&returnDistinctValues=false&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringAsync("/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/12" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    if (array != null)
                    {
                        var count = array.Count;
                        // Only the first feature is used. With no orderByFields, which feature
                        // comes first is decided by the server.
                        if (count > 0)
                        {
                            string addressForest = (string)result["features"][0]["attributes"]["adress_forest"];
                            // A value shorter than 7 characters makes Substring throw, and the
                            // catch returns an empty list.
                            addressesList.Add(addressForest.Substring(0, 7));
                        }
                    }
                }
                return addressesList;
            }
            catch
            {
                return addressesList;
            }
        }
        /// <summary>
        /// Same as GetFoundForestDistricts on layer 12, but it keeps the first 10 characters of the
        /// match.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundRanges(string uriCondition)
        {
            ObservableCollection<string> addressesList = new ObservableCollection<string>();
            var uri = "/query?where=adress_forest+like+'" + uriCondition?.Replace("'", "''") + "'&outFields=adress_forest" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false" +
              "&returnDistinctValues=false&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringAsync("/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/12" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    if (array != null)
                    {
                        var count = array.Count;
                        if (count > 0)
                        {
                            string addressForest = (string)result["features"][0]["attributes"]["adress_forest"];
                            addressesList.Add(addressForest.Substring(0, 10));
                        }
                    }
                }
                return addressesList;
            }
            catch
            {
                return addressesList;
            }
        }
        /// <summary>
        /// Same pattern on layer 13, keeping the first 17 characters of the first match.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundCompartments(string uriCondition)
        {
            ObservableCollection<string> addressesList = new ObservableCollection<string>();
            var uri = "/query?where=adress_forest+like+'" + uriCondition?.Replace("'", "''") + "'&outFields=adress_forest" +
              "&returnGeometry=false&returnIdsOnly=false&returnCountOnly=false&returnZ=false&returnM=false" +
              "&returnDistinctValues=false&returnExtentsOnly=false&f=pjson";

            try
            {
                var content = await _arcGISRequests.GetStringAsync("/arcgis/rest/services/Mobile/Mapa_podstawowa_draroTec/MapServer/13" + uri);
                if (content != null)
                {
                    JObject result = JObject.Parse(content);
                    JArray array = (JArray)result["features"];
                    if (array != null)
                    {
                        var count = array.Count;
                        if (count > 0)
                        {
                            string addressForest = (string)result["features"][0]["attributes"]["adress_forest"];
                            addressesList.Add(addressForest.Substring(0, 17));
                        }
                    }
                }
                return addressesList;
            }
            catch
            {
                return addressesList;
            }
        }
        /// <summary>
        /// Looks up parcels by id on the parcel endpoint and returns each non-trivial response
        /// line, trimmed.
        /// </summary>
        public async Task<ObservableCollection<string>> GetFoundParcel(string id)
        {
            ObservableCollection<string> parcelList = new ObservableCollection<string>();
            string uri = "?request=GetParcelById&result=teryt&id=" + id;

            try
            {
                var content = await _arcGISRequests.GetStringForParcelAsync(uri);
                if (content != null)
                {
                    string[] contents = content.Split('\n');
                    var count = contents.Length;
                    // A response whose first line starts with "-1" is treated as no result and
                    // yields an empty list.
                    if ((count > 0) && (contents[0].StartsWith("-1")))
                    {
                        return parcelList;
                    }
                    for (var i = 0; i < count; i++)
                    {
                        // Lines of length 0 or 1, such as a lone '\r' from CRLF endings, are
                        // skipped before trimming.
                        if (contents[i].Length > 1)
                            parcelList.Add(contents[i].Trim());
                    }
                }
                return parcelList;
            }
            catch
            {
                return parcelList;
            }

        }
        /// <summary>
        /// Resolves a free-text address through the address endpoint and deserialises each entry
        /// under results into an AddressObject.
        /// </summary>
        public async Task<ObservableCollection<AddressObject>> GetObjectsByAddress(string address)
        {
            ObservableCollection<AddressObject> objectsByAddress = new ObservableCollection<AddressObject>();
            // The address is appended as given, with no encoding in this method. Spaces or '&' in
            // it reach the query string unchanged.
            var uri = "?request=GetAddress&srid=4326&address=" + address;

            try
            {
                var jsonString = await _arcGISRequests.GetPointForAddressAsync(uri);
                if (jsonString != null)
                {
                    JsonSerializer serializer = new JsonSerializer();
                    // The handler only logs. It does not set ErrorContext.Handled, so a
                    // deserialisation error still throws and ends up in the catch below.
                    serializer.Error += delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
                    {
                        Logger.Error(args.ErrorContext.Error);
                    };
                    var jToken = JObject.Parse(jsonString);
                    JToken results = jToken["results"];
                    // A missing results key makes results null and the foreach throw, which
                    // returns the empty list. Only JProperty children are used, so results must be
                    // a JSON object whose property values are address objects.
                    foreach (var result in results)
                    {
                        if (result is JProperty p)
                        {
                            var value = p.Value;
                            // Each property value is read through a JTokenReader, so every entry
                            // is deserialised independently of its property name.
                            objectsByAddress.Add((AddressObject)serializer.Deserialize(new JTokenReader(value), typeof(AddressObject)));
                        }
                    }
                }
                return objectsByAddress;
            }
            catch
            {
                return objectsByAddress;
            }
        }
    }
}
