/*
 * Unit tests that run without the app UI. They check which ISearchService call SearchListViewModel
 * makes for each forest type and level, using a DispatchProxy that records calls. They check how
 * SearchInitialViewModel.GetLonLat reads each coordinate form and rejects bad input. They also
 * check how StandDescriptionViewModel builds its rows and forest type from an identify result or
 * from a downloaded subarea.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using draroTec.Host;
using draroTec.Model.Search;
using draroTec.Services.Search;
using draroTec.Services.Utilities;
using draroTec.ViewModel.Search;
using draroTec.ViewModel.StandDescription;
using GeometryUtils;
using Xunit;

namespace draroTec.Tests
{
    public class SearchTests
    {
        // The view models log through DependencyService, which needs the host's platform services.
        static SearchTests() => FormsPlatform.Init(new UiThread(), Path.Combine(Path.GetTempPath(), "draroTec.Tests"));

        /// <summary>
        /// An ISearchService that records each call and answers with empty lists.
        /// </summary>
        public class RecordingSearchService : DispatchProxy
        {
            /// <summary>
            /// Each entry is the method name with its arguments joined by ", ". string.Join prints
            /// a null argument as an empty string.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            protected override object Invoke(MethodInfo method, object[] args)
            {
                Calls.Add(method.Name + "(" + string.Join(", ", args) + ")");
                // For a Task<T> return type, a default T is created and wrapped with
                // Task.FromResult; otherwise an instance of the return type itself is created. An
                // interface returning Task<List<…>> thus gets an empty list.
                var type = method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                    ? method.ReturnType.GetGenericArguments()[0] : method.ReturnType;
                var value = Activator.CreateInstance(type);
                return type == method.ReturnType ? value
                    : typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(type).Invoke(null, new[] { value });
            }
        }

        [Theory]
        [InlineData(ForestType.LP, nameof(AddressParts.RANGE), "GetForestRange(False, 01, 02, 3)")]
        [InlineData(ForestType.LP, nameof(AddressParts.COMPART),
            "GetCompartment(region_cd='01'+and+inspectorate_cd='02'+and+forest_dist_cd='3'+and+forest_range_cd='04')")]
        [InlineData(ForestType.L98, nameof(AddressParts.RANGE98),
            "GetDataForL98(inspectorate_cd='01'+and+forest_district_cd='02', forest_range_cd, )")]
        [InlineData(ForestType.LNP, nameof(AddressParts.MUNICIP), "GetMunicipality(01, 02)")]
        [InlineData(ForestType.None, nameof(AddressParts.MUNICIP_PARCEL), "GetDataForParcel(GetCommuneById, commune, 02)")]
        public async Task SearchList_LooksUpByForestTypeThenLevel(ForestType forestType, string part, string expectedCall)
        {
            // Create returns the proxy typed as ISearchService; it is cast back through object to
            // read Calls.
            var searchService = DispatchProxy.Create<ISearchService, RecordingSearchService>();
            // The title is the value of the AddressParts field named by the row, read from a fresh
            // instance.
            var title = (string) typeof(AddressParts).GetField(part).GetValue(new AddressParts());

            // The level values are given in order; each case uses only as many as its call needs.
            // For example, LP COMPART reads "01", "02", "3", "04" as region, inspectorate,
            // district and range.
            await new SearchListViewModel(searchService).SetSearchList(forestType, false, title,
                new List<string> { "01", "02", "3", "04", "123", "a", "" });

            Assert.Equal(new[] { expectedCall }, ((RecordingSearchService) (object) searchService).Calls);
        }

        [Theory]
        [InlineData(SearchTypes.WGS84, "52.2297", "21.0122", null)]
        [InlineData(SearchTypes.WGS84Both, "52.2297, 21.0122", null, null)]
        [InlineData(SearchTypes.PUWG92, "486757.21", "637382.20", null)]
        [InlineData(SearchTypes.PUWG92Both, "486757.21 637382.20", null, null)]
        [InlineData(SearchTypes.DMS, "52", "13", "46.92|21|0|43.92")]
        public void GetLonLat_ReadsEachForm(SearchTypes type, string first, string second, string more)
        {
            var rest = more?.Split('|');
            // Every field is filled from the same inputs, so the test only passes if GetLonLat
            // reads the fields that match SearchType.
            var model = new SearchCoordinatesModel
            {
                SearchType = type, N = first, E = second, NE = first, X = first, Y = second, XY = first,
                DegreesN = first, MinutesN = second, SecondsN = rest?[0], DegreesE = rest?[1], MinutesE = rest?[2], SecondsE = rest?[3]
            };

            // In the DMS row, 52° 13' 46.92" = 52 + 13/60 + 46.92/3600 = 52.2297, and 21° 0'
            // 43.92" = 21 + 43.92/3600 = 21.0122.
            var lonLat = SearchInitialViewModel.GetLonLat(model);

            Assert.Equal(21.0122, lonLat.X, 5);
            Assert.Equal(52.2297, lonLat.Y, 5);
        }

        [Fact]
        public void GetLonLat_RejectsMissingOrBadValues()
        {
            // A "both" form with one number gives null. So does a comma decimal separator:
            // "52,2297" is not read as 52.2297.
            Assert.Null(SearchInitialViewModel.GetLonLat(new SearchCoordinatesModel { SearchType = SearchTypes.WGS84Both, NE = "52.2297" }));
            Assert.Null(SearchInitialViewModel.GetLonLat(new SearchCoordinatesModel { SearchType = SearchTypes.WGS84, N = "52,2297", E = "21" }));
        }

        [Fact]
        public void StandDescription_FromIdentifyResult()
        {
            var result = new Result
            {
                Attributes = new Dictionary<string, string>
                {
                    ["adress_forest"] = "12-34-5-67-123   -a   ",
                    ["region_name"] = "RDLP Testowa",
                    ["county_name"] = "Null",
                    ["site_type_cd"] = "BMśw",
                    ["arod_storey_desc"] = "DRZEW;JD;UM;1.0;310|PODSZ;;;; ",
                    ["storey_species_desc"] = "DRZEW;SO;8;85;32;26;IA;250|PODSZ;LESZ",
                    ["arod_cue_desc"] = "1;TP;1;2;3.45;120",
                }
            };
            // The attributes cover address, general, storey, species and cue data. The literal
            // "Null" value stands for a missing value and must not appear as a row.
            var viewModel = new StandDescriptionViewModel(new UtilitiesService());

            viewModel.CreateStandDescription(result);

            // Trailing spaces are trimmed from the address, and this address shape gives
            // ForestType.LP.
            Assert.Equal("12-34-5-67-123   -a", viewModel.AddressForest);
            Assert.Equal(ForestType.LP, viewModel.GetForestType);
            Assert.Contains(viewModel.AddressData, row => row.Value == "RDLP Testowa");
            Assert.DoesNotContain(viewModel.AddressData, row => row.Value == "Null");
            Assert.Contains(viewModel.GeneralData, row => row.Value == "BMśw");
            // Storeys are split on "|" and their fields on ";". The last field of the first
            // storey, 310, becomes TreeStock.
            Assert.Equal(new[] { "DRZEW", "PODSZ" }, viewModel.ArodStoreys.Select(x => x.Storey));
            Assert.Equal("310", viewModel.ArodStoreys[0].TreeStock);
            var species = viewModel.StoreySpecies;
            // From "DRZEW;SO;8;85;32;26;IA;250", the fields asserted are Species SO, PartCd 8, Age
            // 85 and H 26. A PODSZ species has NotFirstElement true and an empty D13 with
            // IsD13Visible false.
            Assert.Equal(("SO", "8", "85", "26", false, true), (species[0].Species, species[0].PartCd, species[0].Age, species[0].H, species[0].NotFirstElement, species[0].IsBlockForPodszVisible));
            Assert.Equal(("LESZ", "", true, false, false), (species[1].Species, species[1].D13, species[1].NotFirstElement, species[1].IsBlockForPodszVisible, species[1].IsD13Visible));
            var cue = Assert.Single(viewModel.ArodCues);
            // From the cue "1;TP;1;2;3.45;120", the asserted fields are Measure TP, CuttingArea
            // 3.45 and Volume 120.
            Assert.Equal(("TP", "3.45", "120"), (cue.Measure, cue.CuttingArea, cue.Volume));
        }

        [Theory]
        [InlineData("98-12-3-45-67  -a   ", ForestType.L98)]
        [InlineData("1234567890-12  -a   ", ForestType.LNP)]
        [InlineData("12-34-5-67-123   -a   ", ForestType.LP)]
        public void StandDescription_ForestTypeFromAddress(string address, ForestType expected)
        {
            var viewModel = new StandDescriptionViewModel(new UtilitiesService());

            // A downloaded subarea with only an address is enough to choose the forest type from
            // the address shape.
            viewModel.CreateStandDescription(new Model.OfflineData.BelmetecDownloadedSubarea { AddressForest = address });

            Assert.Equal(expected, viewModel.GetForestType);
        }
    }
}
