/*
 * Builds the list of inspectorate packages to download for one thematic map. The page picks a map
 * and a region, and each pick reloads that region's inspectorates through `LoadInspectorates`.
 * Switch changes are gathered in `SelectedInspectoratesList`, keyed by region and inspectorate
 * code, so picks made in several regions add up. `DownloadInspectorates` hands each picked
 * inspectorate to `App.Locator.OfflineData.DownloadInspectorate`. A record that already exists for
 * the map is passed with true, and a new record built with bounds from the database is passed with
 * false. After that the command clears the selection, reloads the list and closes the modal page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using draroTec.Model.BelmetecMaps;
using draroTec.Model.OfflineData;
using draroTec.Services.BelmetecMaps;
using draroTec.Services.OfflineData;
using draroTec.Services.Utilities;
using Xamarin.Forms;

namespace draroTec.ViewModel.OfflineData
{
    /// <summary>
    /// The choice of inspectorate packages to download: a thematic map, a region, and the
    /// inspectorates switched on. Selections of several regions add up until they are downloaded.
    /// </summary>
    public class SelectInspectorateViewModel : BaseViewModel
    {
        /// <summary>
        /// One logger is shared by all instances; it is fetched through `DependencyService` when
        /// the class is first used.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private readonly IDownloadedExtentsService _downloadedExtentsService;
        private readonly IBelmetecMapsService _belmetecMapsService;
        private ObservableCollection<BelmetecMapItem> _mapsList;
        private ObservableCollection<OfflineRegion> _regionsList;
        /// <summary>
        /// Starts empty rather than null, so the page can bind to it before a region is chosen;
        /// `LoadInspectorates` later replaces the whole collection.
        /// </summary>
        private ObservableCollection<OfflineInspectorate> _inspectoratesList = new ObservableCollection<OfflineInspectorate>();
        private BelmetecMapItem _selectedMap;
        private OfflineRegion _selectedRegion;
        /// <summary>
        /// Set by the page; the download command needs it to close the modal page.
        /// </summary>
        public INavigation Navigation;

        /// <summary>
        /// Holds the `OfflineInspectorate` objects that were listed when they were switched on,
        /// possibly from several regions. Entries are compared by region code plus inspectorate
        /// code, never by reference.
        /// </summary>
        public List<OfflineInspectorate> SelectedInspectoratesList { get; } = new List<OfflineInspectorate>();
        public Command DownloadInspectorates { get; set; }
        /// <summary>
        /// Computed, so it raises no change by itself; code that changes the selection raises
        /// `OnPropertyChanged(nameof(DownloadButtonEnabled))` afterwards.
        /// </summary>
        public bool DownloadButtonEnabled => SelectedInspectoratesList.Count > 0;

        public ObservableCollection<BelmetecMapItem> MapsList
        {
            get => _mapsList;
            set
            {
                _mapsList = value;
                OnPropertyChanged(nameof(MapsList));
            }
        }

        public ObservableCollection<OfflineRegion> RegionsList
        {
            get => _regionsList;
            set
            {
                _regionsList = value;
                OnPropertyChanged(nameof(RegionsList));
            }
        }

        public ObservableCollection<OfflineInspectorate> InspectoratesList
        {
            get => _inspectoratesList;
            set
            {
                _inspectoratesList = value;
                OnPropertyChanged(nameof(InspectoratesList));
            }
        }

        /// <summary>
        /// Which inspectorates show as downloading depends on the map, so the list is reloaded.
        /// </summary>
        public BelmetecMapItem SelectedMap
        {
            get => _selectedMap;
            set
            {
                _selectedMap = value;
                OnPropertyChanged(nameof(SelectedMap));
                LoadInspectorates();
            }
        }

        public OfflineRegion SelectedRegion
        {
            get => _selectedRegion;
            set
            {
                _selectedRegion = value;
                OnPropertyChanged(nameof(SelectedRegion));
                // A new region reloads the list, and switches that were picked earlier in that
                // region come back on through `IsInSelectedList`.
                LoadInspectorates();
            }
        }

        public SelectInspectorateViewModel(IDownloadedExtentsService downloadedExtentsService, IBelmetecMapsService belmetecMapsService)
        {
            _downloadedExtentsService = downloadedExtentsService;
            _belmetecMapsService = belmetecMapsService;
            // Fills the map and region choices; the `LanguageChanged` handler below rebuilds both
            // lists, but the chosen map and region fields are left as they are.
            LoadLists();
            // The map names and the national parks region are localized.
            App.Locator.Map.LanguageChanged += (sender, args) => LoadLists();

            DownloadInspectorates = new Command(async () =>
            {
                try
                {
                    // Iterates over a copy, so a switch toggled while the loop awaits the database
                    // cannot change the list being enumerated.
                    foreach (var selected in SelectedInspectoratesList.ToList())
                    {
                        // A package is identified by region, inspectorate and map type, so the
                        // same inspectorate with another map is a new download.
                        var downloaded = App.Locator.OfflineData.DownloadedInspectorates.FirstOrDefault(x =>
                            x.RegionCd == selected.RegionCode && x.InspectorateCd == selected.InspectorateCode &&
                            x.BelmetecMapType == _selectedMap.BelmetecMapType);
                        // A package already downloaded for this map is updated in its place.
                        if (downloaded != null)
                        {
                            // A package that is still downloading is skipped rather than
                            // restarted, but it is still dropped from the selection below.
                            if (!downloaded.IsDownloading)
                            {
                                downloaded.BelmetecMapUrl = _selectedMap.UrlToDownload;
                                App.Locator.OfflineData.DownloadInspectorate(downloaded, true);
                            }
                            continue;
                        }

                        // The bounds come from the region's database rows, matched by inspectorate
                        // code; when no row matches, all four bounds fall back to 0.
                        var inspectorate = (await App.Database.GetInspectorateAsync(selected.RegionCode))
                            .FirstOrDefault(x => x.InspectorateCd == selected.InspectorateCode);
                        App.Locator.OfflineData.DownloadInspectorate(new BelmetecDownloadedInspectorate
                        {
                            InspectorateName = selected.InspectorateName,
                            InspectorateCd = selected.InspectorateCode,
                            RegionCd = selected.RegionCode,
                            BelmetecMap = _selectedMap.BelmetecMapType.Description(),
                            BelmetecMapUrl = _selectedMap.UrlToDownload,
                            XMin = inspectorate?.XMin ?? 0,
                            YMin = inspectorate?.YMin ?? 0,
                            XMax = inspectorate?.XMax ?? 0,
                            YMax = inspectorate?.YMax ?? 0,
                        }, false);
                    }

                    // Clearing comes before the reload, so `IsInSelectedList` finds nothing and
                    // every switch comes back off while the new downloads show as downloading.
                    SelectedInspectoratesList.Clear();
                    LoadInspectorates();
                    OnPropertyChanged(nameof(DownloadButtonEnabled));
                    await Navigation.PopModalAsync();
                }
                catch (Exception e)
                {
                    // A failure in the loop skips the clearing and the close. Downloads started
                    // before the failure keep running, and the selection stays as it was.
                    await Logger.Error(e);
                }
            });
        }

        /// <summary>
        /// The two WMS-only maps cannot be downloaded, so they are left out.
        /// </summary>
        private void LoadLists()
        {
            MapsList = _belmetecMapsService.GetBelmetecMapItems(false);
            RegionsList = _downloadedExtentsService.GetRegions();
        }

        /// <summary>
        /// Lists the region's inspectorates, switched on as selected earlier and marked when their
        /// package for the chosen map is downloading.
        /// </summary>
        private void LoadInspectorates()
        {
            // With no region chosen, an empty list is shown.
            var inspectorates = _selectedRegion == null
                ? new ObservableCollection<OfflineInspectorate>()
                : _downloadedExtentsService.GetInspectorates(_selectedRegion.Code);
            foreach (var inspectorate in inspectorates)
            {
                // With no map chosen, `_selectedMap?.` gives null instead of throwing, and the map
                // type comparison is made against that null.
                inspectorate.IsDownloading = App.Locator.OfflineData.DownloadedInspectorates.Any(x =>
                    x.IsDownloading && x.RegionCd == inspectorate.RegionCode &&
                    x.InspectorateCd == inspectorate.InspectorateCode && x.BelmetecMapType == _selectedMap?.BelmetecMapType);
                // This only turns switches on. A listed inspectorate that is not in the selection
                // keeps whatever `Selected` value the service gave it.
                if (IsInSelectedList(inspectorate))
                    inspectorate.Selected = true;
            }

            InspectoratesList = inspectorates;
        }

        /// <summary>
        /// Matching by codes lets an entry stored from an earlier load find its counterpart among
        /// the objects returned by a later load.
        /// </summary>
        private bool IsInSelectedList(OfflineInspectorate inspectorate) => SelectedInspectoratesList.Any(x =>
            x.RegionCode == inspectorate.RegionCode && x.InspectorateCode == inspectorate.InspectorateCode);

        public int GetSelectedInspectoratesCount() => SelectedInspectoratesList.Count;

        /// <summary>
        /// Called on every switch of a listed inspectorate: the shown region's switches update the
        /// selection, which keeps the other regions' choices.
        /// </summary>
        public void DownloadButtonEnabledPropertyChanged()
        {
            // Example: pick two inspectorates in region A, then one in region B, and the list
            // holds three. Switching one of B's off removes every entry with its codes, and A's
            // two stay.
            foreach (var inspectorate in InspectoratesList)
            {
                if (inspectorate.Selected && !IsInSelectedList(inspectorate))
                    SelectedInspectoratesList.Add(inspectorate);
                else if (!inspectorate.Selected)
                    SelectedInspectoratesList.RemoveAll(x =>
                        x.RegionCode == inspectorate.RegionCode && x.InspectorateCode == inspectorate.InspectorateCode);
            }

            OnPropertyChanged(nameof(DownloadButtonEnabled));
        }
    }
}
