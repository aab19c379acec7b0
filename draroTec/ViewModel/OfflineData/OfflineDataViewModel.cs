using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using draroTec.Model.BelmetecMaps;
using draroTec.Model.OfflineData;
using draroTec.Resources.Localization;
using draroTec.Services;
using draroTec.Services.OfflineData;
using draroTec.Services.Utilities;
using draroTec.Views.OfflineData;
using Mapsui;
using Plugin.DownloadManager;
using Xamarin.Forms;

namespace draroTec.ViewModel.OfflineData
{
    /// <summary>
    /// The downloaded extents and inspectorate packages: their downloads with progress, updates,
    /// cancelling, renaming, deleting and showing them on the map.
    /// </summary>
    public class OfflineDataViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly HttpClient Http = new HttpClient();
        private const string PackageServer = "https://www.forest-data.example/drarotec/";
        private readonly IDownloadedExtentsService _downloadedExtentsService;
        private readonly ISQLiteService _sqliteService = DependencyService.Get<ISQLiteService>();
        private readonly Dictionary<BelmetecDownloadedExtent, CancellationTokenSource> _extentCancellations =
            new Dictionary<BelmetecDownloadedExtent, CancellationTokenSource>();
        private string _progressText;
        private string _progressTextToRead;

        public ObservableCollection<BelmetecDownloadedExtent> DownloadedExtents { get; }
        public ObservableCollection<BelmetecDownloadedInspectorate> DownloadedInspectorates { get; }

        /// <summary>
        /// The package server's date of each map type's newest data; an extent of that map type
        /// stamped earlier needs an update.
        /// </summary>
        public Dictionary<BelmetecMapTypes, DateTime> OfflineDataDates { get; } = new Dictionary<BelmetecMapTypes, DateTime>();

        /// <summary>
        /// Inspectorates selected plus inspectorates downloading may not exceed this.
        /// </summary>
        public int MaxDownloadsAllowed { get; } = 3;

        public string DownloadTilesPackagePrefix => AppResources.BelmetecMaps;
        public string DownloadSubareasPackagePrefix => AppResources.Subareas;

        /// <summary>
        /// One progress text for all inspectorate downloads.
        /// </summary>
        public string ProgressText
        {
            get => _progressText;
            set
            {
                _progressText = value;
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        public string ProgressTextToRead
        {
            get => _progressTextToRead;
            set
            {
                _progressTextToRead = value;
                OnPropertyChanged(nameof(ProgressTextToRead));
            }
        }

        /// <summary>
        /// Offline mode reads the packages, so it is not offered while one is being written.
        /// </summary>
        public bool ShowOnMapEnabled => !DownloadedExtents.Any(x => x.IsDownloading) && GetDownloadingCount() == 0;

        public Command AddExtent { get; set; }
        public Command AddInspectorates { get; set; }
        public Command ShowOnMap { get; set; }
        public Command UpdateData { get; set; }
        public Command CancelDownload { get; set; }
        public Command DeleteData { get; set; }
        public Command RenameExtent { get; set; }

        public OfflineDataViewModel(IDownloadedExtentsService downloadedExtentsService)
        {
            _downloadedExtentsService = downloadedExtentsService;
            DownloadedExtents = _downloadedExtentsService.GetDownloadedExtents();
            DownloadedInspectorates = _downloadedExtentsService.GetDownloadedInspectorates();
            foreach (var extent in DownloadedExtents)
                extent.VisibleChanged += OnVisibleChanged;
            foreach (var inspectorate in DownloadedInspectorates)
                inspectorate.VisibleChanged += OnVisibleChanged;
            InitCommands();
            _ = CheckForUpdates();
        }

        private void InitCommands()
        {
            // The map shows the download buttons and the user frames the extent there; the map
            // then asks for a name and calls DownloadExtent through the page.
            AddExtent = new Command(async () =>
            {
                App.Locator.Map.DownloadButtonVisible = true;
                if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PopToRootAsync();
            });
            AddInspectorates = new Command(async () =>
            {
                if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PushModalAsync(new SelectInspectoratePage());
            });
            ShowOnMap = new Command(async sender =>
            {
                if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PopToRootAsync();
                App.Locator.Map.MapOfflineViewModel.StartOfflineMode(false);
                if (sender is BelmetecDownloadedExtent extent)
                    App.Locator.Map.MapOfflineViewModel.ZoomToFeature(extent);
                else if (sender is BelmetecDownloadedInspectorate inspectorate)
                    App.Locator.Map.MapOfflineViewModel.ZoomToFeature(inspectorate);
            });
            UpdateData = new Command(async sender =>
            {
                try
                {
                    if (sender is BelmetecDownloadedInspectorate inspectorate)
                    {
                        if (GetDownloadingCount() >= MaxDownloadsAllowed)
                        {
                            ShowWarningAboutDownloadingCount();
                            return;
                        }
                        inspectorate.BelmetecMapUrl ??= GetMapUrl(inspectorate.BelmetecMapType);
                        DownloadInspectorate(inspectorate, true);
                    }
                    else if (sender is BelmetecDownloadedExtent extent)
                    {
                        // The extent's stand records come anew, so the stored row goes with them;
                        // the service saves the extent again under a new id once its tiles are in.
                        await App.Database.DeleteExtentAsync(extent);
                        extent.ExtentId = 0;
                        extent.BelmetecMapUrl ??= GetMapUrl(extent.BelmetecMapType);
                        StartExtentDownload(extent, true);
                    }
                }
                catch (Exception e)
                {
                    await Logger.Error(e);
                }
            });
            CancelDownload = new Command(sender =>
            {
                if (sender is BelmetecDownloadedInspectorate inspectorate)
                    CrossDownloadManager.Current.Abort(inspectorate.CurrentDownloadedFile);
                else if (sender is BelmetecDownloadedExtent extent && _extentCancellations.TryGetValue(extent, out var cancellation))
                    cancellation.Cancel();
            });
            DeleteData = new Command(async sender =>
            {
                try
                {
                    // A download still running would call back for an item no longer listed.
                    if (sender is IDownloadedExtent item && !item.IsDownloading)
                        await RemoveData(item);
                }
                catch (Exception e)
                {
                    await Logger.Error(e);
                }
            });
            RenameExtent = new Command(async sender =>
            {
                var extent = (BelmetecDownloadedExtent) sender;
                // The name page edits a copy, so a cancelled edit leaves the extent as it was.
                var edited = new BelmetecDownloadedExtent { Name = extent.Name };
                var editNamePage = new EditNamePage(edited);
                editNamePage.NameEdited += async (o, args) =>
                {
                    try
                    {
                        if (edited.Name == extent.Name) return;
                        // The tile files are found by the extent's name.
                        File.Move(_sqliteService.GetPath(extent.Name + ".mbtiles"), _sqliteService.GetPath(edited.Name + ".mbtiles"));
                        File.Move(_sqliteService.GetPath(extent.Name + "OSM.mbtiles"), _sqliteService.GetPath(edited.Name + "OSM.mbtiles"));
                        extent.Name = edited.Name;
                        await App.Database.SaveExtentAsync(extent);
                        App.Locator.Map.MapOfflineViewModel.RefreshDownloadedExtentsOnMap();
                    }
                    catch (Exception e)
                    {
                        await Logger.Error(e);
                    }
                };
                if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PushModalAsync(editNamePage);
            });
        }

        /// <summary>
        /// The page that the side menu holds, so its state is kept; a new one if the menu holds
        /// none.
        /// </summary>
        public OfflineDataPage GetOfflineDataPage()
        {
            if (App.Locator.MasterMenu.MasterMenuItems.FirstOrDefault(x => x.NavigationPage is OfflineDataPage)?.NavigationPage is OfflineDataPage offlineDataPage)
                return offlineDataPage;

            return new OfflineDataPage();
        }

        /// <summary>
        /// Downloads the tiles and stand records of the extent framed on the map, for the thematic
        /// map shown.
        /// </summary>
        public void DownloadExtent(MRect extent, string name)
        {
            var map = App.Locator.BelmetecMaps.SelectedBelmetecMapItem;
            var newExtent = new BelmetecDownloadedExtent
            {
                Name = name,
                XMin = extent.MinX,
                YMin = extent.MinY,
                XMax = extent.MaxX,
                YMax = extent.MaxY,
                BelmetecMap = map.BelmetecMapType.Description(),
                BelmetecMapUrl = map.UrlToDownload,
            };
            newExtent.VisibleChanged += OnVisibleChanged;
            DownloadedExtents.Add(newExtent);
            StartExtentDownload(newExtent, false);
        }

        /// <summary>
        /// Starts the package download of an inspectorate, listing it first when it is new.
        /// </summary>
        public void DownloadInspectorate(BelmetecDownloadedInspectorate inspectorate, bool forUpdate)
        {
            if (!DownloadedInspectorates.Contains(inspectorate))
            {
                inspectorate.VisibleChanged += OnVisibleChanged;
                DownloadedInspectorates.Add(inspectorate);
            }

            inspectorate.TimeStamp = Now();
            inspectorate.IsSwitchVisible = false;
            inspectorate.IsDownloading = true;
            // The service calls back with the inspectorate the failed or cancelled file belongs to.
            _downloadedExtentsService.DownloadInspectorate(inspectorate, failed => DownloadStopped(failed, true),
                cancelled => DownloadStopped(cancelled, false), forUpdate);
        }

        private void StartExtentDownload(BelmetecDownloadedExtent extent, bool forUpdate)
        {
            var cancellation = new CancellationTokenSource();
            _extentCancellations[extent] = cancellation;
            extent.TimeStamp = Now();
            extent.IsSwitchVisible = false;
            extent.IsDownloading = true;
            // The service fetches the tiles one by one and waits for each, so it runs off the UI
            // thread.
            Task.Run(() => _downloadedExtentsService.DownloadExtent(extent,
                downloaded => Device.BeginInvokeOnMainThread(() =>
                {
                    _extentCancellations.Remove(extent);
                    extent.IsDownloading = false;
                    extent.IsSwitchVisible = true;
                }),
                failed => DownloadStopped(failed, true),
                cancelled => DownloadStopped(cancelled, false),
                forUpdate, cancellation.Token));
        }

        /// <summary>
        /// Ends a failed or cancelled download. A new download leaves nothing half done behind,
        /// and neither does an extent update, whose old row is already gone; an inspectorate
        /// update keeps the package it had, since its files are replaced only once complete.
        /// </summary>
        private void DownloadStopped(IDownloadedExtent item, bool failed)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (item is BelmetecDownloadedExtent extent)
                        _extentCancellations.Remove(extent);
                    item.IsDownloading = false;
                    item.IsSwitchVisible = true;
                    item.ProgressValue = 0;
                    if (!(item is BelmetecDownloadedInspectorate inspectorate && inspectorate.ForUpdate))
                        await RemoveData(item);
                    if (failed)
                        await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.OperationFailed, "OK");
                }
                catch (Exception e)
                {
                    await Logger.Error(e);
                }
            });
        }

        /// <summary>
        /// Deletes the item's rows, with its stand records, and its tile files, and takes it off
        /// the list and the map.
        /// </summary>
        private async Task RemoveData(IDownloadedExtent item)
        {
            if (item is BelmetecDownloadedExtent extent)
            {
                await App.Database.DeleteExtentAsync(extent);
                DownloadedExtents.Remove(extent);
                App.Locator.Map.MapOfflineViewModel.RefreshDownloadedExtentsOnMap();
                File.Delete(_sqliteService.GetPath(extent.Name + ".mbtiles"));
                File.Delete(_sqliteService.GetPath(extent.Name + "OSM.mbtiles"));
            }
            else if (item is BelmetecDownloadedInspectorate inspectorate)
            {
                await App.Database.DeleteInspectorateAsync(inspectorate);
                DownloadedInspectorates.Remove(inspectorate);
                App.Locator.Map.MapOfflineViewModel.RefreshDownloadedInspectoratesOnMap();
                // A package may hold a second file, "_1", as the map reads them.
                string path = _sqliteService.GetPath(Path.Combine(inspectorate.BelmetecMapType.Description(), inspectorate.InspectorateName));
                File.Delete(path + ".mbtiles");
                File.Delete(path + "_1.mbtiles");
            }
        }

        /// <summary>
        /// Saves the shown state and redraws the offline layers, which the map does only while
        /// offline.
        /// </summary>
        private async void OnVisibleChanged(object sender, EventArgs e)
        {
            try
            {
                if (sender is BelmetecDownloadedExtent extent)
                {
                    await App.Database.SaveExtentAsync(extent);
                    App.Locator.Map.MapOfflineViewModel.RefreshDownloadedExtentsOnMap();
                }
                else
                {
                    await App.Database.SaveInspectorateAsync((BelmetecDownloadedInspectorate) sender);
                    App.Locator.Map.MapOfflineViewModel.RefreshDownloadedInspectoratesOnMap();
                }
            }
            catch (Exception exception)
            {
                await Logger.Error(exception);
            }
        }

        /// <summary>
        /// Reads the package server's dates (HTTP Last-Modified): of each map type's package folder
        /// for the extents, and of each inspectorate's own package. A date that cannot be had
        /// leaves its items without an update.
        /// </summary>
        public async Task CheckForUpdates()
        {
            foreach (var mapType in DownloadedExtents.Select(x => x.BelmetecMapType).Distinct().ToList())
            {
                var date = await GetLastModified(PackageServer + mapType.Description() + "/");
                if (date != null)
                    OfflineDataDates[mapType] = date.Value;
            }

            foreach (var inspectorate in DownloadedInspectorates.ToList())
            {
                var date = await GetLastModified(PackageServer + inspectorate.BelmetecMapType.Description() + "/" +
                                                 inspectorate.RegionCd + "-" + inspectorate.InspectorateCd + "_" +
                                                 _downloadedExtentsService.RemovePolishCharsAndSpaces(inspectorate.InspectorateName) +
                                                 ".mbtiles.zip");
                if (date != null)
                    inspectorate.CurrentPackageTimeStamp = date.Value;
            }

            // Setting a stamp again announces UpdateNeeded, which compares it with these dates.
            foreach (var extent in DownloadedExtents)
                extent.TimeStamp = extent.TimeStamp;
            foreach (var inspectorate in DownloadedInspectorates)
                inspectorate.TimeStamp = inspectorate.TimeStamp;
        }

        private static async Task<DateTime?> GetLastModified(string url)
        {
            try
            {
                using (var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, ServerSetting.Redirect(url))))
                    return response.IsSuccessStatusCode ? response.Content.Headers.LastModified?.LocalDateTime : null;
            }
            catch (Exception e)
            {
                await Logger.Error(e, url);
                return null;
            }
        }

        /// <summary>
        /// The tile address of a map type; a row read from the database has none.
        /// </summary>
        private static string GetMapUrl(BelmetecMapTypes mapType) =>
            App.Locator.BelmetecMaps.BelmetecMapItems.First(x => x.BelmetecMapType == mapType).UrlToDownload;

        /// <summary>
        /// The stamps are written in the app's "dd-MM-yyyy HH:mm" form, which TimeStampAsDateTime reads.
        /// </summary>
        private static string Now() => DateTime.Now.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);

        public void ChangeShowOnMapEnabledProperty() => OnPropertyChanged(nameof(ShowOnMapEnabled));

        /// <summary>
        /// Offline selections do not carry over: nothing stays shown.
        /// </summary>
        public void DeselectAllOfflineData()
        {
            foreach (var extent in DownloadedExtents)
                extent.Visible = false;
            foreach (var inspectorate in DownloadedInspectorates)
                inspectorate.Visible = false;
        }

        public int GetDownloadingCount() => DownloadedInspectorates.Count(x => x.IsDownloading);

        /// <summary>
        /// Called from a property setter, so the alert is not awaited.
        /// </summary>
        public void ShowWarningAboutDownloadingCount()
        {
            Application.Current.MainPage.DisplayAlert(AppResources.Warning,
                string.Format(AppResources.MaxDownloadsWarning, MaxDownloadsAllowed), "OK");
        }
    }
}
