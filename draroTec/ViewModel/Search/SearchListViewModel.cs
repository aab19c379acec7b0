using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Model.Search;
using draroTec.Services.Search;
using Xamarin.Forms;

namespace draroTec.ViewModel.Search
{
    /// <summary>
    /// The choices of one address level, shown modally by SearchListPage. The lookup is chosen by
    /// forest type first and then by the level's position, because several levels of different
    /// forest types share one title (e.g. DISTRICT and DISTRICT98, MUNICIP and MUNICIP_PARCEL).
    /// </summary>
    public class SearchListViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// Code and name fields of the L98 and LNP layers, by level; the levels before the first
        /// field come from the dictionary tables.
        /// </summary>
        private static readonly (string Cd, string Name)[] Fields98 =
            { (null, null), ("forest_district_cd", ""), ("forest_range_cd", ""), ("owner_cat_nr", "owner_cat_name"), ("compartment_cd", ""), ("subarea_cd", "") };
        private static readonly (string Cd, string Name)[] FieldsLnp =
            { (null, null), (null, null), (null, null), ("community_cd", "community_name"), ("owner_cat_nr", "owner_cat_name"), ("compartment_cd", ""), ("subarea_cd", "") };

        /// <summary>
        /// Parcel service requests by level; each lists the units whose TERYT code starts with the
        /// code chosen one level up (all voivodeships for an empty id).
        /// </summary>
        private static readonly (string Request, string Result)[] ParcelRequests =
            { ("GetVoivodeshipById", "voivodeship"), ("GetCountyById", "county"), ("GetCommuneById", "commune"), ("GetRegionById", "region") };

        public INavigation Navigation;
        private readonly ISearchService _searchService;
        private ObservableCollection<SearchListItemModel> _searchList;
        private string _title;
        private bool _activity = true;
        private bool _noActivity;

        public ObservableCollection<SearchListItemModel> SearchList
        {
            get => _searchList;
            set
            {
                _searchList = value;
                OnPropertyChanged(nameof(SearchList));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// True while the list can be used; NoActivity is its complement and shows the spinner.
        /// </summary>
        public bool Activity
        {
            get => _activity;
            set
            {
                _activity = value;
                OnPropertyChanged(nameof(Activity));
            }
        }

        public bool NoActivity
        {
            get => _noActivity;
            set
            {
                _noActivity = value;
                OnPropertyChanged(nameof(NoActivity));
            }
        }

        public Command CancelCommand { get; set; }

        public SearchListViewModel(ISearchService searchService)
        {
            _searchService = searchService;
            CancelCommand = new Command(async () => await Navigation.PopModalAsync());
        }

        /// <summary>
        /// Title is set before the first await, so the page can read it as soon as this returns;
        /// addressList[i] is the code chosen at level i.
        /// </summary>
        public async Task SetSearchList(ForestType forestType, bool isOffline, string addressElement, List<string> addressList)
        {
            Title = addressElement;
            SearchList = new ObservableCollection<SearchListItemModel>();
            Activity = false;
            NoActivity = true;
            try
            {
                SearchList = await GetSearchList(forestType, isOffline, Array.IndexOf(GetLevelTitles(forestType), addressElement), addressList);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "Nie udało się pobrać elementów do listy " + addressElement);
            }

            NoActivity = false;
            Activity = true;
        }

        /// <summary>
        /// The level titles of each forest type in the order SearchService lists them; None gives
        /// the parcel units.
        /// </summary>
        internal static string[] GetLevelTitles(ForestType forestType)
        {
            var p = new AddressParts();
            switch (forestType)
            {
                case ForestType.LP:
                    return new[] { p.REGION, p.INSP, p.DISTRICT, p.RANGE, p.COMPART, p.SUBAREA };
                case ForestType.L98:
                    return new[] { p.OBJECT98, p.DISTRICT98, p.RANGE98, p.CATEG98, p.COMPART98, p.SUBAREA98 };
                case ForestType.LNP:
                    return new[] { p.COUNTY, p.DISTRICT_LNP, p.MUNICIP, p.COMMUN, p.CATEG, p.COMPART_LNP, p.SUBAREA_LNP };
                default:
                    return new[] { p.PROVINCE_PARCEL, p.COUNTY_PARCEL, p.MUNICIP_PARCEL, p.COMMUN_PARCEL };
            }
        }

        /// <summary>
        /// The filter of the online LP layer for levels 0 to level, e.g. level 1 gives
        /// region_cd='a'+and+inspectorate_cd='b'. That layer spells the district field forest_dist_cd.
        /// </summary>
        internal static string GetAddressForLPSearch(List<string> addressList, int level)
        {
            var fields = new[] { "region_cd", "inspectorate_cd", "forest_dist_cd", "forest_range_cd", "compartment_cd", "subarea_cd" };
            return string.Join("+and+", fields.Take(level + 1)
                .Select((field, i) => field + "='" + SearchAddressViewModel.EscapeConditionValue(addressList[i]) + "'"));
        }

        /// <summary>
        /// The synchronous lookups read the database with .Result, so they run off the UI thread.
        /// </summary>
        private async Task<ObservableCollection<SearchListItemModel>> GetSearchList(ForestType forestType, bool isOffline, int level, List<string> l)
        {
            switch (forestType)
            {
                case ForestType.LP:
                    switch (level)
                    {
                        case 0: return await Task.Run(() => _searchService.GetRegion(isOffline));
                        case 1: return await Task.Run(() => _searchService.GetInspectorate(isOffline, l[0]));
                        case 2: return await Task.Run(() => _searchService.GetForestDistrict(isOffline, l[0], l[1]));
                        case 3: return await Task.Run(() => _searchService.GetForestRange(isOffline, l[0], l[1], l[2]));
                        case 4:
                            return isOffline
                                ? await Task.Run(() => _searchService.GetCompartment(l[0], l[1], l[2], l[3]))
                                : await _searchService.GetCompartment(GetAddressForLPSearch(l, 3));
                        case 5:
                            return isOffline
                                ? await Task.Run(() => _searchService.GetSubarea(l[0], l[1], l[2], l[3], l[4]))
                                : await _searchService.GetSubarea(GetAddressForLPSearch(l, 4));
                    }
                    break;
                case ForestType.L98:
                    if (level == 0) return await Task.Run(() => _searchService.GetObjectMg());
                    return await _searchService.GetDataForL98(SearchAddressViewModel.GetAddressForL98Search(l, level - 1), Fields98[level].Cd, Fields98[level].Name);
                case ForestType.LNP:
                    switch (level)
                    {
                        case 0: return await Task.Run(() => _searchService.GetCounty());
                        case 1: return await Task.Run(() => _searchService.GetDistrictOw(l[0]));
                        case 2: return await Task.Run(() => _searchService.GetMunicipality(l[0], l[1]));
                    }
                    return await _searchService.GetDataForLNP(SearchAddressViewModel.GetAddressForLNPSearch(l, level - 1), FieldsLnp[level].Cd, FieldsLnp[level].Name);
                default:
                    return await _searchService.GetDataForParcel(ParcelRequests[level].Request, ParcelRequests[level].Result, level == 0 ? "" : l[level - 1]);
            }

            return new ObservableCollection<SearchListItemModel>();
        }
    }
}
