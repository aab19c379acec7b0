/*
 * Lists regions and forest inspectorates from the local database and downloads two kinds of
 * offline map data, reporting progress through the progress properties of the item being
 * downloaded. An extent is fetched tile by tile over HTTP for zoom levels 10–17 into two .mbtiles
 * databases, and then its subareas come from one ArcGIS identify request and are saved with the
 * extent's ID. An inspectorate is fetched as a zipped .mbtiles package through the plugin download
 * manager. Its status events unzip the package and, when needed, start a second download of a
 * zipped SQLite file whose subareas are copied into App.Database. Download events are matched to
 * their inspectorate through CurrentDownloadedFile, and the error and cancel callbacks sit in
 * fields that all inspectorate downloads share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BruTile;
using BruTile.Cache;
using BruTile.MbTiles;
using BruTile.Predefined;
using BruTile.Web;
using GeometryUtils;
using draroTec.Model.BelmetecMaps;
using draroTec.Model.DatabaseItems;
using draroTec.Model.OfflineData;
using draroTec.Resources.Localization;
using draroTec.Services.Utilities;
using draroTec.Model.Search;
using Mapsui;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Forms;
using NetTopologySuite.IO;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using File = System.IO.File;

namespace draroTec.Services.OfflineData
{
    public class DownloadedExtentsService : IDownloadedExtentsService
    {
        /// <summary>
        /// Resolved once, when the type is first used, through the Xamarin.Forms DependencyService,
        /// so an ILogManager must be registered before then.
        /// </summary>
        private static readonly ILogger Logger = Xamarin.Forms.DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// Resolves file and folder paths for the downloaded packages and opens the per-area
        /// .mbtiles connections.
        /// </summary>
        private readonly ISQLiteService _sqliteService = Xamarin.Forms.DependencyService.Get<ISQLiteService>();
        private readonly PolygonUtils _polygonUtils;
        /// <summary>
        /// One HttpClient is shared by every tile request of every instance, and each request
        /// carries this User-Agent header.
        /// </summary>
        private static readonly HttpClient TileClient = new HttpClient { DefaultRequestHeaders = { { "User-Agent", "drarotec" } } };
        
        public DownloadedExtentsService()
        {
            _polygonUtils = new PolygonUtils();

            // Every file later created through CrossDownloadManager.Current gets its destination
            // from its own URL. Any new instance of the service sets this rule again on the shared
            // manager.
            CrossDownloadManager.Current.PathNameForDownloadedFile =
                file => GetDownloadedFilePathFromUrl(file.Url);
        }

        #region core methods

        public ObservableCollection<BelmetecDownloadedExtent> GetDownloadedExtents()
        {
            // Blocks on the asynchronous query with .Result and wraps the list so the UI can bind
            // to it.
            List<BelmetecDownloadedExtent> extents = App.Database.GetDownloadedExtentsAsync().Result;
            return new ObservableCollection<BelmetecDownloadedExtent>(extents);
        }

        public ObservableCollection<BelmetecDownloadedInspectorate> GetDownloadedInspectorates()
        {
            List<BelmetecDownloadedInspectorate> inspectorates = App.Database.GetDownloadedInspectoratesAsync().Result;
            return new ObservableCollection<BelmetecDownloadedInspectorate>(inspectorates);
        }

        public ObservableCollection<OfflineRegion> GetRegions()
        {
            // Regions are sorted by name. Names are trimmed only when they are copied into
            // OfflineRegion below.
            List<Region> regions = App.Database.GetRegionAsync().Result.OrderBy(x => x.RegionName).ToList();

            var listRegions = new ObservableCollection<OfflineRegion>();

            foreach (var region in regions)
            {
                listRegions.Add(new OfflineRegion
                {
                    Code = region.RegionCd,
                    RegionName = region.RegionName.Trim()
                });
            }

            // A pseudo-region with code "98" is always added last, after the sorted regions.
            // GetInspectorates and the inspectorate completion handler give this code special
            // treatment.
            listRegions.Add(new OfflineRegion {Code = "98", RegionName = AppResources.NationalParks});

            return listRegions;
        }

        public ObservableCollection<OfflineInspectorate> GetInspectorates(string regionCode)
        {
            List<Inspectorate> inspectoratesUnfiltered =
                App.Database.GetInspectorateAsync(regionCode).Result.OrderBy(x => x.InspectorateName).ToList()
                    .ToList();
            var inspectorates = new List<Inspectorate>(inspectoratesUnfiltered);
            // For the pseudo-region "98", only inspectorates whose numeric code is 71 or more are
            // kept. For example, "75" stays and "12" is dropped. int.Parse throws on a code that
            // is not numeric.
            if (regionCode == "98")
            {
                inspectorates = inspectorates.Where(x => int.Parse(x.InspectorateCd) >= 71).ToList();
            }

            var listInspectorates = new ObservableCollection<OfflineInspectorate>();

            foreach (var forestDistrict in inspectorates)
            {
                listInspectorates.Add(new OfflineInspectorate
                {
                    InspectorateCode = forestDistrict.InspectorateCd,
                    InspectorateName = forestDistrict.InspectorateName.Trim(),
                    RegionCode = forestDistrict.RegionCd.Trim()
                });
            }

            return listInspectorates;
        }

        /// <summary>
        /// This is async void, so callers can't await it and learn the outcome only from the
        /// callbacks. Tiles are downloaded first, then the extent is saved, and then the subarea
        /// request starts. Cancellation is only checked during the tile download. The success
        /// callback is never called here; DownloadSubareas calls it later from its event handler.
        /// </summary>
        public async void DownloadExtent(BelmetecDownloadedExtent extentToDownload,
            Action<IDownloadedExtent> afterSuccessfulDownload, Action<IDownloadedExtent> afterDownloadError, Action<IDownloadedExtent> afterCancellingDownload, bool forUpdate, CancellationToken cancellationToken)
        {
            try
            {
                await DownloadTiles(extentToDownload, cancellationToken);

                // The extent record is written only after both tile databases have been filled, so
                // a failed or cancelled tile download leaves no saved extent.
                await App.Database.SaveExtentAsync(extentToDownload);

                // Returns as soon as the identify request is issued. Success or failure is
                // reported later from the ArcGIS events.
                this.DownloadSubareas<BelmetecDownloadedExtentSubarea>(extentToDownload.ExtentId, extentToDownload, forUpdate,
                    afterSuccessfulDownload, afterDownloadError);
            }
            catch (OperationCanceledException e)
            {
                // Reached when the token is cancelled between two tile requests in GetTilesList.
                afterCancellingDownload.Invoke(extentToDownload);
                await Logger.Error(e, "Pobieranie zasięgu anulowano.");
            }
            catch (Exception e)
            {
                afterDownloadError.Invoke(extentToDownload);
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// These fields hold the callbacks from the most recent DownloadInspectorate call. Every
        /// running inspectorate download reports through them, including ones started earlier.
        /// </summary>
        private Action<IDownloadedExtent> _afterDownloadingError;
        private Action<IDownloadedExtent> _afterCancellingDownload;
        
        /// <summary>
        /// Starts the tile-package download and returns at once. Completion is shown by the
        /// IsDownloading and IsSwitchVisible flags, which the status handlers set, rather than by a
        /// callback.
        /// </summary>
        public void DownloadInspectorate(BelmetecDownloadedInspectorate inspectorateToDownload,
            Action<IDownloadedExtent> afterDownloadError, Action<IDownloadedExtent> afterCancellingDownload, bool forUpdate)
        {
            _afterDownloadingError = afterDownloadError;
            _afterCancellingDownload = afterCancellingDownload;
            // Example: region "05", code "12" and name "STARA ŁĄKA" give
            // "05-12_STARA_LAKA.mbtiles.zip". GetInspectorateFromUrl reads the region and code
            // back from the first five characters of this name.
            string fileName = inspectorateToDownload.RegionCd + "-" + inspectorateToDownload.InspectorateCd + "_" +
                              RemovePolishCharsAndSpaces(
                                  inspectorateToDownload.InspectorateName) + ".mbtiles.zip";
            var path = _sqliteService.GetPath(inspectorateToDownload.BelmetecMapType);
            // The first URL segment containing "draroTec" becomes the map folder. If no segment
            // matches, null is concatenated and the path segment is empty.
            var containsMap = inspectorateToDownload.BelmetecMapUrl.Split('/')
                .FirstOrDefault(x => x.Contains("draroTec"));
            // Kept on the item because the completion handler reads it later to decide whether to
            // fetch subareas.
            inspectorateToDownload.ForUpdate = forUpdate;
            // GetDownloadedFilePathFromUrl splits this URL on '/' and '?', so the "?ref=" query
            // never becomes part of the local file name.
            var uri = new Uri("https://www.forest-data.example/drarotec/" +
                              containsMap + "/" + fileName + "?ref=" + App.GetDeviceInfo());
            var file = CrossDownloadManager.Current.CreateDownloadFile(ServerSetting.Redirect(uri.ToString()));
            // This link is how GetInspectorateByFile finds the inspectorate again from the sender
            // of each download event.
            inspectorateToDownload.CurrentDownloadedFile = file;
            // The handler is attached before Start, so no status or progress change is missed.
            file.PropertyChanged += File_PropertyChanged;
            CrossDownloadManager.Current.Start(file);
        }
        /// <summary>
        /// Parses a download URL back into an inspectorate. The .zip segment gives the region from
        /// characters 0–1 and the code from characters 3–4, so "05-12_X.mbtiles.zip" gives "05" and
        /// "12". When a segment contains "mapa" (any case), the map type must match as well.
        /// Returns null if nothing matches, and Substring throws on a .zip segment shorter than
        /// five characters.
        /// </summary>
        private BelmetecDownloadedInspectorate GetInspectorateFromUrl(string url)
        {
            var splittedUrl = url.Split('/', '?');
            var elementWithMap = splittedUrl.FirstOrDefault(x => x.ToLowerInvariant().Contains("mapa"));
            var zipElement = splittedUrl.FirstOrDefault(x => x.Contains(".zip"));
            var regionFromUrl = zipElement?.Substring(0, 2);
            var inspectorateFromUrl = zipElement?.Substring(3, 2);
            return elementWithMap == null
                ? App.Locator.OfflineData.DownloadedInspectorates.FirstOrDefault(x =>
                    x.RegionCd.Equals(regionFromUrl) && x.InspectorateCd.Equals(inspectorateFromUrl))
                : App.Locator.OfflineData.DownloadedInspectorates.FirstOrDefault(
                    x => x.RegionCd.Equals(regionFromUrl) && x.InspectorateCd.Equals(inspectorateFromUrl) &&
                         x.BelmetecMap == EnumHelpers.MapNameToMapType(elementWithMap));
        }

        /// <summary>
        /// Matches by the download file object. Returns null if the inspectorate isn't in the
        /// DownloadedInspectorates collection.
        /// </summary>
        private BelmetecDownloadedInspectorate GetInspectorateByFile(IDownloadFile file)
        {
            return App.Locator.OfflineData.DownloadedInspectorates.FirstOrDefault(x =>
                x.CurrentDownloadedFile != null && x.CurrentDownloadedFile.Equals(file));
        }
        
        /// <summary>
        /// Builds the local destination from the .zip segment of the URL, with the query already
        /// cut off by the '?' split. For ".../wydzielenia/05-12_X.sqlite.zip?ref=..." no segment
        /// contains "mapa", so the result is GetPath("05-12_X.sqlite.zip"). When a "mapa" segment
        /// exists, the file goes under that map type's folder instead.
        /// </summary>
        private string GetDownloadedFilePathFromUrl(string url)
        {
            var splittedUrl = url.Split('/', '?');
            var elementWithMap = splittedUrl.FirstOrDefault(x => x.ToLowerInvariant().Contains("mapa"));
            var zipElement = splittedUrl.FirstOrDefault(x => x.Contains(".zip"));
            
            return elementWithMap != null ? _sqliteService.GetPath(Path.Combine(EnumHelpers.MapNameToMapType(elementWithMap), zipElement)) : _sqliteService.GetPath(zipElement);
        }
        
        /// <summary>
        /// Runs on every property change of a tile-package download. It handles status changes and
        /// byte-count changes separately, and one event can only be one of the two.
        /// </summary>
        private async void File_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var downloadFile = (IDownloadFile) sender;
            // The lookup runs for every event. It finds the item only while its
            // CurrentDownloadedFile is still this file.
            var inspectorateToDownload = GetInspectorateByFile(downloadFile);
            if (e.PropertyName == nameof(IDownloadFile.Status))
            {
                switch (((IDownloadFile) sender).Status)
                {
                    case DownloadFileStatus.COMPLETED:

                        await App.Database.SaveInspectorateAsync(inspectorateToDownload);
                        var zipFileName = downloadFile.DestinationPathName.Replace("file://", "");
                        // The tiles Unzip writes each archive entry as <InspectorateName>.mbtiles
                        // into the folder of the inspectorate's map type.
                        try
                        {
                            if (inspectorateToDownload.InspectorateCd == "79")
                                Unzip(zipFileName, inspectorateToDownload.InspectorateName,
                                    inspectorateToDownload.BelmetecMapType);
                            else
                                Unzip(zipFileName, inspectorateToDownload.InspectorateName,
                                    inspectorateToDownload.BelmetecMapType);
                        }
                        catch (Exception)
                        {
                            // A damaged package (Unzip has logged it) ends as a failed download,
                            // which takes the district saved above off again.
                            DeleteZipFile(zipFileName);
                            _afterDownloadingError.Invoke(inspectorateToDownload);
                            break;
                        }
                        // The archive is removed only after it was extracted; the failure path
                        // removes it in the catch above.
                        DeleteZipFile(zipFileName);


                        // The condition reduces to (not ForUpdate and subareas already downloaded)
                        // or region "98"; in that case the download ends here. Example: a first
                        // download in region "05" with no subareas stored yet takes the else
                        // branch and fetches the subarea package. An update always takes the else
                        // branch, except in region "98".
                        if (!(inspectorateToDownload.ForUpdate ||
                            !App.Database.WereSubareasDownloaded(inspectorateToDownload.RegionCd,
                                inspectorateToDownload.InspectorateCd)) || inspectorateToDownload.RegionCd=="98")
                        {
                            // These two flags are the only sign of success for the UI; no callback
                            // is invoked.
                            inspectorateToDownload.IsDownloading = false;
                            inspectorateToDownload.IsSwitchVisible = true;
                        }
                        else
                        {
                            // The name follows the tile package's pattern with ".sqlite" instead
                            // of ".mbtiles". The URL adds ".zip", and this matches what
                            // SubareasFile_PropertyChanged strips off again.
                            string fileName = inspectorateToDownload.RegionCd + "-" +
                                              inspectorateToDownload.InspectorateCd +
                                              "_" + RemovePolishCharsAndSpaces(inspectorateToDownload.InspectorateName) +
                                              ".sqlite";
                            var uri = new Uri("https://www.forest-data.example/drarotec/wydzielenia/" +
                                              fileName + ".zip?ref=" + App.GetDeviceInfo());
                            IDownloadFile subareasFile = CrossDownloadManager.Current.CreateDownloadFile(ServerSetting.Redirect(uri.ToString()));
                            // Swapping the link means later events from the finished tile file no
                            // longer find this inspectorate, while events from the subarea file
                            // do.
                            inspectorateToDownload.CurrentDownloadedFile = subareasFile;
                            // A separate handler is used because completion of this file means
                            // copying subareas into the database rather than extracting tiles.
                            subareasFile.PropertyChanged += SubareasFile_PropertyChanged;
                            CrossDownloadManager.Current.Start(subareasFile);
                        }

                        break;
                    // The partial archive is removed before the shared error callback runs.
                    case DownloadFileStatus.FAILED:
                        DeleteZipFile(downloadFile.DestinationPathName.Replace("file://", ""));
                        _afterDownloadingError.Invoke(inspectorateToDownload);
                        break;
                    // Cancellation also removes the partial file, and then reports through the
                    // shared cancel callback.
                    case DownloadFileStatus.CANCELED:
                        DeleteZipFile(downloadFile.DestinationPathName.Replace("file://", ""));
                        _afterCancellingDownload.Invoke(inspectorateToDownload);
                        break;
                }
            }

            if (e.PropertyName == nameof(IDownloadFile.TotalBytesWritten) ||
                e.PropertyName == nameof(IDownloadFile.TotalBytesExpected))
            {
                float bytesExpected = ((IDownloadFile) sender).TotalBytesExpected;
                float bytesWritten = ((IDownloadFile) sender).TotalBytesWritten;
                // Converts the size to megabytes with one decimal; for example, 52428800 bytes
                // gives "50".
                string totalMegaBytes = $"{Math.Round(bytesExpected / (1024.0 * 1024), 1)}";
                // An expected size of 0 or less means the size is not known yet, and this check
                // also avoids dividing by zero.
                if (bytesExpected > 0)
                {
                    // Example: 13107200 of 52428800 bytes gives 0.25, so the text reads "<prefix>
                    // 50MB (25%)".
                    double progressValue = Math.Round((double) bytesWritten / bytesExpected, 2);
                    inspectorateToDownload.ProgressValue = progressValue;
                    inspectorateToDownload.ProgressText =
                        $"{App.Locator.OfflineData.DownloadTilesPackagePrefix} {totalMegaBytes}MB ({progressValue * 100}%)";
                    inspectorateToDownload.ProgressTextToRead =  inspectorateToDownload.ProgressText;
                }
            }
        }
        
        /// <summary>
        /// Handles the subarea-package download in the same shape as File_PropertyChanged. On
        /// completion it extracts a SQLite file, copies its subareas into App.Database, and deletes
        /// the temporary database.
        /// </summary>
        private async void SubareasFile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var downloadFile = (IDownloadFile) sender;
            var inspectorateToDownload = GetInspectorateByFile(downloadFile);
            if (e.PropertyName == nameof(IDownloadFile.Status))
            {
                switch (((IDownloadFile) sender).Status)
                {
                    case DownloadFileStatus.COMPLETED:
                        var fileName = downloadFile.DestinationPathName.Replace(".zip", "").Replace("file://", "");
                        try
                        {
                            Unzip(fileName);
                        }
                        catch (Exception)
                        {
                            DeleteZipFile(fileName + ".zip");
                            _afterDownloadingError.Invoke(inspectorateToDownload);
                            break;
                        }
                        DeleteZipFile(fileName + ".zip");
                        // The copy must finish before the temporary database is deleted on the
                        // next line.
                        await App.Database.CopySubareas(_sqliteService.GetPath(fileName), inspectorateToDownload);
                        _sqliteService.DeleteSqliteDatabase(fileName);
                        // The completion flags are set only after the subareas are stored. A
                        // failure in the copy above is not caught here, so it leaves the item
                        // marked as still downloading.
                        inspectorateToDownload.IsDownloading = false;
                        inspectorateToDownload.IsSwitchVisible = true;
                        break;
                    case DownloadFileStatus.FAILED:
                        DeleteZipFile(downloadFile.DestinationPathName.Replace("file://", ""));
                        _afterDownloadingError.Invoke(inspectorateToDownload);
                        break;
                    case DownloadFileStatus.CANCELED:
                        DeleteZipFile(downloadFile.DestinationPathName.Replace("file://", ""));
                        _afterCancellingDownload.Invoke(inspectorateToDownload);
                        break;
                }
            }

            // Progress is reported as in the tile handler, with the subareas prefix in the text.
            if (e.PropertyName == nameof(IDownloadFile.TotalBytesWritten) ||
                e.PropertyName == nameof(IDownloadFile.TotalBytesExpected))
            {
                float bytesExpected = ((IDownloadFile) sender).TotalBytesExpected;
                float bytesWritten = ((IDownloadFile) sender).TotalBytesWritten;
                string totalMegaBytes = $"{Math.Round(bytesExpected / (1024.0 * 1024), 1)}";
                if (bytesExpected > 0)
                {
                    double progressValue = Math.Round((double) bytesWritten / bytesExpected, 2);
                    inspectorateToDownload.ProgressValue = progressValue;
                    inspectorateToDownload.ProgressText =
                        $"{App.Locator.OfflineData.DownloadSubareasPackagePrefix} {totalMegaBytes}MB ({progressValue * 100}%)";
                    inspectorateToDownload.ProgressTextToRead =  inspectorateToDownload.ProgressText;
                }
            }
        }

        #endregion

        #region utility methods

        /// <summary>
        /// Only uppercase Polish letters are mapped, so lowercase ones such as 'ł' pass through
        /// unchanged. Spaces become underscores; for example, "STARA ŁĄKA" becomes "STARA_LAKA".
        /// </summary>
        public string RemovePolishCharsAndSpaces(string inspectorateName)
        {
            return inspectorateName
                .Replace('Ą', 'A')
                .Replace('Ę', 'E')
                .Replace('Ó', 'O')
                .Replace('Ś', 'S')
                .Replace('Ć', 'C')
                .Replace('Ż', 'Z')
                .Replace('Ź', 'Z')
                .Replace('Ń', 'N')
                .Replace('Ł', 'L')
                .Replace(' ', '_');
        }

        /// <summary>
        /// Entry names are ignored except to skip directory entries. The first entry is written as
        /// &lt;name&gt;.mbtiles, and later entries get "_1", "_2" and so on. The index grows before
        /// the directory check, so for the entries [dir/, a, b], a is written as "_1" and b as
        /// "_2".
        /// </summary>
        private void Unzip(string zipFileName, string inspectorateName, BelmetecMapTypes belmetecMapType)
        {
            try
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipInputStream zipInputStream =
                    new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(zipFileName)))
                {
                    ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry;

                    int index = 0;
                    while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                    {
                        string fileName = Path.GetFileName(zipEntry.Name);
                        string attachment = string.Empty;
                        if (index > 0)
                        {
                            attachment = "_" + index.ToString();
                        }

                        // GetPath with a map type gives that map's folder, and an existing file of
                        // the same name is overwritten by File.Create.
                        string outFilePath = Path.GetFullPath(Path.Combine(
                            _sqliteService.GetPath(belmetecMapType), inspectorateName + attachment + ".mbtiles"));
                            
                        index++;
                        if (fileName != string.Empty)
                        {
                            using (FileStream streamWriter = File.Create(outFilePath))
                            {
                                // Copies the current entry in 2048-byte blocks until Read returns
                                // 0, which marks the end of that entry.
                                byte[] data = new byte[2048];
                                while (true)
                                {
                                    int size = zipInputStream.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and then rethrown, so the caller's catch can delete the
                // archive and report an error.
                Logger.Error(e, "Błąd podczas rozpakowywania paczki kafli " + zipFileName);
                throw;
            }
        }

        /// <summary>
        /// Reads GetPath(fileName + ".zip") and writes entries to GetPath(fileName). With several
        /// entries, each File.Create truncates the same file, so only the last entry's bytes
        /// remain.
        /// </summary>
        private void Unzip(string fileName)
        {
            try
            {
                string zipFilePath = _sqliteService.GetPath(fileName + ".zip");
                using (ICSharpCode.SharpZipLib.Zip.ZipInputStream zipInputStream =
                    new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(zipFilePath)))
                {
                    while (zipInputStream.GetNextEntry() != null)
                    {
                        string outFilePath =
                            Path.GetFullPath(_sqliteService.GetPath(fileName));
                        if (fileName != string.Empty)
                        {
                            using (FileStream streamWriter = File.Create(outFilePath))
                            {
                                byte[] data = new byte[2048];

                                while (true)
                                {
                                    int size = zipInputStream.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Błąd podczas rozpakowywania paczki wektorów " + fileName);
                throw;
            }
        }

        /// <summary>
        /// Deletes a file resolved through GetPath if it exists. On failure it logs, waits one
        /// second, and tries once more. A second failure is only logged, so callers always carry
        /// on.
        /// </summary>
        private void DeleteZipFile(string fileName)
        {
            try
            {
                if (File.Exists(_sqliteService.GetPath(fileName)))
                    File.Delete(_sqliteService.GetPath(fileName));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Błąd podczas usuwania pliku " + fileName);
                // Blocks the calling thread for the one-second pause before the retry.
                Task.Delay(1000).Wait();
                try
                {
                    if (File.Exists(_sqliteService.GetPath(fileName)))
                        File.Delete(_sqliteService.GetPath(fileName));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Błąd podczas ponownego usuwania pliku " + fileName);
                }
            }
        }
        
        /// <summary>
        /// Makes two passes over the same extent. The map layer goes into &lt;Name&gt;.mbtiles, and
        /// then the OSM-style layer goes into &lt;Name&gt;OSM.mbtiles. Each pass downloads fully
        /// into memory before anything is written.
        /// </summary>
        private async Task DownloadTiles(BelmetecDownloadedExtent extentToDownload, CancellationToken cancellationToken)
        {
            // No separator is added, so BelmetecMapUrl must end with '/' for the template to form
            // its own path. This template orders the path as {z}/{y}/{x}, while the OSM template
            // below uses {z}/{x}/{y}.
            var url = extentToDownload.BelmetecMapUrl + "{z}/{y}/{x}?ref=" + App.GetDeviceInfo();
            List<Tile> tilesList = this.GetTilesList(url, extentToDownload, cancellationToken,
                App.Locator.OfflineData.DownloadTilesPackagePrefix);
            await this.InsertTilesAsync(tilesList, extentToDownload.Name);

            var urlOsm = "https://tiles.forest-data.example/hot/{z}/{x}/{y}.png";
            tilesList = this.GetTilesList(urlOsm, extentToDownload, cancellationToken,
                "OSM");
            await this.InsertTilesAsync(tilesList, extentToDownload.Name + "OSM");
        }
        
        /// <summary>
        /// Lists every tile that covers the extent at levels 10 to 17 and downloads them one at a
        /// time, blocking on each request. It updates the extent's progress after each tile and
        /// returns the tiles only once all of them have arrived.
        /// </summary>
        private List<Tile> GetTilesList(string url, BelmetecDownloadedExtent extentToDownload, CancellationToken cancellationToken, string mapType)
        {
            // The bounds are used as coordinates of the spherical Mercator schema below.
            var extent = new Extent(extentToDownload.XMin, extentToDownload.YMin, extentToDownload.XMax,
                extentToDownload.YMax);
            // YAxis.OSM numbers rows from the top, matching the {y} in the URL templates. The
            // schema covers levels 10 to 17 only.
            var schema = new GlobalSphericalMercator(YAxis.OSM, 10, 17, null);
        
            var tileSource = new HttpTileSource(schema, url, null, null, "belmetec", configureHttpRequestMessage: ServerSetting.Redirect);

            var tileInfos = new List<TileInfo>();
            // The count grows about fourfold per level. An extent that exactly matches one
            // level-10 tile needs about 1+4+16+…+16384 = 21845 tiles.
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 10).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 11).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 12).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 13).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 14).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 15).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 16).ToList());
            tileInfos.AddRange(tileSource.Schema.GetTileInfos(extent, 17).ToList());
            
            // Keyed by TileInfo, so a tile listed twice is stored only once.
            var tilesBuffer = new Dictionary<TileInfo, byte[]>();
            var tiles = new List<Tile>();

            extentToDownload.ProgressValue = 0;
            
            var tilesDone = 0;
            var tilesTotal = tileInfos.Count;

            try
            {
                foreach (var tileInfo in tileInfos)
                {
                    // Checked before each request, so cancelling stops the download between tiles.
                    // The resulting OperationCanceledException reaches DownloadExtent.
                    if (cancellationToken.IsCancellationRequested)
                        cancellationToken.ThrowIfCancellationRequested();
                    
                    try
                    {
                        // A tile that fails to download is logged and fails the download, which
                        // DownloadExtent reports as an error, so no extent is kept with tiles
                        // missing.
                        tilesBuffer[tileInfo] = tileSource.GetTileAsync(TileClient, tileInfo).Result;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        throw;
                    }

                    // tilesDone++ uses the count before this tile. With 4 tiles the values are 0,
                    // 0.25, 0.5 and 0.75, so 100% is never shown here.
                    var progressValue = Math.Round((double) tilesDone++ / tilesTotal, 2);
                    extentToDownload.ProgressValue = progressValue;
                    extentToDownload.ProgressText =
                        $"{mapType} {progressValue * 100}%";
                    extentToDownload.ProgressTextToRead =
                        extentToDownload.Name + " " + $"{mapType} {progressValue * 100}%";
                }

                foreach (var tileInfo in tilesBuffer.Keys)
                {
                    // The zoom level is converted to int for the Tile row, and the column and row
                    // are used as they are.
                    tiles.Add(new Tile(Convert.ToInt32(tileInfo.Index.Level), tileInfo.Index.Col, tileInfo.Index.Row,
                        tilesBuffer[tileInfo]));
                }

                return tiles;
            }
            catch (OperationCanceledException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends one ArcGIS identify request over the extent and saves each result as a T row
        /// tagged with extentId. The outcome arrives later through IdentifyFinished or
        /// IdentifyFailed. Progress steps by counter/4: 0 here, then 0.25, 0.5, 0.75 and 1.0 in the
        /// finished handler.
        /// </summary>
        private void DownloadSubareas<T>(int extentId, BelmetecDownloadedExtent downloadedExtent, bool forUpdate,
            Action<IDownloadedExtent> afterDownload, Action<IDownloadedExtent> afterDownloadError)
            where T : BelmetecDownloadedSubarea, new()
        {
            var arcGis = new ArcGISRequests("https://mobile-mapserver.forest-data.example");

            string mapType = App.Locator.OfflineData.DownloadSubareasPackagePrefix;
            int counter = 0;
            
            downloadedExtent.ProgressValue = 0;
            SetProgressValue(downloadedExtent, counter++, mapType);
            
            // The handler runs after Identify has been called below. Every exception inside it
            // becomes a logged error plus afterDownloadError.
            arcGis.IdentifyFinished += async (o, info) =>
            {
                SetProgressValue(downloadedExtent, counter++, mapType);
                
                var subareas = new List<T>();
                
                var results = info.Results;

                try
                {
                    SetProgressValue(downloadedExtent, counter++, mapType);
                    
                    // An empty result still counts as a success, with 100% progress and no rows
                    // saved.
                    if (results.Length != 0)
                    {
                        foreach (var result in results)
                        {
                            // Each result's geometry becomes a multipolygon, which GaiaGeoWriter
                            // writes as a SpatiaLite geometry blob for SubareaGeom.
                            var multipolygon = _polygonUtils.CreateMultiPolygon(result.Geometry);
                            var gaiaWriter = new GaiaGeoWriter();
                            
                            // Only sub_area and rotation_age fall back to 0 when they can't be
                            // parsed. int.Parse on arodes_int_num or a_year throws on bad input,
                            // and that fails the whole extent through the catch below.
                            var subareaParsed = double.TryParse(result.Attributes["sub_area"].Trim(), out double subareaValueParsed);
                            var rotationAgeParsed = int.TryParse(result.Attributes["rotation_age"].Trim(), out int rotationAgeValueParsed);

                            // CompartmentAndSubarea joins the two trimmed codes without a
                            // separator; for example, "123" and "a" give "123a".
                            var subarea = new T
                            {
                                ArodesIntNum = int.Parse(result.Attributes["arodes_int_num"].ToString()),
                                Year = int.Parse(result.Attributes["a_year"].ToString()),
                                AddressForest = result.Attributes["adress_forest"].Trim(),
                                OwnerCatName = result.Attributes["owner_cat_name"].Trim(),
                                RegionName = result.Attributes["region_name"].Trim(),
                                InspectorateName = result.Attributes["inspectorate_name"].Trim(),
                                ForestDistrictName = result.Attributes["forest_dist_name"].Trim(),
                                ForestRangeName = result.Attributes["forest_range_name"].Trim(),
                                CountyName = result.Attributes["county_name"].Trim(),
                                DistrictName = result.Attributes["district_name"].Trim(),
                                MunicipalityName = result.Attributes["municipality_name"].Trim(),
                                CommunityName = result.Attributes["community_name"].Trim(),
                                CompartmentAndSubarea = result.Attributes["compartment_cd"].Trim() +
                                                        result.Attributes["subarea_cd"].Trim(),
                                SubArea = subareaParsed ? subareaValueParsed : 0,
                                Silviculture = result.Attributes["silviculture_cd"].Trim(),
                                RotationAge = rotationAgeParsed ? rotationAgeValueParsed : 0,
                                AreaType = result.Attributes["area_type_cd"].Trim(),
                                StandStruct = result.Attributes["stand_struct_cd"].Trim(),
                                SiteType = result.Attributes["site_type_cd"].Trim(),
                                Degradation = result.Attributes["degradation_cd"].Trim(),
                                Moisture = result.Attributes["moisture_name"].Trim(),
                                SoilType = result.Attributes["soil_subtype_cd"].Trim(),
                                VegCover = result.Attributes["veg_cover_name"].Trim(),
                                PlantCommunity = result.Attributes["plant_comm_name"].Trim(),
                                ProtCategory = result.Attributes["prot_category_name"].Trim(),
                                ForestFunction = result.Attributes["forest_func_name"].Trim(),
                                ProtSite = result.Attributes["arod_prot_site_desc"].Trim(),
                                Cause = result.Attributes["cause_cd"].Trim(),
                                DamageDegree = result.Attributes["damage_degree"].Trim(),
                                ArodStoreysDesc = result.Attributes["arod_storey_desc"].Trim(),
                                StoreySpeciesDesc = result.Attributes["storey_species_desc"].Trim(),
                                ArodCuesDesc = result.Attributes["arod_cue_desc"].Trim(),
                                RegionCd = result.Attributes["region_cd"].Trim(),
                                InspectorateCd = result.Attributes["inspectorate_cd"].Trim(),
                                ForestDistrictCd = result.Attributes["forest_dist_cd"].Trim(),
                                ForestRangeCd = result.Attributes["forest_range_cd"].Trim(),
                                CompartmentCd = result.Attributes["compartment_cd"].Trim(),
                                SubareaCd = result.Attributes["subarea_cd"].Trim(),
                                ExtentId = extentId,
                                SubareaGeom = gaiaWriter.Write(multipolygon),
                            };
                            
                            subareas.Add(subarea);
                        }
                    }

                    SetProgressValue(downloadedExtent, counter++, mapType);
                    
                    // The database is only called when at least one row was built.
                    if (subareas.Count > 0)
                        await App.Database.SaveSubareasAsync(subareas);
                    
                    SetProgressValue(downloadedExtent, counter++, mapType);
                    
                    // Success is reported only after the rows are saved.
                    afterDownload.Invoke(downloadedExtent);
                }
                catch (Exception ex)
                {
                    await Logger.Error(ex);
                    afterDownloadError.Invoke(downloadedExtent);
                }
            };

            // A failed request is logged with the server's message, and then the error callback
            // runs. The finished handler does not run in this case.
            arcGis.IdentifyFailed += (o, message) =>
            {
                Logger.Error(new Exception("IdentifyFailed"), message);
                afterDownloadError.Invoke(downloadedExtent);
            };

            // By default, the pixel size of the request follows the current map zoom.
            double resolution = ((MapControl) App.Locator.Map.MapControl).Map.Navigator.Viewport.Resolution;

            if (forUpdate)
            {
                // Updates use a fixed resolution, so the request size does not depend on the
                // current view.
                resolution = 12.9;
            }
            
            var extent = new MRect(downloadedExtent.XMin, downloadedExtent.YMin, downloadedExtent.XMax,
                downloadedExtent.YMax);

            // The image size is the extent size divided by the resolution; for example, 12900 m at
            // 12.9 gives 1000 px. 102100 is the Esri ID for Web Mercator.
            arcGis.Identify(
                "https://mobile-mapserver.forest-data.example/arcgis/rest/services/Mobile/Opis_taksacyjny_draroTec/MapServer",
                2,
                new[] {"0"},
                extent,
                downloadedExtent.XMin,
                downloadedExtent.YMin,
                downloadedExtent.XMax,
                downloadedExtent.YMax,
                extent.Width / resolution,
                extent.Height / resolution,
                resolution,
                true,
                102100, App.GetDeviceInfo());
        }

        /// <summary>
        /// Maps counter to counter / 4, rounded to two decimals; for example, 3 gives 0.75 and the
        /// text "&lt;prefix&gt; 75%". Only on iOS does the text to read start with the extent name.
        /// </summary>
        private void SetProgressValue(BelmetecDownloadedExtent extentToDownload, int counter, string mapType)
        {
            var progressValue = Math.Round(counter / ((double)3 + 1), 2);
            extentToDownload.ProgressValue = progressValue;
            extentToDownload.ProgressText =
                $"{mapType} {progressValue * 100}%";
            extentToDownload.ProgressTextToRead =
                Xamarin.Forms.Device.RuntimePlatform=="iOS" ? extentToDownload.Name + " " + $"{mapType} {progressValue * 100}%" : $"{mapType} {progressValue * 100}%";
        }
        
        /// <summary>
        /// Opens the connection for &lt;areaName&gt;.mbtiles and replaces its Tile rows.
        /// InsertAllAsync with true inserts all rows in one transaction.
        /// </summary>
        private async Task InsertTilesAsync(IEnumerable<Tile> tiles, string areaName)
        {
            var db = _sqliteService.GetAsyncConnection(areaName + ".mbtiles");
            try
            {
                // Existing tiles are deleted before the insert, so downloading again under the
                // same area name replaces the tiles instead of merging with them. Errors are
                // logged and passed on, so the caller reports the download as failed.
                await db.DeleteAllAsync<Tile>();
                await db.InsertAllAsync(tiles, true);
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                throw;
            }
            finally
            {
                // The connection is closed whether the insert succeeded or failed.
                await db.CloseAsync();
            }
        }

        #endregion
    }
}
