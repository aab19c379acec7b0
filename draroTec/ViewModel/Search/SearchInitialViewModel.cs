/*
 * Backs the four search tabs and places each result on the map. `InitCommands` builds the
 * commands, and the page must set `Navigation` before they run. For parcels, `SetSearchNumberList`
 * resets four unit models, `ShowParcelListPage` opens a modal list for one unit and cascades its
 * choice to the units below, and `SearchParcel` looks up the identifier, draws the geometry and
 * zooms to it. Address search fills `AddressResultsList` and pushes `AddressObjectsPage`, and
 * `ShowOnMapClicked` shows the chosen result. Coordinates go through `GetLonLat` to WGS84 and then
 * through `ShowPointOnMap`, which marks the point and returns to the map root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Model.Search;
using draroTec.Resources.Localization;
using draroTec.Services.Search;
using draroTec.Services.Utilities;
using draroTec.Views.Search;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Extensions.Projections;
using Mapsui.Projections;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draroTec.ViewModel.Search
{
    /// <summary>
    /// The four tabs of SearchInitialPage: forest address kinds, parcels (by identifier, or by
    /// voivodeship, county, municipality, precinct and number), postal addresses and coordinates.
    /// Results are marked on the map, which is then shown.
    /// </summary>
    public class SearchInitialViewModel : BaseViewModel
    {
        /// <summary>
        /// One logger is shared by all instances and fetched when the class is first used.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// Set by the page; every command that pushes or pops pages uses it.
        /// </summary>
        public INavigation Navigation;
        private readonly ISearchService _searchService;
        private readonly IGeometryHelpersService _geometryHelpersService;
        private ObservableCollection<SearchSelectItemModel> _searchSelectList;
        private bool _isOffline;
        private string _parcelIdent;
        private string _parcelNumber;
        private bool _numberIsEnabled;
        private SearchAddressItemModel _province;
        private SearchAddressItemModel _county;
        private SearchAddressItemModel _municipality;
        private SearchAddressItemModel _community;
        private bool _searchButtonVisible;
        private string _address;
        private bool _addressSearchingRunning;
        private bool _noAddressesFound;
        private bool _searchAddressButtonEnabled;
        private bool _searchCoordinatesButtonEnabled;
        private ObservableCollection<AddressObject> _addressResultsList;
        private AddressObject _selectedAddressObject;

        public ObservableCollection<SearchSelectItemModel> SearchSelectList
        {
            get => _searchSelectList;
            set
            {
                _searchSelectList = value;
                OnPropertyChanged(nameof(SearchSelectList));
            }
        }

        public bool IsOffline
        {
            get => _isOffline;
            set
            {
                _isOffline = value;
                OnPropertyChanged(nameof(IsOffline));
                // `IsNotOffline` is computed from `IsOffline`, so its change is raised here too.
                OnPropertyChanged(nameof(IsNotOffline));
            }
        }

        public bool IsNotOffline => !IsOffline;

        public string ParcelIdent
        {
            get => _parcelIdent;
            set
            {
                _parcelIdent = value;
                OnPropertyChanged(nameof(ParcelIdent));
            }
        }

        /// <summary>
        /// A number completes the unit choice, so it enables the search once a precinct is chosen.
        /// </summary>
        public string ParcelNumber
        {
            get => _parcelNumber;
            set
            {
                _parcelNumber = value;
                OnPropertyChanged(nameof(ParcelNumber));
                // Example: with a precinct chosen, typing "6509" enables the search button, and
                // clearing the field disables it again.
                SearchButtonVisible = NumberIsEnabled && !string.IsNullOrEmpty(value);
            }
        }

        /// <summary>
        /// Only `ShowParcelListPage` sets this to true, once the precinct unit has a code;
        /// `SetSearchNumberList` turns it off.
        /// </summary>
        public bool NumberIsEnabled
        {
            get => _numberIsEnabled;
            set
            {
                _numberIsEnabled = value;
                OnPropertyChanged(nameof(NumberIsEnabled));
            }
        }

        /// <summary>
        /// The four unit models come from `GetSearchParcelItems`. `ShowParcelListPage` changes
        /// their `Text` and `IsEnabled` on these same instances, while these setters only fire when
        /// a whole model is replaced.
        /// </summary>
        public SearchAddressItemModel Province
        {
            get => _province;
            set
            {
                _province = value;
                OnPropertyChanged(nameof(Province));
            }
        }

        public SearchAddressItemModel County
        {
            get => _county;
            set
            {
                _county = value;
                OnPropertyChanged(nameof(County));
            }
        }

        public SearchAddressItemModel Municipality
        {
            get => _municipality;
            set
            {
                _municipality = value;
                OnPropertyChanged(nameof(Municipality));
            }
        }

        public SearchAddressItemModel Community
        {
            get => _community;
            set
            {
                _community = value;
                OnPropertyChanged(nameof(Community));
            }
        }

        /// <summary>
        /// Enables the parcel search button (the page binds it to IsEnabled).
        /// </summary>
        public bool SearchButtonVisible
        {
            get => _searchButtonVisible;
            set
            {
                _searchButtonVisible = value;
                OnPropertyChanged(nameof(SearchButtonVisible));
            }
        }

        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                OnPropertyChanged(nameof(Address));
            }
        }

        public bool AddressSearchingRunning
        {
            get => _addressSearchingRunning;
            set
            {
                _addressSearchingRunning = value;
                OnPropertyChanged(nameof(AddressSearchingRunning));
            }
        }

        public bool NoAddressesFound
        {
            get => _noAddressesFound;
            set
            {
                _noAddressesFound = value;
                OnPropertyChanged(nameof(NoAddressesFound));
            }
        }

        public bool SearchAddressButtonEnabled
        {
            get => _searchAddressButtonEnabled;
            set
            {
                _searchAddressButtonEnabled = value;
                OnPropertyChanged(nameof(SearchAddressButtonEnabled));
            }
        }

        /// <summary>
        /// One instance for the app's lifetime, so the chosen SearchType is kept between visits.
        /// </summary>
        public SearchCoordinatesModel CoordinatesModel { get; } = new SearchCoordinatesModel();

        public bool SearchCoordinatesButtonEnabled
        {
            get => _searchCoordinatesButtonEnabled;
            set
            {
                _searchCoordinatesButtonEnabled = value;
                OnPropertyChanged(nameof(SearchCoordinatesButtonEnabled));
            }
        }

        public ObservableCollection<AddressObject> AddressResultsList
        {
            get => _addressResultsList;
            set
            {
                _addressResultsList = value;
                OnPropertyChanged(nameof(AddressResultsList));
            }
        }

        public AddressObject SelectedAddressObject
        {
            get => _selectedAddressObject;
            set
            {
                _selectedAddressObject = value;
                OnPropertyChanged(nameof(SelectedAddressObject));
                // `IsAddressSelected` is computed from this property, so its change is raised
                // here.
                OnPropertyChanged(nameof(IsAddressSelected));
            }
        }

        public bool IsAddressSelected => SelectedAddressObject != null;

        public Command ListViewItemSelected { get; set; }
        public Command ProvinceCommand { get; set; }
        public Command CountyCommand { get; set; }
        public Command MunicipalityCommand { get; set; }
        public Command CommunityCommand { get; set; }
        public Command SearchClicked { get; set; }
        public Command SearchAddressClicked { get; set; }
        public Command ShowOnMapClicked { get; set; }
        public Command SearchCoordinatesClicked { get; set; }
        public Command OpenLink { get; set; }

        public SearchInitialViewModel(ISearchService searchService, IGeometryHelpersService geometryHelpersService)
        {
            _searchService = searchService;
            _geometryHelpersService = geometryHelpersService;
            InitCommands();
        }

        private void InitCommands()
        {
            ListViewItemSelected = new Command(async sender =>
            {
                // The command parameter must be a `List<object>` whose first item is the
                // `ListView`. A disabled row opens nothing but is still deselected.
                var menu = (ListView) ((List<object>) sender)[0];
                if (menu.SelectedItem is SearchSelectItemModel selectedItem && selectedItem.IsEnabled)
                    await Navigation.PushAsync(new SearchAddressPage(selectedItem.ForestType, IsOffline));
                // Deselecting on the main thread lets the same row be tapped again.
                Device.BeginInvokeOnMainThread(() => menu.SelectedItem = null);
            });
            // The numbers are unit levels: 0 voivodeship, 1 county, 2 municipality, 3 precinct.
            // They index the units array in `ShowParcelListPage`.
            ProvinceCommand = new Command(async () => await ShowParcelListPage(0));
            CountyCommand = new Command(async () => await ShowParcelListPage(1));
            MunicipalityCommand = new Command(async () => await ShowParcelListPage(2));
            CommunityCommand = new Command(async () => await ShowParcelListPage(3));
            SearchClicked = new Command(async () => await SearchParcel());
            SearchAddressClicked = new Command(async () => await SearchAddress());
            // The address service is asked for srid 4326: x is the longitude, y the latitude.
            ShowOnMapClicked = new Command(async () =>
            {
                try
                {
                    // The result's X and Y are text parsed with the invariant culture. Text that
                    // does not parse throws, and the exception is logged with nothing shown.
                    await ShowPointOnMap(new MPoint(double.Parse(SelectedAddressObject.X, CultureInfo.InvariantCulture),
                        double.Parse(SelectedAddressObject.Y, CultureInfo.InvariantCulture)));
                }
                catch (Exception e)
                {
                    await Logger.Error(e);
                }
            });
            SearchCoordinatesClicked = new Command(async () =>
            {
                // `GetLonLat` returns null for any empty, non-numeric or miscounted input, and the
                // user then gets an alert instead of a map move.
                var lonLat = GetLonLat(CoordinatesModel);
                if (lonLat == null)
                    await Application.Current.MainPage.DisplayAlert(AppResources.Information, AppResources.WrongCoordinates, AppResources.Close);
                else
                    await ShowPointOnMap(lonLat);
            });
            // The parameter must be a string holding an absolute URI; anything else throws inside
            // the command.
            OpenLink = new Command(async url => await Launcher.OpenAsync(new Uri((string) url)));
        }

        /// <summary>
        /// Stores the connection state the tabs show and lists the forest kinds; offline only LP
        /// is enabled.
        /// </summary>
        public void SetSearchSelectList(bool isOffline)
        {
            IsOffline = isOffline;
            SearchSelectList = _searchService.GetSearchSelectItems(isOffline);
        }

        /// <summary>
        /// Starts the parcel tab afresh: only the voivodeship can be chosen.
        /// </summary>
        public void SetSearchNumberList()
        {
            // The service's list is read by index, so it must hold at least four units in level
            // order.
            var units = _searchService.GetSearchParcelItems();
            Province = units[0];
            County = units[1];
            Municipality = units[2];
            Community = units[3];
            ParcelIdent = "";
            NumberIsEnabled = false;
            // Going through the setter also turns `SearchButtonVisible` off, because the number is
            // now empty.
            ParcelNumber = "";
        }

        /// <summary>
        /// Opens the choices of one parcel unit; a choice clears the units below it and enables the
        /// next one, and the number once a precinct is chosen.
        /// </summary>
        private async Task ShowParcelListPage(int level)
        {
            try
            {
                // The array is new on each call but holds the same model instances, so the handler
                // below edits the bound unit models.
                var units = new[] { Province, County, Municipality, Community };
                // `ForestType.None` makes the list page use the parcel lookups. Passing every
                // unit's current code lets level N filter by the code chosen at level N-1.
                var searchListPage = new SearchListPage(ForestType.None, IsOffline, units[level].Title, units.Select(x => x.Text).ToList());
                searchListPage.ItemSelected += (o, args) =>
                {
                    // The unit stores the chosen code, not a name, because `SearchParcel` builds
                    // the identifier from `Community.Text`.
                    units[level].Text = ((SearchListItemModel) o).Code;
                    // Example: choosing a county (level 1) clears the municipality and precinct.
                    // It enables only the municipality and disables the precinct; an empty code
                    // leaves the next unit disabled as well.
                    for (var i = level + 1; i < units.Length; i++)
                    {
                        units[i].Text = "";
                        units[i].IsEnabled = i == level + 1 && units[level].Text != "";
                    }

                    NumberIsEnabled = Community.Text != "";
                    SearchButtonVisible = NumberIsEnabled && !string.IsNullOrEmpty(ParcelNumber);
                };

                // The modal is pushed on the flyout's detail navigation. If the main page is not a
                // `FlyoutPage`, nothing opens.
                if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PushModalAsync(searchListPage);
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// The identifier wins over the chosen units, which give the TERYT form
        /// "precinct.number", e.g. 141201_1.0001.6509.
        /// </summary>
        private async Task SearchParcel()
        {
            try
            {
                // A typed identifier wins even when units are chosen, and only it is trimmed.
                // Otherwise the precinct code "141201_1.0001" and the number "6509" give
                // "141201_1.0001.6509".
                var id = string.IsNullOrEmpty(ParcelIdent) ? Community.Text + "." + ParcelNumber : ParcelIdent.Trim();
                var parcels = await _searchService.GetFoundParcel(id);
                if (parcels.Count == 0)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.Information, AppResources.NoParcelFound, AppResources.Close);
                    return;
                }

                // Only the first parcel found is drawn, even when the service returns several.
                var geometry = await _geometryHelpersService.GetParcelGeometry(parcels[0]);
                if (geometry == null)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.GeometryError, "OK");
                    return;
                }

                // The geometry is marked, the map is zoomed to its bounding box as given, and the
                // pages are popped to the root so the map shows.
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

        private async Task SearchAddress()
        {
            try
            {
                AddressSearchingRunning = true;
                NoAddressesFound = false;
                // The spinner is on and the no-result note hidden while the service runs; the
                // selection is cleared so no earlier result stays chosen.
                AddressResultsList = await _searchService.GetObjectsByAddress(Address);
                SelectedAddressObject = null;
                AddressSearchingRunning = false;
                NoAddressesFound = AddressResultsList.Count == 0;
                // The results page opens only when something was found; otherwise
                // `NoAddressesFound` shows the note on this page.
                if (AddressResultsList.Count > 0)
                    await Navigation.PushAsync(new AddressObjectsPage());
            }
            catch (Exception e)
            {
                // On failure the spinner stops, the previous results stay in place and no note is
                // shown.
                AddressSearchingRunning = false;
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// Marks a WGS84 point (X longitude, Y latitude) on the map, centres on it and shows the map.
        /// </summary>
        private async Task ShowPointOnMap(MPoint lonLat)
        {
            try
            {
                // Turns degrees into spherical Mercator metres, and that point is used for both
                // the marker and the navigation; for example, lon 0, lat 0 gives (0, 0).
                var point = SphericalMercator.FromLonLat(lonLat.X, lonLat.Y).ToMPoint();
                _geometryHelpersService.AddSearchPointToMap(point);
                App.Locator.Map.MapStateViewModel.NavigateToPoint(point, 3);
                await Navigation.PopToRootAsync();
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// Reads the coordinates of the chosen form as WGS84 longitude (X) and latitude (Y); null
        /// when a field is empty or not a number. Decimals take a
        /// point; the combined fields take "N, E" or "N E". PUWG 1992 (EPSG:2180) X is the northing
        /// and Y the easting, as usual in Poland.
        /// </summary>
        public static MPoint GetLonLat(SearchCoordinatesModel model)
        {
            var type = model.SearchType;
            // The separate-field forms give two or six texts. For example, the combined text
            // "52.1, 21.0" splits into "52.1" and "21.0", and a null combined text becomes an
            // empty array.
            var texts = type == SearchTypes.WGS84 ? new[] { model.N, model.E }
                : type == SearchTypes.PUWG92 ? new[] { model.X, model.Y }
                : type == SearchTypes.DMS ? new[] { model.DegreesN, model.MinutesN, model.SecondsN, model.DegreesE, model.MinutesE, model.SecondsE }
                : ((type == SearchTypes.WGS84Both ? model.NE : model.XY) ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var v = new List<double>();
            foreach (var text in texts)
            {
                // The invariant culture with `NumberStyles.Float` accepts a point, a sign and an
                // exponent, but not a comma; "52,1" in one field makes the whole result null.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return null;
                v.Add(value);
            }

            switch (type)
            {
                case SearchTypes.DMS:
                    // Degrees, minutes and seconds are summed without range checks; for example,
                    // 52° 13' 30" gives 52 + 13/60 + 30/3600 = 52.225 as the latitude, and
                    // longitude is built the same way from the last three values.
                    return new MPoint(v[3] + v[4] / 60 + v[5] / 3600, v[0] + v[1] / 60 + v[2] / 3600);
                case SearchTypes.PUWG92:
                case SearchTypes.PUWG92Both:
                    // This count check rejects a combined PUWG text holding one number or more
                    // than two.
                    if (v.Count != 2) return null;
                    // The projection takes the easting (Y, v[1]) first and the northing (X, v[0])
                    // second, and returns longitude and latitude.
                    var (lon, lat) = new DotSpatialProjection().Project("EPSG:2180", "EPSG:4326", v[1], v[0]);
                    return new MPoint(lon, lat);
                default:
                    // Covers both WGS84 forms: v[0] is the north latitude and v[1] the east
                    // longitude, and a combined text without exactly two numbers gives null.
                    return v.Count == 2 ? new MPoint(v[1], v[0]) : null;
            }
        }
    }
}
