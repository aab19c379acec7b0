/*
 * Turns one subarea's attributes into the caption rows and row lists that the stand description
 * pages show. The online overload reads the identify result's attributes by key into a
 * BelmetecDownloadedSubarea and hands it to the offline overload, so both sources go through the
 * same formatting. Rows keeps only non-empty values, Fields splits the three description texts,
 * and the forest type is told from the address. Every load replaces AddressData, GeneralData and
 * the three row lists. Tapping a list row first sets the matching Current property and then pushes
 * a modal details page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Model.OfflineData;
using draroTec.Model.Search;
using draroTec.Resources.Localization;
using draroTec.Services.Utilities;
using draroTec.Views.StandDescription;
using GeometryUtils;
using Xamarin.Forms;

namespace draroTec.ViewModel.StandDescription
{
    /// <summary>
    /// The stand description of one subarea, from an identify result of a stand-description layer
    /// (online) or from a downloaded subarea (offline). The storeys, species and cues come from the
    /// three description fields: rows separated by '|', fields within a row by ';', in the order
    /// the row classes name.
    /// </summary>
    public class StandDescriptionViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// NullToEmptyString normalizes every shown text value, so the filters here only need to
        /// test for "".
        /// </summary>
        private readonly IUtilitiesService _utilitiesService;
        private List<KeyValuePair<string, string>> _addressData;
        private List<KeyValuePair<string, string>> _generalData;
        /// <summary>
        /// The Current fields hold the row last tapped in each list, so each one changes only when
        /// its own list is tapped.
        /// </summary>
        private ArodStorey _currentStorey;
        private StoreySpecies _currentSpecies;
        private ArodCue _currentCue;

        /// <summary>
        /// Set by CreateStandDescription; MapPage looks the subarea outline up by it.
        /// </summary>
        public string AddressForest { get; private set; }

        /// <summary>
        /// The forest type whose layer holds AddressForest, told by the address layout: "98-..."
        /// is L98, "XXXXXXXXXX-XXXXXX-XXXX" (first '-' at 10) LNP, any other LP.
        /// </summary>
        public ForestType GetForestType { get; private set; }

        /// <summary>
        /// Caption and value rows of the address and general data sections; empty values are left out.
        /// </summary>
        public List<KeyValuePair<string, string>> AddressData
        {
            get => _addressData;
            set
            {
                _addressData = value;
                OnPropertyChanged(nameof(AddressData));
            }
        }

        public List<KeyValuePair<string, string>> GeneralData
        {
            get => _generalData;
            set
            {
                _generalData = value;
                OnPropertyChanged(nameof(GeneralData));
            }
        }

        /// <summary>
        /// New lists on every load; the page sets them as the item sources after each load.
        /// </summary>
        public List<ArodStorey> ArodStoreys { get; private set; }
        public List<StoreySpecies> StoreySpecies { get; private set; }
        public List<ArodCue> ArodCues { get; private set; }

        public ArodStorey CurrentStorey
        {
            get => _currentStorey;
            set
            {
                _currentStorey = value;
                OnPropertyChanged(nameof(CurrentStorey));
            }
        }

        public StoreySpecies CurrentSpecies
        {
            get => _currentSpecies;
            set
            {
                _currentSpecies = value;
                OnPropertyChanged(nameof(CurrentSpecies));
            }
        }

        public ArodCue CurrentCue
        {
            get => _currentCue;
            set
            {
                _currentCue = value;
                OnPropertyChanged(nameof(CurrentCue));
            }
        }

        public Command StoreysListViewItemSelected { get; set; }
        public Command SpeciesListViewItemSelected { get; set; }
        public Command CuesListViewItemSelected { get; set; }

        public StandDescriptionViewModel(IUtilitiesService utilitiesService)
        {
            _utilitiesService = utilitiesService;
            // The command parameter must be an ArodStorey, because the cast throws on anything
            // else; CurrentStorey is set before the details page is created, so the new value is
            // in place when the page is pushed.
            StoreysListViewItemSelected = new Command(async row =>
            {
                CurrentStorey = (ArodStorey) row;
                await ShowDetails(new StoreyDetails());
            });
            SpeciesListViewItemSelected = new Command(async row =>
            {
                CurrentSpecies = (StoreySpecies) row;
                await ShowDetails(new SpeciesDetails());
            });
            CuesListViewItemSelected = new Command(async row =>
            {
                CurrentCue = (ArodCue) row;
                await ShowDetails(new CueDetails());
            });
        }

        /// <summary>
        /// Reads the attributes DownloadedExtentsService stores for a subarea of the LP layer; the
        /// L98 and LNP layers may lack some, which then stay empty.
        /// </summary>
        public void CreateStandDescription(Result featureInfoResult)
        {
            // A missing key and a null value both give "", and other values are trimmed; for
            // example " 12 " reads as "12".
            string Value(string key) => featureInfoResult.Attributes.TryGetValue(key, out var value) ? value?.Trim() ?? "" : "";
            // Numbers that do not parse become 0, which the other overload shows as empty. SubArea
            // is parsed with the invariant culture, so "1.25" reads as 1.25 whatever the device
            // locale, while the two integer parses use the current culture. The compartment and
            // subarea codes are joined with no separator, so "123" and "a" give "123a".
            CreateStandDescription(new BelmetecDownloadedSubarea
            {
                Year = int.TryParse(Value("a_year"), out var year) ? year : 0,
                AddressForest = Value("adress_forest"),
                OwnerCatName = Value("owner_cat_name"),
                RegionName = Value("region_name"),
                InspectorateName = Value("inspectorate_name"),
                ForestDistrictName = Value("forest_dist_name"),
                ForestRangeName = Value("forest_range_name"),
                CountyName = Value("county_name"),
                DistrictName = Value("district_name"),
                MunicipalityName = Value("municipality_name"),
                CommunityName = Value("community_name"),
                CompartmentAndSubarea = _utilitiesService.NullToEmptyString(Value("compartment_cd")) + _utilitiesService.NullToEmptyString(Value("subarea_cd")),
                SubArea = double.TryParse(Value("sub_area"), NumberStyles.Float, CultureInfo.InvariantCulture, out var area) ? area : 0,
                Silviculture = Value("silviculture_cd"),
                RotationAge = int.TryParse(Value("rotation_age"), out var rotationAge) ? rotationAge : 0,
                AreaType = Value("area_type_cd"),
                StandStruct = Value("stand_struct_cd"),
                SiteType = Value("site_type_cd"),
                Degradation = Value("degradation_cd"),
                Moisture = Value("moisture_name"),
                SoilType = Value("soil_subtype_cd"),
                VegCover = Value("veg_cover_name"),
                PlantCommunity = Value("plant_comm_name"),
                ProtCategory = Value("prot_category_name"),
                ForestFunction = Value("forest_func_name"),
                ProtSite = Value("arod_prot_site_desc"),
                Cause = Value("cause_cd"),
                DamageDegree = Value("damage_degree"),
                ArodStoreysDesc = Value("arod_storey_desc"),
                StoreySpeciesDesc = Value("storey_species_desc"),
                ArodCuesDesc = Value("arod_cue_desc")
            });
        }

        /// <summary>
        /// Values the server sent as "Null" (kept so in downloaded subareas) show as empty.
        /// </summary>
        public void CreateStandDescription(BelmetecDownloadedSubarea subarea)
        {
            // Trimming comes before the null check, so a null address becomes "" and then falls
            // through both tests below to LP.
            AddressForest = _utilitiesService.NullToEmptyString(subarea.AddressForest?.Trim());
            // With "01-23-4-56-000123-0045", StartsWith fails and the first '-' is at index 2, so
            // the result is LP; a first '-' at index 10 gives LNP.
            GetForestType = AddressForest.StartsWith("98-") ? ForestType.L98
                : AddressForest.IndexOf('-') == 10 ? ForestType.LNP : ForestType.LP;

            // The captions keep this fixed order, but rows with empty values are dropped, so a
            // caption's position in the list varies from one subarea to another.
            AddressData = Rows(
                (AppResources.AddressForest, AddressForest),
                (AppResources.Category, subarea.OwnerCatName),
                (AppResources.Region, subarea.RegionName),
                (AppResources.Inspectorate, subarea.InspectorateName),
                (AppResources.ForestDistrict, subarea.ForestDistrictName),
                (AppResources.Range, subarea.ForestRangeName),
                (AppResources.County, subarea.CountyName),
                (AppResources.District, subarea.DistrictName),
                (AppResources.Municipality, subarea.MunicipalityName),
                (AppResources.Community, subarea.CommunityName),
                (AppResources.Subarea, subarea.CompartmentAndSubarea));
            // A zero area, year or rotation age counts as not given and is dropped by Rows. The
            // area is formatted in the current culture, so 1.25 shows as "1,25" under a
            // comma-decimal culture.
            GeneralData = Rows(
                (AppResources.Area, subarea.SubArea == 0 ? "" : subarea.SubArea.ToString(CultureInfo.CurrentCulture)),
                (AppResources.Year, subarea.Year == 0 ? "" : subarea.Year.ToString()),
                (AppResources.Silviculture, subarea.Silviculture),
                (AppResources.RotationAge, subarea.RotationAge == 0 ? "" : subarea.RotationAge.ToString()),
                (AppResources.AreaType, subarea.AreaType),
                (AppResources.StandStruct, subarea.StandStruct),
                (AppResources.SiteType, subarea.SiteType),
                (AppResources.Degradation, subarea.Degradation),
                (AppResources.Moisture, subarea.Moisture),
                (AppResources.SoilType, subarea.SoilType),
                (AppResources.VegCover, subarea.VegCover),
                (AppResources.PlantCommunity, subarea.PlantCommunity),
                (AppResources.ProtCategory, subarea.ProtCategory),
                (AppResources.ForestFunction, subarea.ForestFunction),
                (AppResources.ProtSite, subarea.ProtSite),
                (AppResources.Cause, subarea.Cause),
                (AppResources.DamageDegree, subarea.DamageDegree));

            // Fields splits the text on '|', drops empty and blank rows, splits each row on ';',
            // trims the fields and appends eight empty ones. For example, "I;A|  |II" yields
            // ["I","A", eight ""] and ["II", eight ""], so f[4] exists even for short rows. Fields
            // beyond those read here are ignored, and NotFirstElement is false only for the first
            // row.
            ArodStoreys = Fields(subarea.ArodStoreysDesc).Select((f, i) => new ArodStorey
            {
                NotFirstElement = i > 0, Storey = f[0], Mixture = f[1], Density = f[2], DensityIndex = f[3], TreeStock = f[4]
            }).ToList();
            // This reads indices 0 to 7, the most of any list, and the eight appended empty fields
            // always cover them.
            StoreySpecies = Fields(subarea.StoreySpeciesDesc).Select((f, i) => new StoreySpecies
            {
                NotFirstElement = i > 0, Storey = f[0], Species = f[1], PartCd = f[2], Age = f[3], D13 = f[4], H = f[5], SiteClass = f[6], Volume = f[7]
            }).ToList();
            ArodCues = Fields(subarea.ArodCuesDesc).Select((f, i) => new ArodCue
            {
                NotFirstElement = i > 0, SiteNr = f[0], Measure = f[1], Urgency = f[2], CuttingNr = f[3], CuttingArea = f[4], Volume = f[5]
            }).ToList();
        }

        /// <summary>
        /// The original order is kept, and a value that is null, "Null" or only blanks drops its
        /// whole row.
        /// </summary>
        private List<KeyValuePair<string, string>> Rows(params (string Caption, string Value)[] rows) =>
            rows.Select(row => new KeyValuePair<string, string>(row.Caption, _utilitiesService.NullToEmptyString(row.Value?.Trim())))
                .Where(row => row.Value != "").ToList();

        /// <summary>
        /// The trimmed fields of each row, padded with empty ones to eight so short rows read as empty.
        /// </summary>
        private IEnumerable<string[]> Fields(string description) =>
            _utilitiesService.NullToEmptyString(description).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(row => row.Trim() != "")
                .Select(row => row.Split(';').Select(field => field.Trim()).Concat(Enumerable.Repeat("", 8)).ToArray());

        /// <summary>
        /// When the main page is not a FlyoutPage, nothing is pushed and nothing is reported.
        /// </summary>
        private static async Task ShowDetails(Page detailsPage)
        {
            try
            {
                if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PushModalAsync(detailsPage);
            }
            catch (Exception e)
            {
                // Any failure of the push is logged and not rethrown, so a tap never ends in an
                // exception from here.
                await Logger.Error(e);
            }
        }
    }
}
