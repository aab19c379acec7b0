/*
 * Contract for search data. Synchronous methods return observable lists for a chain of cascading
 * pick lists, and asynchronous methods take a query string and return matching strings or items.
 * The cascade narrows one level at a time: each method takes the codes chosen at every level above
 * it, from region down to subarea.
 */
using draroTec.Model.Search;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace draroTec.Services.Search
{
    public interface ISearchService
    {
        /// <summary>
        /// Only these four levels and the select items take isOffline; the compartment and subarea
        /// lists below them do not.
        /// </summary>
        ObservableCollection<SearchListItemModel> GetRegion(Boolean isOffline);
        ObservableCollection<SearchListItemModel> GetInspectorate(Boolean isOffline, String regionCd);
        ObservableCollection<SearchListItemModel> GetForestDistrict(Boolean isOffline, String regionCd, String inspectorateCd);
        ObservableCollection<SearchListItemModel> GetForestRange(Boolean isOffline, String regionCd, String inspectorateCd, String districtCd);
        ObservableCollection<SearchListItemModel> GetCompartment(String regionCd, String inspectorateCd, String districtCd, String rangeCd);
        ObservableCollection<SearchListItemModel> GetSubarea(String regionCd, String inspectorateCd, String districtCd, String rangeCd, String compartmentCd);
        /// <summary>
        /// None of these four takes an offline flag. GetMunicipality is keyed by countyLtr, not by
        /// the countyCd that GetDistrictOw takes.
        /// </summary>
        ObservableCollection<SearchListItemModel> GetObjectMg();
        ObservableCollection<SearchListItemModel> GetCounty();
        ObservableCollection<SearchListItemModel> GetDistrictOw(String countyCd);
        ObservableCollection<SearchListItemModel> GetMunicipality(String countyLtr, String districtCd);
        ObservableCollection<SearchSelectItemModel> GetSearchSelectItems(Boolean isOffline);
        ObservableCollection<SearchAddressItemModel> GetSearchAddressItems(ForestType forestType);
        ObservableCollection<SearchAddressItemModel> GetSearchParcelItems();

        /// <summary>
        /// GetFoundAddresses is overloaded: one form takes only the partial text, the other a URI
        /// condition plus a forest type.
        /// </summary>
        Task<ObservableCollection<String>> GetFoundAddresses(String addressLike);
        /// <summary>
        /// These async overloads take a single URI condition string in place of separate level
        /// codes.
        /// </summary>
        Task<ObservableCollection<SearchListItemModel>> GetCompartment(String uriCondition);
        Task<ObservableCollection<SearchListItemModel>> GetSubarea(String uriCondition);
        /// <summary>
        /// These two take the same parameters: a URI condition and a field code and name.
        /// </summary>
        Task<ObservableCollection<SearchListItemModel>> GetDataForLNP(String uriCondition, String fieldCd, String fieldName);
        Task<ObservableCollection<SearchListItemModel>> GetDataForL98(String uriCondition, String fieldCd, String fieldName);
        Task<ObservableCollection<SearchListItemModel>> GetDataForParcel(String request, String result, String id);
        Task<ObservableCollection<String>> GetFoundAddresses(String uriCondition, ForestType forestType);
        Task<ObservableCollection<String>> GetFoundInspectorates(String uriCondition);
        Task<ObservableCollection<String>> GetFoundForestDistricts(String uriCondition);
        Task<ObservableCollection<String>> GetFoundRanges(String uriCondition);
        Task<ObservableCollection<String>> GetFoundCompartments(String uriCondition);
        Task<ObservableCollection<String>> GetFoundParcel(String id);
        Task<ObservableCollection<AddressObject>> GetObjectsByAddress(String address);
    }
}
