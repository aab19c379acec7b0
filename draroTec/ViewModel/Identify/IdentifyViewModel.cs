/*
 * Fills the four collections an identify panel binds to from one set of feature-info results and
 * optional WMS feature infos. The constructor loads the BelmetecMap definitions (service names,
 * layer names and identify fields). PrepareIdentifyCollections reads them through
 * App.Locator.Identify to decide which layers and attributes appear and under which label. Each
 * call clears every collection, then builds thematic rows for the current map, administrative rows
 * for the service named "a", forest-division rows for services whose names start with "l", and one
 * group per usable WMS response group. Labels use FieldEn when AppResources.Culture is "en" at
 * call time, otherwise FieldPl.
 */
using GeometryUtils;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Identify;
using draroTec.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using draroTec.ViewModel.Wms;
using Xamarin.Forms;

namespace draroTec.ViewModel.Identify
{
    public class IdentifyViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// Bound command that opens the element's InfoUrl when IsLink is set, otherwise its
        /// ImageUrl when IsImage is set; a parameter that is not an IdentifyElement, or an element
        /// with neither flag, does nothing.
        /// </summary>
        public Command? OpenLink { get; set; }

        private ObservableCollection<IdentifyElement>? _forestDivisions = new();
        /// <summary>
        /// The setter raises PropertyChanged, and PrepareIdentifyCollections uses it to swap in a
        /// sorted copy; clearing and adding go through the backing field, which raises only
        /// CollectionChanged.
        /// </summary>
        public ObservableCollection<IdentifyElement>? ForestDivisions
        {
            get => _forestDivisions;
            set
            {
                _forestDivisions = value;
                OnPropertyChanged(nameof(ForestDivisions));
            }
        }
        
        private ObservableCollection<IdentifyElement>? _thematicData = new();
        public ObservableCollection<IdentifyElement>? ThematicData
        {
            get => _thematicData;
            set
            {
                _thematicData = value;
                OnPropertyChanged(nameof(ThematicData));
            }
        }

        private ObservableCollection<IdentifyElement>? _admData = new();
        public ObservableCollection<IdentifyElement>? AdmData
        {
            get => _admData;
            set
            {
                _admData = value;
                OnPropertyChanged(nameof(AdmData));
            }
        }

        private ObservableCollection<IdentifyGroup>? _wmsData = new();
        public ObservableCollection<IdentifyGroup>? WmsData
        {
            get => _wmsData;
            set
            {
                _wmsData = value;
                OnPropertyChanged(nameof(WmsData));
            }
        }

        /// <summary>
        /// Kept current by the CollectionChanged handlers attached in the constructor; those
        /// handlers sit on the collections present at construction, which the shown code never
        /// replaces for ThematicData or WmsData.
        /// </summary>
        public bool NoThematicData => this.ThematicData!.Count == 0;
        public bool NoWmsData => this.WmsData!.Count == 0;

        public IList<BelmetecMap> BelmetecMaps { get; set; } = new List<BelmetecMap>();
        public bool FirstRequest = true;

        private string _belmetecMap = "";
        /// <summary>
        /// Set by PrepareIdentifyCollections to the selected map item's ListViewText, or to an
        /// empty string when nothing is selected.
        /// </summary>
        public string BelmetecMap
        {
            get => _belmetecMap;
            set
            {
                _belmetecMap = value;
                OnPropertyChanged(nameof(BelmetecMap));
            }
        }

        public IdentifyViewModel()
        {
            // BelmetecMaps starts as an empty list, so this load always runs on construction; the
            // LanguageChanged handler reloads only while the list is still empty, so a filled list
            // survives language changes.
            if (BelmetecMaps.Count == 0)
                BelmetecMaps = App.Database.GetBelmetecIdentifyFieldsAsync();

            App.Locator.Map.LanguageChanged += (sender, args) =>
            {
                if (BelmetecMaps.Count == 0)
                {
                    BelmetecMaps = App.Database.GetBelmetecIdentifyFieldsAsync();
                }
            };

            ThematicData.CollectionChanged += (sender, args) =>
            {
                OnPropertyChanged(nameof(NoThematicData));
            };

            WmsData.CollectionChanged += (sender, args) =>
            {
                OnPropertyChanged(nameof(NoWmsData));
            };

            // The Uri constructor throws on an empty or malformed address; the catch logs the
            // exception with whichever url was picked before the failure.
            OpenLink = new Command(sender =>
            {
                var url = string.Empty;

                try
                {
                    if (sender is IdentifyElement element)
                    {
                        if (element.IsLink)
                        {
                            url = element.InfoUrl;
                            Xamarin.Essentials.Launcher.OpenAsync(new Uri(url));
                        }
                        else if (element.IsImage)
                        {
                            url = element.ImageUrl;
                            Xamarin.Essentials.Launcher.OpenAsync(new Uri(url));
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, $@"Problem z otwarciem linku {url}");
                }
            });
        }

        /// <summary>
        /// The order of the steps matters: AdmData and ForestDivisions are sorted only after they
        /// are filled, and the owner-map row is added only after the thematic rows exist.
        /// </summary>
        public void PrepareIdentifyCollections(Result[] featureInfoResults,
            IDictionary<string, FeatureInfo> wmsFeatureInfos)
        {
            // Clearing raises CollectionChanged, so NoThematicData and NoWmsData update before any
            // rows are added again.
            _forestDivisions!.Clear();
            _thematicData!.Clear();
            _admData!.Clear();
            _wmsData!.Clear();

            BelmetecMap = App.Locator.BelmetecMaps.SelectedBelmetecMapItem != null ? App.Locator.BelmetecMaps.SelectedBelmetecMapItem.ListViewText : string.Empty;

            // Both flags test the lower-cased current map name; for an owner map, fields and
            // layers are then looked up as if the map were "mapa_podstawowa_drarotec".
            bool isOwnerMap = App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant().Contains("wlasnosci");
            bool isTouristMap = App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant().Contains("turystyczna");

            var currentMapName = (isOwnerMap) ? "mapa_podstawowa_drarotec" : App.Locator.Map.CurrentBelmetecMap.Name.ToLowerInvariant();
            // Takes the first map whose lower-cased MapServiceName occurs inside currentMapName;
            // when none matches, the result is null and no thematic attribute rows are produced.
            var thematicsFields = App.Locator.Identify.BelmetecMaps.FirstOrDefault(x => !string.IsNullOrEmpty(x.MapServiceName) && currentMapName.Contains(x.MapServiceName.ToLowerInvariant()))
                ?.IdentifyFields;

            if (isTouristMap)
            {
                bool isFirst = true;
                // Layers named here get no object-type row, but their attributes are still matched
                // against the thematic fields below.
                var nameLayerToExclude = new List<string>()
                {
                    "RDLP",
                    "Nadleśnictwa",
                    "Leśnictwa",
                    "Oddziały PGL LP",
                    "Oddziały poza PGL LP wg PUL",
                    "Wydzielenia PGL LP",
                    "Wydzielenia poza PGL LP wg PUL",
                    "Województwa",
                    "Powiaty",
                    "Gminy",
                    "Obręby ewidencyjne"
                };
                // Results are processed in the order given, so the first non-excluded layer
                // decides which object-type row gets Order 0.
                foreach (var identifyResult in featureInfoResults)
                {
                    // jeśli mapa turystyczna, do listy należy dodać Menu Mapa / Typ obiektu
                    // typ warstwy tylko dla pierwszeg wyniku !!
                    if (!nameLayerToExclude.Contains(identifyResult.LayerName))
                    {
                        // The first object-type row gets Order 0 and later ones -1; for results
                        // "Szlaki", "RDLP", "Parkingi", "Szlaki" gets 0, "Parkingi" gets -1, and
                        // "RDLP" gets no row.
                        int order = -1;
                        if (isFirst)
                        {
                            order = 0;
                            isFirst = false;
                        }
                        var el = new IdentifyElement() { Key = AppResources.ObjectType, Value = identifyResult.LayerName, Order = order };
                        // Contains uses IdentifyElement's Equals, so whether repeated rows are
                        // skipped depends on how that type compares instances.
                        if (!ThematicData!.Contains(el)) ThematicData.Add(el);
                    }
                    foreach (var attribute in identifyResult.Attributes.Keys)
                    {
                        // Attribute names are matched to FieldName by exact, case-sensitive
                        // comparison; unmatched attributes are dropped.
                        var field = thematicsFields?.FirstOrDefault(x => x.FieldName.Equals(attribute));
                        if (field != null)
                        {
                            var fieldKey = field.FieldPl;
                            var culture = AppResources.Culture.TwoLetterISOLanguageName;
                            if (culture.Equals("en"))
                                fieldKey = field.FieldEn;

                            var value = identifyResult.Attributes[attribute];
                            // Missing values, and the literal text "null" in any letter case, are
                            // shown as an empty value.
                            if (string.IsNullOrEmpty(value) || value.ToLowerInvariant().Equals("null"))
                                value = string.Empty;

                            // For this layer the "rdlp" attribute is skipped even though a field
                            // is defined for it.
                            if (identifyResult.LayerName.Equals("Ścieżki dydaktyczne") && attribute.Equals("rdlp"))
                            {
                                continue;
                            }

                            // The "dlugosc" attribute always takes the AppResources.Length label,
                            // whatever its field defines.
                            if (attribute.Equals("dlugosc"))
                                fieldKey = AppResources.Length;

                            var elem = new IdentifyElement(){ Key = fieldKey + ":", Value = value.Trim(), Order = field.Order};
                            if (!ThematicData!.Contains(elem)) ThematicData.Add(elem);
                        }
                    }
                }
            }
            else
            {
                // Rows follow the order of MapLayersNames and, within each layer, the order of
                // thematicsFields; when several results share a layer name, only the first is
                // used.
                var layersForCurrentMap = App.Locator.Identify.BelmetecMaps.FirstOrDefault(x =>
                        !string.IsNullOrEmpty(x.MapServiceName) && currentMapName.Contains(x.MapServiceName.ToLowerInvariant()))
                    ?.MapLayersNames;

                if (layersForCurrentMap != null)
                {
                    foreach (var layerForCurrentMap in layersForCurrentMap)
                    {
                        var info = featureInfoResults.FirstOrDefault(x => x.LayerName.Equals(layerForCurrentMap));
                        if (info == null)
                            continue;

                        var attributes = info.Attributes;
                        if (thematicsFields != null)
                            foreach (var field in thematicsFields)
                            {
                                if (attributes.ContainsKey(field.FieldName))
                                {
                                    var key = field.FieldPl;
                                    var culture = AppResources.Culture.TwoLetterISOLanguageName;
                                    if (culture.Equals("en"))
                                        key = field.FieldEn;

                                    var value = attributes[field.FieldName];
                                    if (string.IsNullOrEmpty(value) || value.ToLowerInvariant().Equals("null"))
                                        value = string.Empty;

                                    var elem = new IdentifyElement() { Key = key + ":", Value = value.Trim(), Order = field.Order};
                                    if (!ThematicData!.Contains(elem)) ThematicData.Add(elem);
                                }
                            }


                    }
                }
            }

            // Administrative rows come from the map whose MapServiceName is exactly "a", and they
            // are processed the same way as the thematic rows.
            var admLayerstoTest = App.Locator.Identify.BelmetecMaps.FirstOrDefault(x => x.MapServiceName == "a")?.MapLayersNames;
            if (admLayerstoTest != null)
            {
                var admIdentifyFields = App.Locator.Identify.BelmetecMaps.FirstOrDefault(x => x.MapServiceName == "a")?.IdentifyFields;

                foreach (var layerForAdm in admLayerstoTest)
                {
                    var info = featureInfoResults.FirstOrDefault(x => x.LayerName.Equals(layerForAdm));
                    if (info == null)
                        continue;

                    var attributes = info.Attributes;
                    if (admIdentifyFields != null)
                        foreach (var field in admIdentifyFields)
                        {
                            if (attributes.ContainsKey(field.FieldName))
                            {
                                var key = field.FieldPl;
                                var culture = AppResources.Culture.TwoLetterISOLanguageName;
                                if (culture.Equals("en"))
                                    key = field.FieldEn;

                                var value = attributes[field.FieldName];
                                if (string.IsNullOrEmpty(value) || value.ToLowerInvariant().Equals("null"))
                                    value = string.Empty;

                                var elem = new IdentifyElement() { Key = key + ":", Value = value.Trim(), Order = field.Order};
                                if (!AdmData!.Contains(elem)) AdmData.Add(elem);
                            }
                        }
                }
            }
            // Replaced through the setter, so bindings receive PropertyChanged; OrderBy is stable,
            // so rows with equal Order keep their insertion order.
            AdmData = new ObservableCollection<IdentifyElement>(AdmData.OrderBy(x=>x.Order).ToList());

            // Znajdujemy mapy dla współrzędnej, dla które trzeba wykonać identify
            var mapInfosToQuery = App.Locator.Identify.BelmetecMaps.Where(x => x.MapServiceName.StartsWith("l")).OrderBy(x=> x.MapServiceName[1]).ToList();

            // For each queried map, that map's identify fields are applied to the layers of every
            // queried map, not only its own.
            foreach (var belmetecMap in mapInfosToQuery)
            {
                var identifyFieldsForMap = App.Locator.Identify.BelmetecMaps
                    .FirstOrDefault(x => x.MapId == belmetecMap.MapId)
                    ?.IdentifyFields;

                foreach (var mapInfoToQuery in mapInfosToQuery)
                {
                    foreach (var mapLayerName in mapInfoToQuery.MapLayersNames)
                    {
                        var identifyResult = featureInfoResults.FirstOrDefault(x => x.LayerName.Equals(mapLayerName));
                        if (identifyResult == null)
                            continue;

                        var attributes = identifyResult.Attributes;
                        if (identifyFieldsForMap != null)
                            foreach (var field in identifyFieldsForMap)
                            {
                                if (attributes.ContainsKey(field.FieldName))
                                {
                                    var key = field.FieldPl;
                                    var culture = AppResources.Culture.TwoLetterISOLanguageName;
                                    if (culture.Equals("en"))
                                        key = field.FieldEn;

                                    var value = attributes[field.FieldName];
                                    if (string.IsNullOrEmpty(value) || value.ToLowerInvariant().Equals("null"))
                                        value = string.Empty;

                                    var elem = new IdentifyElement() { Key = key + ":", Value = value.Trim(), Order = field.Order};

                                    // For "adress_forest", an existing row with the same label is
                                    // removed when its value is not longer than the new one.
                                    // Existing "12a" (3) with new "12a-1" (5) removes "12a". If
                                    // the existing value is longer, it stays and the new row is
                                    // still added unless Contains matches it.
                                    if (field.FieldName.Equals("adress_forest") &&
                                        ForestDivisions!.Any(x => x.Key.Equals(key + ":")))
                                    {
                                        var forestDivisionOnList = ForestDivisions!.FirstOrDefault(x => x.Key.Equals(key + ":"));
                                        if (forestDivisionOnList != null)
                                        {
                                            var lengthOnList = forestDivisionOnList.Value!.Length;
                                            if (lengthOnList <= value.Length)
                                                ForestDivisions.Remove(forestDivisionOnList);
                                        }
                                    }

                                    if (!ForestDivisions!.Contains(elem)) ForestDivisions.Add(elem);
                                }
                            }
                    }
                }
            }

            // Sorted copy assigned through the setter, like AdmData, so the view is notified of
            // the new collection.
            ForestDivisions = new ObservableCollection<IdentifyElement>(ForestDivisions.OrderBy(x => x.Order).ToList());

            // On an owner map with at least one thematic row, a row with the StateForests value is
            // added at Order 1 unless a row with the OwnerCatName key is already there.
            if (isOwnerMap && ThematicData.Count > 0)
            {
                var ownerCatElement = ThematicData.FirstOrDefault(x => x.Key.Equals(AppResources.OwnerCatName));
                if (ownerCatElement == null)
                {
                    var el = new IdentifyElement() { Key = AppResources.OwnerCatName, Value = AppResources.StateForests, Order = 1 };
                    ThematicData.Add(el);
                }
            }

            // Each WMS service key contributes one IdentifyGroup per group name in each of its
            // feature infos; no group is built when wmsFeatureInfos is null.
            if (wmsFeatureInfos != null)
                foreach (var key in wmsFeatureInfos.Keys)
                {
                    var serviceInfos = wmsFeatureInfos[key].FeatureInfos;
                    foreach (var serviceInfo in serviceInfos)
                    {
                        foreach (var group in serviceInfo.Keys)
                        {
                            // True only for the first group added in this call, because WmsData
                            // was cleared at the start; the constructor receives the negation.
                            var isFirst = WmsData!.Count == 0;
                            // The title is "key" alone for a blank group name, otherwise "key -
                            // group", e.g. "Ortofoto - warstwa1".
                            var items = new IdentifyGroup(key + (string.IsNullOrEmpty(group.Trim()) ? "" : " - " + group), !isFirst);
                            // Groups named "null", empty groups and groups whose names contain
                            // "exception" or "error" in any case are dropped even though their
                            // title was already built.
                            if (group.Equals("null") || string.IsNullOrEmpty(group) ||
                                group.ToLowerInvariant().Contains("exception") ||
                                group.ToLowerInvariant().Contains("error"))
                                continue;
                            foreach (var attribute in serviceInfo[group].Keys)
                                items.Add(new IdentifyElement() { Key = attribute + ":", Value = serviceInfo[group][attribute] });

                            // An accepted group with no attributes is still listed, with
                            // NoDataVisible set.
                            if (items.Count == 0) items.NoDataVisible = true;
                            WmsData!.Add(items);
                        }
                    }
                }
        }
    }
}
