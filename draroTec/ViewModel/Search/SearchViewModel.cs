using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using draroTec.Model.Search;
using draroTec.Resources.Localization;
using draroTec.Services.Search;
using draroTec.Services.Utilities;
using Mapsui;
using NetTopologySuite.Geometries;
using Xamarin.Forms;

namespace draroTec.ViewModel.Search
{
    /// <summary>
    /// Lists the forest addresses found for the levels chosen on SearchAddressPage and shows the
    /// picked one on the map. Online LP searches stop at the deepest chosen level and list units
    /// (inspectorate "RR-II", district, range or compartment prefixes); the others list subareas.
    /// </summary>
    public class SearchViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        public INavigation Navigation;
        private readonly ISearchService _searchService;
        private readonly IGeometryHelpersService _geometryHelpersService;
        private bool _isOffline;
        private ForestType _forestType;
        private int _level;
        private ObservableCollection<string> _addresses;
        private string _selectedAddress;
        private bool _activity = true;
        private bool _noActivity;

        public ObservableCollection<string> Addresses
        {
            get => _addresses;
            set
            {
                _addresses = value;
                OnPropertyChanged(nameof(Addresses));
            }
        }

        public string SelectedAddress
        {
            get => _selectedAddress;
            set
            {
                _selectedAddress = value;
                OnPropertyChanged(nameof(SelectedAddress));
                OnPropertyChanged(nameof(IsAddressSelected));
            }
        }

        public bool IsAddressSelected => SelectedAddress != null;

        /// <summary>
        /// True while the page can be used; NoActivity is its complement and shows the spinner.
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

        public Command ShowOnMapClicked { get; set; }

        public SearchViewModel(ISearchService searchService, IGeometryHelpersService geometryHelpersService)
        {
            _searchService = searchService;
            _geometryHelpersService = geometryHelpersService;
            ShowOnMapClicked = new Command(async () => await ShowOnMap());
        }

        /// <summary>
        /// addressList holds the code of every level in order; the title names the level to search
        /// at (SearchAddressViewModel remembers the deepest one with a value).
        /// </summary>
        public async void SetSearchedArodesList(bool isOffline, List<string> addressList, ForestType forestType, string searchAddressTitleSelectedItem)
        {
            _isOffline = isOffline;
            _forestType = forestType;
            _level = Array.IndexOf(SearchListViewModel.GetLevelTitles(forestType), searchAddressTitleSelectedItem);
            Addresses = new ObservableCollection<string>();
            SelectedAddress = null;
            Activity = false;
            NoActivity = true;
            try
            {
                Addresses = await GetAddresses(addressList);
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }

            NoActivity = false;
            Activity = true;
        }

        private async Task<ObservableCollection<string>> GetAddresses(List<string> l)
        {
            switch (_forestType)
            {
                case ForestType.LP:
                    // Codes are padded to their widths as in SearchAddressViewModel.SetSearchAddress.
                    var address = string.Join("-", l[0].PadRight(2), l[1].PadRight(2), l[2].PadRight(1), l[3].PadRight(2), l[4].PadRight(6), l[5]);
                    // Offline data holds subareas only; their addresses are stored trimmed.
                    if (_isOffline)
                        return await _searchService.GetFoundAddresses(_level == 5 ? address : address.Substring(0, 18) + "%");
                    // The district, range and compartment prefixes of "RR-II-D-LL-CCCCCC-SSSS" are 7, 10
                    // and 17 characters long.
                    switch (_level)
                    {
                        case 1: return await _searchService.GetFoundInspectorates(SearchListViewModel.GetAddressForLPSearch(l, 1));
                        case 2: return await _searchService.GetFoundForestDistricts(address.Substring(0, 7) + "%");
                        case 3: return await _searchService.GetFoundRanges(address.Substring(0, 10) + "%");
                        case 4: return await _searchService.GetFoundCompartments(address.Substring(0, 17) + "%");
                    }
                    return await _searchService.GetFoundAddresses(SearchListViewModel.GetAddressForLPSearch(l, _level), _forestType);
                case ForestType.L98:
                    return await _searchService.GetFoundAddresses(SearchAddressViewModel.GetAddressForL98Search(l, _level), _forestType);
                default:
                    return await _searchService.GetFoundAddresses(SearchAddressViewModel.GetAddressForLNPSearch(l, _level), _forestType);
            }
        }

        /// <summary>
        /// Outlines the picked unit or subarea, zooms to it and goes back to the map.
        /// </summary>
        private async Task ShowOnMap()
        {
            try
            {
                Geometry geometry;
                if (_isOffline || _forestType != ForestType.LP || _level == 5)
                    geometry = await _geometryHelpersService.GetSubareaGeometry(SelectedAddress, _isOffline, _forestType);
                else if (_level == 1)
                    geometry = await _geometryHelpersService.GetInspectorateGeometry(SelectedAddress);
                else if (_level == 4)
                    geometry = await _geometryHelpersService.GetCompartmentGeometry(SelectedAddress);
                else
                    geometry = await _geometryHelpersService.GetRangeGeometry(SelectedAddress);

                if (geometry == null)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.GeometryError, "OK");
                    return;
                }

                _geometryHelpersService.AddSubareaGraphicToMap(geometry);
                var envelope = geometry.EnvelopeInternal;
                App.Locator.Map.MapStateViewModel.NavigateToBoundingBox(new MRect(envelope.MinX, envelope.MinY, envelope.MaxX, envelope.MaxY));
                await Navigation.PopToRootAsync();
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }
    }
}
