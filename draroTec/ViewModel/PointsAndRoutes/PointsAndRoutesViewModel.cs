/*
 * Backs the page that lists saved points and routes. It loads both lists through the injected
 * service and offers commands to edit, edit photos, zoom to, delete, share, select all, show all,
 * pick a color and import, keeping the database, the map view models and the bound properties in
 * step after each change. Sharing builds KML or GPX text by string concatenation, writes it to the
 * cache directory, and can zip it with photos under foto/<name>/ before handing it to the share
 * sheet. Import runs the other way: a picked KML, GPX or zip is unpacked, validated against
 * embedded KML schemas, classified as points or routes, and the entries whose names don't clash
 * are saved along with photos found under that same folder layout. Points keep longitude and
 * latitude in X and Y, while route vertices are stored in spherical Mercator and converted at both
 * ends; two flags per list keep the show-all switch and the per-item Visible flags from
 * re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;
using draroTec.Services;
using draroTec.Services.FilePicker;
using draroTec.Services.PointsAndRoutes;
using draroTec.ViewModel.Shapefile;
using draroTec.Views;
using draroTec.Views.PointsAndRoutes;
using draroTec.Views.Popups;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;
using Location = Xamarin.Essentials.Location;

namespace draroTec.ViewModel.PointsAndRoutes
{
    public class PointsAndRoutesViewModel : BaseViewModel
    {
        /// <summary>
        /// The service supplies the collections loaded in RefreshPointsFromDatabase and
        /// RefreshRoutesFromDatabase; the file picker is used only by the import command.
        /// </summary>
        private readonly IPointsAndRoutesService _pointsAndRoutesService;
        private readonly IFilePickerService _filePickerService;

        /// <summary>
        /// Reassigned, not cleared, by RefreshPointsFromDatabase. Every item loaded there or added
        /// by AddPoint carries a VisibleChanged handler that saves it, re-derives the show-all
        /// switch and redraws the map.
        /// </summary>
        public ObservableCollection<BelmetecPoint> Points;
        public ObservableCollection<BelmetecRoute> Routes;
        /// <summary>
        /// Assigned from outside; the edit, photo and show commands push and pop pages on it, so it
        /// must be set before any of them runs.
        /// </summary>
        public INavigation Navigation;

        /// <summary>
        /// Folder segment shared by export, which writes zip entries as
        /// foto/&lt;name&gt;/&lt;PhotoId&gt;.jpg, and import, which looks for photos under &lt;zip
        /// name&gt;/foto/&lt;name&gt;/. A zip written here can therefore be read back with its
        /// photos.
        /// </summary>
        private const string PhotoFolderName = "foto";

        private bool _showAllPoints;
        private bool _showAllRoutes;

        public Command PointEditClicked { get; set; }
        public Command PointEditPhotosClicked { get; set; }
        public Command PointSendClicked { get; set; }
        public Command PointShowClicked { get; set; }
        public Command PointDeleteClicked { get; set; }
        public Command SelectAllPointsClicked { get; set; }
        public Command ShowAllPointsCommand { get; set; }

        public Command RouteEditClicked { get; set; }
        public Command RouteEditPhotosClicked { get; set; }
        public Command RouteSendClicked { get; set; }
        public Command RouteShowClicked { get; set; }
        public Command RouteDeleteClicked { get; set; }
        public Command SelectAllRoutesClicked { get; set; }
        public Command ShowAllRoutesCommand { get; set; }

        public Command PickColorCommand { get; set; }

        public Command PointOrRouteImportClicked { get; set; }

        /// <summary>
        /// These computed properties read the collection on every get and never raise change
        /// notifications themselves; RefreshPointsProperty raises them after the selection or the
        /// count changes. ArePointsSelected means one or more are selected, IsPointSelected exactly
        /// one, which the edit, photo and show commands require.
        /// </summary>
        public bool ArePointsSelected => Points.Count(x => x.Selected) != 0;
        public bool IsPointSelected => Points.Count(x => x.Selected) == 1;
        public bool IsPointPanelVisible => Points.Count > 1;
        /// <summary>
        /// With an empty list All returns true, so the label then reads RemoveSelection.
        /// </summary>
        public string SelectAllPointsText => Points.All(x => x.Selected) ? AppResources.RemoveSelection : AppResources.SelectAll;

        /// <summary>
        /// Bound to the show-all switch; the setter notifies even when the value is unchanged.
        /// </summary>
        public bool ShowAllPoints
        {
            get => _showAllPoints;
            set
            {
                _showAllPoints = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Route counterparts of the point properties above, refreshed by RefreshRoutesProperty.
        /// </summary>
        public bool AreRoutesSelected => Routes.Count(x => x.Selected) != 0;
        public bool IsRouteSelected => Routes.Count(x => x.Selected) == 1;
        public bool IsRoutePanelVisible => Routes.Count > 1;
        public string SelectAllRoutesText => Routes.All(x => x.Selected) ?  AppResources.RemoveSelection : AppResources.SelectAll;

        public bool ShowAllRoutes
        {
            get => _showAllRoutes;
            set
            {
                _showAllRoutes = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Raised after a point edit is saved and when the photo page is cancelled;
        /// RouteUpdateNeeded plays the same part for routes.
        /// </summary>
        public event EventHandler PointUpdateNeeded;
        public event EventHandler RouteUpdateNeeded;
        /// <summary>
        /// Carries the tab to bring forward after an import: 0 for points, 1 for routes.
        /// </summary>
        public event EventHandler<int> SelectTab;

        /// <summary>
        /// XML prologue and opening root tag placed before every generated KML document; the Create
        /// methods append the closing tags.
        /// </summary>
        private readonly string kmlString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<kml xmlns=\"http://www.opengis.net/kml/2.2\">\n";
        /// <summary>
        /// Same for GPX, declaring version 1.1 and its schema location; the GPX Create methods
        /// append the closing gpx tag.
        /// </summary>
        private readonly string gpxString = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\r\n<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd\">\n";

        /// <summary>
        /// Resolved once per type from the Xamarin DependencyService; used for the temp folder in
        /// Unzip and for the photo lookup during import.
        /// </summary>
        private static readonly IFileSystemService FileSystemService = DependencyService.Get<IFileSystemService>();
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        private bool _kmlValid;

        /// <summary>
        /// Order matters: commands are built first, then each list is loaded before its switch is
        /// derived from it, because the switch value reads Points and Routes. An empty list gives
        /// true for All, so its switch starts on.
        /// </summary>
        public PointsAndRoutesViewModel(IPointsAndRoutesService pointsAndRoutesService, IFilePickerService filePickerService) 
        {
            _pointsAndRoutesService = pointsAndRoutesService;
            _filePickerService = filePickerService;
            InitCommands();

            RefreshPointsFromDatabase();
            ShowAllPoints = Points.All(x => x.Visible);
            RefreshRoutesFromDatabase();
            ShowAllRoutes = Routes.All(x => x.Visible);
        }

        /// <summary>
        /// Reuses the page instance held by the master menu, so its state is kept; a new page is
        /// built only when no menu item holds one.
        /// </summary>
        public PointsAndRoutesPage GetPointsAndRoutesPage()
        {
            if (App.Locator.MasterMenu.MasterMenuItems.FirstOrDefault(x => x.NavigationPage is PointsAndRoutesPage)?.NavigationPage is PointsAndRoutesPage pointsAndRoutesPage)
            {
                return pointsAndRoutesPage;
            }

            return new PointsAndRoutesPage();
        }

        /// <summary>
        /// Builds every command. Each lambda reads the current selection when it runs, not when it
        /// is built. The catch only logs and rethrows, so a failure here still reaches the
        /// constructor.
        /// </summary>
        private void InitCommands()
        {
            try
            {
                #region Points

                // Needs exactly one selected point. A save on the page goes through PointEdited; a
                // cancel reloads the list from the database, discarding any in-memory changes the
                // page made to the item, and re-raises the bound properties.
                PointEditClicked = new Command( async sender =>
                {
                    if (IsPointSelected)
                    {
                        var point = Points.First(x => x.Selected);
                        if (point != null)
                        {
                            var pointPage = new PointOrRoutePage(point);
                            pointPage.PointEdited += PointEdited;
                            pointPage.Cancelled += (s, args) =>
                            {
                                RefreshPointsFromDatabase();
                                RefreshPointsProperty();
                            };
                            await Navigation.PushModalAsync(pointPage);
                        } 
                    }
                });

                // Same as edit but on the photo page; a cancel also raises PointUpdateNeeded after
                // reloading the list.
                PointEditPhotosClicked = new Command( async sender =>
                {
                    if (IsPointSelected)
                    {
                        var point = Points.First(x => x.Selected);
                        if (point != null)
                        {
                            var pointPage = new PointOrRoutePhotosPage(point);
                            pointPage.PointEdited += PointEdited;
                            pointPage.Cancelled += (s, args) =>
                            {
                                RefreshPointsFromDatabase();
                                RefreshPointsProperty();
                                PointUpdateNeeded?.Invoke(this, EventArgs.Empty);
                            };

                            await Navigation.PushModalAsync(pointPage);
                        }
                    }
                });


                // Zooms the map's point view model to the single selected point, then pops the
                // current page.
                PointShowClicked = new Command(async sender =>
                {
                    if (IsPointSelected)
                    {
                        var point = Points.First(x => x.Selected);
                        if (point != null)
                        {
                            App.Locator.Map.MapPointViewModel.ZoomToFeature(point);
                            await Navigation.PopAsync();
                        }
                    }
                });

                // ToArray snapshots the selection first, because removing items from Points while
                // enumerating the live collection would throw. After the loop the map is redrawn
                // once and OnPointVisibleChanged re-derives the switch from the points that
                // remain.
                PointDeleteClicked = new Command(async sender =>
                {
                    if (ArePointsSelected)
                    {
                        var selectedPoints = Points.Where(x => x.Selected).ToArray();
                        foreach (var selectedPoint in selectedPoints)
                        {
                            Points.Remove(selectedPoint);
                            await App.Database.DeletePointAsync(selectedPoint);
                        }

                        App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();

                        RefreshPointsProperty();
                        OnPointVisibleChanged();
                    }
                });

                // The selection is captured now and the handler below closes over this list. A
                // single point pre-fills its name, and the photo option is offered only when at
                // least one selected point has photos.
                PointSendClicked = new Command( async sender =>
                {
                    if (ArePointsSelected)
                    {
                        var selectedPoints = Points.Where(x => x.Selected).ToList();
                        var hasPhotos = selectedPoints.Where(x => x.HasPhotos).ToList().Count > 0;

                        var filenameInputPage = new FilenameInputPage(selectedPoints.Count == 1 ? selectedPoints[0].Name : string.Empty, hasPhotos);
                        // An empty name cancels the share. The page reports whether to write one
                        // file or one per point, the format, and whether to include photos.
                        filenameInputPage.FilenameEntered += async (oneFile, fileName, fileType, exportPhotos) =>
                        {
                            if (fileName != "")
                            {
                                await SharePoints(oneFile, selectedPoints, fileName, fileType, exportPhotos);
                            }
                        };

                        // The page is pushed on the flyout detail's navigation; with any other
                        // main page nothing is shown.
                        if (Application.Current.MainPage is FlyoutPage mainPage)
                        {
                            await mainPage.Detail.Navigation.PushModalAsync(filenameInputPage);
                        }

                    }
                });

                #endregion

                #region Routes

                // Route version of the point edit command, with the same single-selection rule and
                // reload on cancel.
                RouteEditClicked = new Command( async sender =>
                {
                    if (IsRouteSelected)
                    {
                        var route = Routes.First(x => x.Selected);
                        if (route != null)
                        {
                            var routePage = new PointOrRoutePage(route);
                            routePage.RouteEdited += RouteEdited;
                            routePage.Cancelled += (s, args) =>
                            {
                                RefreshRoutesFromDatabase();
                                RefreshRoutesProperty();
                            };
                            await Navigation.PushModalAsync(routePage);
                        }
                    }
                });

                // Route version of the photo command; a cancel raises RouteUpdateNeeded after the
                // reload.
                RouteEditPhotosClicked = new Command( async sender =>
                {
                    if (IsRouteSelected)
                    {
                        var route = Routes.First(x => x.Selected);
                        if (route != null)
                        {
                            var routePage = new PointOrRoutePhotosPage(route);
                            routePage.RouteEdited += RouteEdited;
                            routePage.Cancelled += (s, args) =>
                            {
                                RefreshRoutesFromDatabase();
                                RefreshRoutesProperty();
                                RouteUpdateNeeded?.Invoke(this, EventArgs.Empty);
                            };

                            await Navigation.PushModalAsync(routePage);
                        }
                    }
                });

                // Zooms the route view model to the one selected route, then pops the current
                // page.
                RouteShowClicked = new Command(async sender =>
                {
                    if (IsRouteSelected)
                    {
                        var route = Routes.First(x => x.Selected);
                        if (route != null)
                        {
                            App.Locator.Map.MapRouteViewModel.ZoomToFeature(route);
                            await Navigation.PopAsync();
                        }
                    }
                });

                // Same snapshot-then-remove order as the point delete, followed by one map redraw
                // and a switch update.
                RouteDeleteClicked = new Command(async sender =>
                {
                    if (AreRoutesSelected)
                    {
                        var selectedRoutes = Routes.Where(x => x.Selected).ToArray();
                        foreach (var selectedRoute in selectedRoutes)
                        {
                            Routes.Remove(selectedRoute);
                            await App.Database.DeleteRouteAsync(selectedRoute);
                        }

                        App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();

                        RefreshRoutesProperty();
                        OnRouteVisibleChanged();
                    }
                });

                // Route version of the send command; the captured list goes to ShareRoutes.
                RouteSendClicked = new Command( async sender =>
                {
                    if (AreRoutesSelected)
                    {
                        var selectedRoutes = Routes.Where(x => x.Selected).ToList();
                        var hasPhotos = selectedRoutes.Where(x => x.HasPhotos).ToList().Count > 0;

                        var filenameInputPage = new FilenameInputPage(selectedRoutes.Count == 1 ? selectedRoutes[0].Name : string.Empty, hasPhotos);
                        filenameInputPage.FilenameEntered += async (oneFile, fileName, fileType, exportPhotos) =>
                        {
                            if (fileName != "")
                            {
                                await ShareRoutes(oneFile, selectedRoutes, fileName, fileType, exportPhotos);
                            }
                        };

                        if (Application.Current.MainPage is FlyoutPage mainPage)
                        {
                            await mainPage.Detail.Navigation.PushModalAsync(filenameInputPage);
                        }
                    }
                });

                #endregion

                // The show-all commands receive the switch's new state as a bool; their methods
                // check the visible-changing flags before acting.
                SelectAllPointsClicked = new Command(SelectAllPoints);
                ShowAllPointsCommand = new Command<bool>(ShowAllPointsMethod);
                SelectAllRoutesClicked = new Command(SelectAllRoutes);
                ShowAllRoutesCommand = new Command<bool>(ShowAllRoutesMethod);

                // Opens the color picker popup only when the command parameter is a route; any
                // other parameter is ignored.
                PickColorCommand = new Command(async sender =>
                {
                    if (sender is BelmetecRoute route)
                    {
                        var pickColor = new ColorPickerPage(route);
                        await PopupNavigation.Instance.PushAsync(pickColor);
                    }
                });

                // Import: shows a one-option popup menu and reads the choice in the Popped event
                // once the menu closes. A picked zip is unpacked and each KML or GPX inside is
                // imported; a plain KML or GPX is imported directly.
                PointOrRouteImportClicked = new Command(async () =>
                {
                    var newPopupPage = new PopupMenuPage(new[] {AppResources.ChooseKmlOrGpxFile});
                    var popupCount = 0;
                    var objectFromFile = ObjectsFromFile.Other;
                    // The handler acts on the menu's own pop only and then leaves the shared event.
                    EventHandler<Rg.Plugins.Popup.Events.PopupNavigationEventArgs> onPopped = null;
                    onPopped = async (s, evt) =>
                    {
                        // popupCount reaches 1 once a menu pop has been handled, and any later
                        // call returns at once.
                        if (popupCount == 1) return;
                        if (evt.Page is PopupMenuPage page)
                        {
                            PopupNavigation.Instance.Popped -= onPopped;
                            var action = page.SelectedOption;

                            // Only the file option starts a pick.
                            if (action.Equals(AppResources.ChooseKmlOrGpxFile))
                            {
                                // A null result means the picker was dismissed, and nothing
                                // further happens.
                                var pickedFile = await _filePickerService.PickKmlOrGpxOrZipFileAsync();
                                if(pickedFile != null)
                                {
                                    var fileToProcess = pickedFile;
                                    string photoFolderName = string.Empty;

                                    // Extension checks are case-sensitive suffix tests, so a name
                                    // ending in .ZIP or .KML matches none of them; objectFromFile
                                    // then stays Other and the NoPointsOrRoutes warning is shown.
                                    if (pickedFile.FileName.EndsWith("zip"))
                                    {
                                        // Each tuple holds one extracted file and the zip's base
                                        // name, which becomes the root folder for the photo
                                        // lookup.
                                        List<Tuple<FileResult, string>> fileInZip = await Unzip(pickedFile);

                                        // Photos in the zip are read with their point or route, not on their own.
                                        foreach (var file in fileInZip.Where(x => x.Item1.FileName.EndsWith("kml") || x.Item1.FileName.EndsWith("gpx")))
                                        {
                                            if(file.Item1 != null) fileToProcess = file.Item1;
                                            if(!string.IsNullOrEmpty(file.Item2)) photoFolderName = file.Item2;

                                            // Classifying parses the file once and the reader
                                            // parses it a second time. None means parsing failed
                                            // and its own error was already shown, so no further
                                            // alert follows.
                                            if (fileToProcess.FileName.EndsWith("kml")) 
                                            {
                                                objectFromFile = await GetObjectFromKMLFile(fileToProcess);
                                                if (objectFromFile == ObjectsFromFile.Point) await ReadKMLPoints(fileToProcess, photoFolderName);
                                                else if (objectFromFile == ObjectsFromFile.Route) await ReadKMLRoutes(fileToProcess, photoFolderName);
                                            }
                                            else if (fileToProcess.FileName.EndsWith("gpx"))
                                            {
                                                objectFromFile = await GetObjectFromGPXFile(fileToProcess);
                                                if (objectFromFile == ObjectsFromFile.Point) await ReadGPXPoints(fileToProcess, photoFolderName);
                                                else if (objectFromFile == ObjectsFromFile.Route) await ReadGPXRoutes(fileToProcess, photoFolderName);
                                            }

                                            // Each data file in the zip gets its own refresh and
                                            // tab switch, or its own warning.
                                            if (objectFromFile == ObjectsFromFile.Point)
                                            {
                                                RefreshPointsProperty();
                                                SelectTab?.Invoke(this, 0);
                                            }
                                            else if (objectFromFile == ObjectsFromFile.Route)
                                            {
                                                RefreshRoutesProperty();
                                                SelectTab?.Invoke(this, 1);
                                            } 
                                            else if (objectFromFile == ObjectsFromFile.Other)
                                            {
                                                await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.NoPointsOrRoutes, "OK");
                                            }
                                            // Reported here; the block below reports only a zip
                                            // with no data file.
                                            objectFromFile = ObjectsFromFile.None;
                                        }
                                    }
                                    else if (fileToProcess.FileName.EndsWith("kml"))
                                    {
                                        // A plain KML or GPX brings no extracted photos;
                                        // photoFolderName stays empty, so the photo lookup path
                                        // starts at foto/<name>.
                                        objectFromFile = await GetObjectFromKMLFile(fileToProcess);
                                        if (objectFromFile == ObjectsFromFile.Point) await ReadKMLPoints(fileToProcess, photoFolderName);
                                        else if (objectFromFile == ObjectsFromFile.Route) await ReadKMLRoutes(fileToProcess, photoFolderName);
                                    }
                                    else if (fileToProcess.FileName.EndsWith("gpx"))
                                    {
                                        objectFromFile = await GetObjectFromGPXFile(fileToProcess);
                                        if (objectFromFile == ObjectsFromFile.Point) await ReadGPXPoints(fileToProcess, photoFolderName);
                                        else if (objectFromFile == ObjectsFromFile.Route) await ReadGPXRoutes(fileToProcess, photoFolderName);
                                    }

                                    // None, from a failed parse, matches no branch and shows
                                    // nothing more.
                                    if (objectFromFile == ObjectsFromFile.Point)
                                    {
                                        RefreshPointsProperty();
                                        SelectTab?.Invoke(this, 0);
                                    }
                                    else if (objectFromFile == ObjectsFromFile.Route)
                                    {
                                        RefreshRoutesProperty();
                                        SelectTab?.Invoke(this, 1);
                                    } 
                                    else if (objectFromFile == ObjectsFromFile.Other)
                                    {
                                        await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.NoPointsOrRoutes, "OK");
                                    }
                                }
                            }

                            popupCount++;
                        }
                    };
                    PopupNavigation.Instance.Popped += onPopped;
                    await PopupNavigation.Instance.PushAsync(newPopupPage);
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Extracts each file entry of the zip into a temp folder named after the zip minus its
        /// last four characters ("trip.zip" gives "trip"), keeping each entry's subfolders. It
        /// returns every extracted file paired with that base name. On any exception it logs and
        /// returns an empty list, which the import treats like a zip with no data file.
        /// </summary>
        private async Task<List<Tuple<FileResult, string>>> Unzip(FileResult zipFile)
        {
            try
            {
                var filesInZip = new List<Tuple<FileResult, string>>();

                var zipFileNameWithoutExtension = zipFile.FileName.Substring(0, zipFile.FileName.Length - 4);
                var destinationPath = Path.GetFullPath(FileSystemService.GetPathToTempFolder(zipFileNameWithoutExtension));
                // A trailing separator is added so the prefix test below can't accept a sibling
                // folder such as /tmp/trip2 for /tmp/trip.
                var destinationRoot = destinationPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? destinationPath
                    : destinationPath + Path.DirectorySeparatorChar;
                var stream = await zipFile.OpenReadAsync();
                using (var s = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(stream))
                {
                    while (s.GetNextEntry() is { } entry)
                    {
                        // Folders come with the files in them.
                        if (entry.IsDirectory)
                            continue;
                        // Zip entry names use '/'. The part after the last one is the file name
                        // and the part before it the folder, which is empty for root entries.
                        // Example: foto/Well/1.jpg gives folder foto/Well and name 1.jpg.
                        var entryNameWithoutFolder = entry.Name.Substring(entry.Name.LastIndexOf("/", StringComparison.Ordinal) + 1);
                        var entryFolder = entry.Name.Contains("/") ? entry.Name.Substring(0, entry.Name.LastIndexOf("/", StringComparison.Ordinal)) : string.Empty;

                        // GetFullPath resolves ".." segments, so an entry whose resolved path
                        // lands outside the destination folder is skipped and not written.
                        var dest = Path.GetFullPath(Path.Combine(destinationPath, entryFolder, entryNameWithoutFolder));
                        if (!dest.StartsWith(destinationRoot, StringComparison.Ordinal))
                            continue;

                        // Subfolders are created through the service first, since File.Create does
                        // not create missing directories.
                        if(!string.IsNullOrEmpty(entryFolder))
                            FileSystemService.CreateFolderInTemp(Path.Combine(zipFileNameWithoutExtension, entryFolder));
                        using (var streamWriter = File.Create(dest))
                        {
                            // Copies the current entry in 2048-byte chunks; Read returns 0 at the
                            // end of this entry, not at the end of the whole archive.
                            var data = new byte[2048];

                            while (true)
                            {
                                var size = s.Read(data, 0, data.Length);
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

                        // Every extracted file is returned, photos included; the caller keeps only
                        // the kml and gpx ones.
                        var fileResult = new FileResult(dest);
                        filesInZip.Add(new Tuple<FileResult, string>(fileResult, zipFileNameWithoutExtension));
                    }

                    return filesInZip;
                }
            }
            catch (Exception e)
            {
                await Logger.Error(e, "Błąd podczas rozpakowywania pliku zip " + zipFile.FileName);
                return new List<Tuple<FileResult, string>>();
            }
        }

        /// <summary>
        /// In one-file mode it writes a single document named fileName into the cache directory and
        /// shares it, or shares it zipped as fileName.zip together with the photos. Otherwise it
        /// writes one &lt;name&gt;.kml or &lt;name&gt;.gpx per point and always shares a
        /// timestamped zip of them, with or without photos. fileType picks the generator in both
        /// modes.
        /// </summary>
        public async Task SharePoints(bool oneFile, IList<BelmetecPoint> selectedPoints, String fileName, FileTypes fileType, bool exportPhotos)
        {
            if (oneFile)
            {
                var file = Path.Combine(FileSystem.CacheDirectory, fileName);
                if (fileType == FileTypes.Kml)
                {
                    var points = CreateKMLPoints(selectedPoints);
                    File.WriteAllText(file, points);
                }
                else if (fileType == FileTypes.Gpx)
                {
                    var gpxPoints = CreateGPXPoints(selectedPoints);
                    File.WriteAllText(file, gpxPoints);
                }
                
                if (exportPhotos)
                {
                    // ZipWithPhotos puts the document at the zip root under fileName and then runs
                    // this callback, which adds each point's photos as foto/<point
                    // name>/<PhotoId>.jpg, the layout that Unzip and AddPhotosToPointFromFolder
                    // read back.
                    ZipWithPhotos(file, fileName, outputStream =>
                    {
                        foreach (var selectedPoint in selectedPoints)
                        {
                            var photos = selectedPoint.Photos;
                            foreach (var photo in photos)
                            {
                                var photoFile = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.Combine(PhotoFolderName, selectedPoint.Name, photo.PhotoId + ".jpg"));
                                outputStream.PutNextEntry(photoFile);
                                outputStream.Write(photo.Photo, 0, photo.Photo.Length);
                            }
                        }
                    });

                    // The shared path is the document path plus .zip, for example
                    // cache/trip.kml.zip.
                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(file + ".zip") });
                }
                else
                {
                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(file) });
                }
            }
            else
            {
                var files = new Dictionary<string, string>();
                foreach (var selectedPoint in selectedPoints)
                {
                    var fileNameWithExtension = "";
                    string file = "";

                    if (fileType == FileTypes.Kml)
                    {
                        fileNameWithExtension = selectedPoint.Name + ".kml";
                        file = Path.Combine(FileSystem.CacheDirectory, fileNameWithExtension);
                        var points = CreateKMLPoints(new List<BelmetecPoint> { selectedPoint });
                        File.WriteAllText(file, points);
                    }
                    else if (fileType == FileTypes.Gpx)
                    {
                        fileNameWithExtension = selectedPoint.Name + ".gpx";
                        file = Path.Combine(FileSystem.CacheDirectory, fileNameWithExtension);
                        var gpxPoints = CreateGPXPoints(new List<BelmetecPoint> { selectedPoint });
                        File.WriteAllText(file, gpxPoints);
                    }

                    // Keys become zip entry names, so two selected points with the same name make
                    // Add throw an ArgumentException; names must be unique within the selection.
                    files.Add(fileNameWithExtension, file);
                }

                // The name ends with a local timestamp in month_day_year_hour_minute_second form
                // on a 12-hour clock (hh); Zip appends the .zip.
                var zipFileName = Path.Combine(FileSystem.CacheDirectory, "draroTec_punkty_" + DateTime.Now.ToString("MM_dd_yyyy_hh_mm_ss"));

                if (exportPhotos)
                {
                    Zip(zipFileName, files, outputStream =>
                    {
                        foreach (var selectedPoint in selectedPoints)
                        {
                            var photos = selectedPoint.Photos;
                            foreach (var photo in photos)
                            {
                                var photoFile = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.Combine(PhotoFolderName, selectedPoint.Name, photo.PhotoId + ".jpg"));
                                outputStream.PutNextEntry(photoFile);
                                outputStream.Write(photo.Photo, 0, photo.Photo.Length);
                            }
                        }
                    });

                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(zipFileName + ".zip") });
                }
                else
                {
                    // Without photos the callback adds nothing, but the files are still zipped so
                    // that several of them go out as a single share.
                    Zip(zipFileName, files, outputStream => { });

                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(zipFileName + ".zip") });
                }
            }
        }

        /// <summary>
        /// Same layout as SharePoints, for routes. In one-file mode the format comes from the
        /// lowercased extension of fileName, not from fileType; in per-route mode fileType decides.
        /// </summary>
        public async Task ShareRoutes(bool oneFile, IList<BelmetecRoute> selectedRoutes, String fileName, FileTypes fileType, bool exportPhotos)
        {
            if (oneFile)
            {
                var file = Path.Combine(FileSystem.CacheDirectory, fileName);
                if (fileName.ToLowerInvariant().EndsWith(".kml"))
                {
                    var routes = CreateKMLRoutes(selectedRoutes);
                    File.WriteAllText(file, routes);
                }
                else if (fileName.ToLowerInvariant().EndsWith(".gpx"))
                {
                    var gpxRoutes = CreateGPXRoutes(selectedRoutes);
                    File.WriteAllText(file, gpxRoutes);
                }

                if (exportPhotos)
                {
                    ZipWithPhotos(file, fileName, outputStream =>
                    {
                        foreach (var selectedRoute in selectedRoutes)
                        {
                            var photos = selectedRoute.Photos;
                            foreach (var photo in photos)
                            {
                                var photoFile = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.Combine(PhotoFolderName, selectedRoute.Name, photo.PhotoId + ".jpg"));
                                outputStream.PutNextEntry(photoFile);
                                outputStream.Write(photo.Photo, 0, photo.Photo.Length);
                            }
                        }
                    });

                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(file + ".zip") });
                }
                else
                {
                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(file) });
                }
            }
            else
            {
                var files = new Dictionary<string, string>();
                foreach (var selectedRoute in selectedRoutes)
                {
                    var fileNameWithExtension = "";
                    string file = "";

                    if (fileType == FileTypes.Kml)
                    {
                        fileNameWithExtension = selectedRoute.Name + ".kml";
                        file = Path.Combine(FileSystem.CacheDirectory, fileNameWithExtension);
                        var points = CreateKMLRoutes(new List<BelmetecRoute> { selectedRoute });
                        File.WriteAllText(file, points);
                    }
                    else if (fileType == FileTypes.Gpx)
                    {
                        fileNameWithExtension = selectedRoute.Name + ".gpx";
                        file = Path.Combine(FileSystem.CacheDirectory, fileNameWithExtension);
                        var gpxPoints = CreateGPXRoutes(new List<BelmetecRoute> { selectedRoute });
                        File.WriteAllText(file, gpxPoints);
                    }

                    files.Add(fileNameWithExtension, file);
                }

                var zipFileName = Path.Combine(FileSystem.CacheDirectory, "draroTec_trasy_" + DateTime.Now.ToString("MM_dd_yyyy_hh_mm_ss"));

                if (exportPhotos)
                {
                    Zip(zipFileName, files, outputStream =>
                    {
                        foreach (var selectedRoute in selectedRoutes)
                        {
                            var photos = selectedRoute.Photos;
                            foreach (var photo in photos)
                            {
                                var photoFile = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.Combine(PhotoFolderName, selectedRoute.Name, photo.PhotoId + ".jpg"));
                                outputStream.PutNextEntry(photoFile);
                                outputStream.Write(photo.Photo, 0, photo.Photo.Length);
                            }
                        }
                    });

                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(zipFileName + ".zip") });
                }
                else
                {
                    Zip(zipFileName, files, outputStream => { });

                    await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(zipFileName + ".zip") });
                }
            }
        }

        /// <summary>
        /// Writes zipFileName.zip with one entry per pair, named by the key and filled from the
        /// file at the value's path, then adds the callback's entries. Finish writes the archive's
        /// central directory, and the file is not a readable zip until it runs.
        /// </summary>
        private void Zip(string zipFileName, Dictionary<string, string> files, Action<ICSharpCode.SharpZipLib.Zip.ZipOutputStream> addToZipPointOrRoutePhotosAction)
        {
            var buffer = new byte[4096];
            var zf = File.Create(zipFileName + ".zip");
            using (var outputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(zf))
            {
                foreach (var key in files.Keys)
                {
                    var zipEntry =  new ICSharpCode.SharpZipLib.Zip.ZipEntry(key);
                    outputStream.PutNextEntry(zipEntry);

                    using (var inputStream = File.OpenRead(files[key]))
                    {
                        int sourceBytes;
                        // The do/while also writes the final zero-length read, which adds no
                        // bytes.
                        do
                        {
                            sourceBytes = inputStream.Read(buffer, 0, buffer.Length);
                            outputStream.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                }

                addToZipPointOrRoutePhotosAction(outputStream);

                outputStream.Finish();
                outputStream.Close();
            }
        }

        /// <summary>
        /// Single-document form of Zip: the file at path file goes in as entry fileName, followed
        /// by the callback's photo entries, all into file + ".zip".
        /// </summary>
        private void ZipWithPhotos(string file, String fileName, Action<ICSharpCode.SharpZipLib.Zip.ZipOutputStream> addToZipPointOrRoutePhotosAction)
        {
            var buffer = new byte[4096];
            using (var outputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(file + ".zip")))
            {
                var zipEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(fileName);
                outputStream.PutNextEntry(zipEntry);

                using (var inputStream = File.OpenRead(file))
                {
                    int sourceBytes;
                    do
                    {
                        sourceBytes = inputStream.Read(buffer, 0, buffer.Length);
                        outputStream.Write(buffer, 0, sourceBytes);
                    } while (sourceBytes > 0);
                }

                addToZipPointOrRoutePhotosAction(outputStream);

                outputStream.Finish();
                outputStream.Close();
            }
        }

        /// <summary>
        /// Builds a KML document with one Placemark per point inside a single Folder, or returns
        /// null for an empty list. Name and description pass through SecurityElement.Escape, so
        /// &amp;, &lt;, &gt;, quotes and apostrophes can't break the XML.
        /// </summary>
        private string CreateKMLPoints(IList<BelmetecPoint> selectedPoints)
        {
            if (selectedPoints.Count > 0)
            {
                var kml = kmlString;
                kml += "<Document>\n<Folder><name>draroTec-KML</name>\n";
                foreach (var selectedPoint in selectedPoints)
                {
                    kml += "<Placemark>\n";
                    kml += "  <name>" + SecurityElement.Escape(selectedPoint.Name) + "</name>\n";
                    kml += "  <description>" + SecurityElement.Escape(selectedPoint.Description) + "</description>\n";
                    kml += "  <Point>\n";
                    // KML puts longitude before latitude, so X comes first. ToString uses the
                    // current culture, and replacing ',' with '.' turns a value like 21,5 from a
                    // comma-decimal culture into 21.5. X and Y are written unconverted, so they
                    // must already be in degrees.
                    kml += "      <coordinates>" + selectedPoint.X.ToString().Replace(',', '.') + "," + selectedPoint.Y.ToString().Replace(',', '.') + "</coordinates>\n";
                    kml += "  </Point>\n";
                    kml += "</Placemark>\n";
                }
                kml += "</Folder>\n</Document>\n</kml>";
                return kml;
            }
            return null;
        }

        private string CreateGPXPoints(IList<BelmetecPoint> selectedPoints)
        {
            if (selectedPoints.Count > 0)
            {
                var gpx = gpxString;
                foreach (var selectedPoint in selectedPoints)
                {                    
                    // GPX holds latitude (Y) and longitude (X) in attributes, in the reverse of
                    // KML's order.
                    gpx += "<wpt lat=\"" + selectedPoint.Y.ToString().Replace(',', '.') + "\" lon=\"" + selectedPoint.X.ToString().Replace(',', '.') + "\">\n";
                    gpx += "  <name>" + SecurityElement.Escape(selectedPoint.Name) + "</name>\n";
                    gpx += "  <desc>" + SecurityElement.Escape(selectedPoint.Description) + "</desc>\n";
                    gpx += "</wpt>\n";
                }
                gpx += "</gpx>";
                return gpx;
            }
            return null;
        }

        /// <summary>
        /// One Placemark with a LineString per route, or null for an empty list. The description is
        /// written as "description (duration)", the form the route readers split back apart.
        /// </summary>
        private string CreateKMLRoutes(IList<BelmetecRoute> selectedRoutes)
        {
            if (selectedRoutes.Count > 0)
            {
                var kml = kmlString;
                kml += "<Document>\n<Folder><name>draroTec - KML</name>\n";
                foreach (var selectedRoute in selectedRoutes)
                {
                    var linePoints = "";
                    foreach (var item in selectedRoute.LinePoints)
                    {
                        // Route vertices are stored in spherical Mercator meters, and ToLonLat
                        // converts each one to degrees. Each tuple goes on its own line, which
                        // ReadKMLRoutes then uses as its separator.
                        MPoint point = SphericalMercator.ToLonLat(item.X, item.Y).ToMPoint();
                        linePoints += "      " + point.X.ToString().Replace(',', '.') + "," + point.Y.ToString().Replace(',', '.') + "\n";
                    }

                    kml += "<Placemark>\n";
                    kml += "  <name>" + SecurityElement.Escape(selectedRoute.Name) + "</name>\n";
                    kml += "  <description>" + SecurityElement.Escape(selectedRoute.Description + " (" + selectedRoute.Duration + ")") + "</description>\n";
                    kml += "  <LineString>\n";
                    kml += "      <coordinates>\n" + linePoints;
                    kml += "      </coordinates>\n";
                    kml += "  </LineString>\n";
                    kml += "</Placemark>\n";
                }
                kml += "</Folder>\n</Document>\n</kml>";
                return kml;
            }
            return null;
        }

        /// <summary>
        /// One trk with a single trkseg per route; every vertex becomes a trkpt converted from
        /// Mercator as in the KML route output.
        /// </summary>
        private string CreateGPXRoutes(IList<BelmetecRoute> selectedRoutes)
        {
            if (selectedRoutes.Count > 0)
            {
                var gpx = gpxString;
                foreach (var selectedRoute in selectedRoutes)
                {
                    var linePoints = "";
                    foreach (var item in selectedRoute.LinePoints)
                    {
                        MPoint point = SphericalMercator.ToLonLat(item.X, item.Y).ToMPoint();
                        linePoints += "<trkpt lat=\"" + point.Y.ToString().Replace(',', '.') + "\" lon=\"" + point.X.ToString().Replace(',', '.') + "\"></trkpt>\n"; 
                    }

                    gpx += "<trk>\n";
                    gpx += "  <name>" + SecurityElement.Escape(selectedRoute.Name) + "</name>\n";
                    gpx += "  <desc>" + SecurityElement.Escape(selectedRoute.Description + " (" + selectedRoute.Duration + ")") + "</desc>\n";
                    gpx += "  <trkseg>\n";
                    gpx += " " + linePoints;
                    gpx += "  </trkseg>\n";
                    gpx += "</trk>\n";
                }
                gpx += "</gpx>";
                return gpx;
            }
            return null;
        }

        /// <summary>
        /// Opens an embedded schema as an XmlTextReader for XmlSchemaSet.Add.
        /// </summary>
        private static XmlReader LoadAsXmlReader(string relativeFileName)
        {
            var stream = LoadAsStream(relativeFileName);            
            var xmlTextReader = new XmlTextReader(stream);

            return xmlTextReader;
        }

        /// <summary>
        /// Manifest resource names carry a namespace prefix, so the first name that ends with
        /// relativeFileName is taken. With no match the resource is null and the stream call
        /// throws, which GetXmlDocument's catch turns into the read-error alert.
        /// </summary>
        private static Stream LoadAsStream(string relativeFileName)
        {
            var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            var resource = resources.FirstOrDefault(p => p.EndsWith(relativeFileName));

            return Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        }

        /// <summary>
        /// Parses the picked file through a validating reader loaded with the three embedded KML
        /// schemas. The settings register no handler, so a schema error during Load throws and
        /// lands in the catch, which shows one alert, logs and returns null; callers take null as
        /// already reported. Validate afterwards sends any further findings to
        /// ValidationEventHandler instead of throwing.
        /// </summary>
        public async Task<XmlDocument> GetXmlDocument(FileResult pickedFile)
        {
            try
            { 
                XmlReaderSettings settings = new XmlReaderSettings();

                settings.Schemas.Add(null, LoadAsXmlReader("atom-author-link.xsd"));
                settings.Schemas.Add(null, LoadAsXmlReader("xAL.xsd"));
                settings.Schemas.Add(null, LoadAsXmlReader("ogckml22.xsd"));
                settings.ValidationType = ValidationType.Schema;

                // The using declarations keep the stream and reader open until the method returns,
                // after Load has finished with them.
                using var stream = await pickedFile.OpenReadAsync();
                using var rd = XmlReader.Create(stream, settings);
                var doc = new XmlDocument();
                doc.Load(rd);
                doc.Validate(ValidationEventHandler);

                return doc;
            }
            catch (Exception ex) {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.KmlGpxReadError, "OK");
                await Logger.Info("Błąd walidacji pliku: " + pickedFile.FileName + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Validates XML text already in memory against the same schema set. On failure it shows
        /// the alert without awaiting it, logs and returns null.
        /// </summary>
        public XmlDocument GetXmlDocument(string fileContent)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();

                settings.Schemas.Add(null, LoadAsXmlReader("atom-author-link.xsd"));
                settings.Schemas.Add(null, LoadAsXmlReader("xAL.xsd"));
                settings.Schemas.Add(null, LoadAsXmlReader("ogckml22.xsd"));
                settings.ValidationType = ValidationType.Schema;

                var rd = XmlReader.Create(new StringReader(fileContent), settings);
                var doc = new XmlDocument();
                doc.Load(rd);
                doc.Validate(ValidationEventHandler);

                return doc;
            }
            catch (Exception ex)
            {
                Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.KmlGpxReadError, "OK");
                Logger.Info("Błąd walidacji pliku. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Receives the findings of XmlDocument.Validate and logs errors and warnings alike, each
        /// with its own prefix.
        /// </summary>
        void ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            switch (e.Severity)
            {                
                case XmlSeverityType.Error:
                    _kmlValid = false;
                    Logger.Info("ValidationEventHandler - błąd: " + e.Message);
                    break;
                case XmlSeverityType.Warning:
                    _kmlValid = false;
                    Logger.Info("ValidationEventHandler - uwaga: " + e.Message);
                    break;
            }
        }

        /// <summary>
        /// Decides the import kind from the first Placemark in document order that holds a
        /// non-empty Point or LineString, so a file that mixes both is imported as whichever comes
        /// first. Other means the file parsed but has neither; None means parsing failed.
        /// </summary>
        private async Task<ObjectsFromFile> GetObjectFromKMLFile(FileResult pickedFile)
        {
            var doc = await GetXmlDocument(pickedFile);
            if (doc == null) return ObjectsFromFile.None;
            var placemarkNodeList = doc.GetElementsByTagName("Placemark");
            foreach (XmlNode placemarkNode in placemarkNodeList)
            {
                if (placemarkNode.HasChildNodes)
                {
                    var placemarkChildNodeList = placemarkNode.ChildNodes;
                    foreach (XmlNode placemarkChildNode in placemarkChildNodeList)
                    {
                        if (placemarkChildNode.Name == "Point" && placemarkChildNode.HasChildNodes)
                            return ObjectsFromFile.Point;
                        if (placemarkChildNode.Name == "LineString" && placemarkChildNode.HasChildNodes)
                            return ObjectsFromFile.Route;
                    }
                }
            }

            return ObjectsFromFile.Other;
        }

        /// <summary>
        /// Any wpt makes the file a point file even if it also has tracks; trk elements make it a
        /// route file only when there are no waypoints.
        /// </summary>
        private async Task<ObjectsFromFile> GetObjectFromGPXFile(FileResult pickedFile)
        {
            var doc = await GetXmlDocument(pickedFile);
            if (doc == null) return ObjectsFromFile.None;
            var placemarkNodeList = doc.GetElementsByTagName("wpt");
            if (placemarkNodeList.Count > 0) 
                return ObjectsFromFile.Point;
            placemarkNodeList = doc.GetElementsByTagName("trk");
            if (placemarkNodeList.Count > 0) 
                return ObjectsFromFile.Route;
            return ObjectsFromFile.Other;
        }

        /// <summary>
        /// Adds each Placemark that has coordinates as a new point, unless its name matches an
        /// existing point's name ignoring case; unnamed placemarks get the next free punktN name.
        /// Afterwards it warns with the existing names the file also used, or with NoPoints when
        /// nothing was added and no name clashed. Any exception shows KmlReadError and is logged.
        /// </summary>
        private async Task ReadKMLPoints(FileResult pickedFile, string photoFolderName)
        {
            // Existing names are read once, before the loop; the duplicate test below compares
            // against this list.
            var points = App.Database.GetPointsAsync();
            var namesToCompare = points.Select(x => x.Name).ToList();

            try
            {
                var doc = await GetXmlDocument(pickedFile);
                if (doc == null) return;
                var placemarkNodeList = doc.GetElementsByTagName("Placemark");
                var pointNamesFromKml = new List<string>();
                // Numbering for unnamed points continues after the highest number already in use;
                // see GetNumberFromNamePointsOrRoutes.
                int nr = GetNumberFromNamePointsOrRoutes(namesToCompare, "punkt");
                int pointsAdded = 0;
                foreach (XmlNode placemarkNode in placemarkNodeList)
                {
                    if (placemarkNode.HasChildNodes)
                    {
                        BelmetecPoint belmetecPoint = new BelmetecPoint();

                        var placemarkChildNodeList = placemarkNode.ChildNodes;
                        foreach (XmlNode placemarkChildNode in placemarkChildNodeList)
                        {
                            if (placemarkChildNode.Name == "name")
                            {
                                belmetecPoint.Name = placemarkChildNode.InnerText;
                                pointNamesFromKml.Add(belmetecPoint.Name);
                            }
                            else if (placemarkChildNode.Name == "description")
                            {
                                belmetecPoint.Description = placemarkChildNode.InnerText;
                            }
                            else if (placemarkChildNode.Name == "Point" && placemarkChildNode.HasChildNodes)
                            {
                                // The indexer returns the first coordinates child or null. The
                                // text is split on commas, with [0] as longitude into X and [1] as
                                // latitude into Y; an altitude in [2] is ignored. Invariant
                                // culture expects '.' decimals, and a failed parse leaves 0.
                                if (placemarkChildNode["coordinates"] is { } coordinatesNode)
                                {
                                    var coordinates = coordinatesNode.InnerText.Split(',');
                                    double.TryParse(coordinates[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x);
                                    double.TryParse(coordinates[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y);
                                    belmetecPoint.X = x;
                                    belmetecPoint.Y = y;
                                }
                            }
                        }

                        // A placemark is skipped when both values are 0, which covers a missing
                        // Point, text that won't parse, and a real point at 0,0. The test runs
                        // before naming, so a skipped unnamed placemark uses up no number.
                        if (belmetecPoint.X == 0d && belmetecPoint.Y == 0d)
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(belmetecPoint.Name))
                        {
                            belmetecPoint.Name = string.Format("punkt{0}", nr++);
                            pointNamesFromKml.Add(belmetecPoint.Name);
                        }

                        // Rebuilt for each placemark; comparing lowercased names means Well and
                        // WELL clash.
                        var pointsNamesToCompareLower = namesToCompare.Select(x => x.ToLowerInvariant()).ToList();

                        if (!pointsNamesToCompareLower.Contains(belmetecPoint.Name.ToLowerInvariant()))
                        {
                            // Photos are attached first so that AddPoint carries them into the
                            // saved copy; RefreshPointPhotosTempIds then renumbers photos across
                            // all points.
                            AddPhotosToPointFromFolder(belmetecPoint, photoFolderName);
                            await AddPoint(belmetecPoint);
                            RefreshPointPhotosTempIds();
                            pointsAdded += 1;
                        }

                        // Redraws after every placemark, whether or not it was added.
                        App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();
                    }
                }

                // existingNames holds the database names the file also used, in database order.
                // Example: database [A, B] and file names [b, C] give [B], so the single-name
                // PointExists2 message appears even though C was added.
                var existingNames = namesToCompare.Where(x => pointNamesFromKml.Select(y => y.ToLowerInvariant()).Contains(x.ToLowerInvariant())).ToList();
                if (existingNames.Count == 0)
                {
                    if (pointsAdded == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.NoPoints, "OK");
                    }
                }
                else
                {
                    var existingNamesToMessage = existingNames.Count == 1 ? string.Format(AppResources.PointExists2, existingNames[0]) : string.Format(AppResources.PointsExist, string.Join(", ", existingNames));
                    await Application.Current.MainPage.DisplayAlert(AppResources.Warning, existingNamesToMessage, "OK");
                }                
            }
            catch (Exception e)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.KmlReadError, "OK");
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// GPX counterpart of ReadKMLPoints over wpt elements: coordinates come from the lat and
        /// lon attributes, the name from name and the description from desc. The map is redrawn
        /// once, after the loop.
        /// </summary>
        private async Task ReadGPXPoints(FileResult pickedFile, string photoFolderName)
        {
            var points = App.Database.GetPointsAsync();
            var namesToCompare = points.Select(x => x.Name).ToList();

            try
            {
                var doc = await GetXmlDocument(pickedFile);
                if (doc == null) return;
                var placemarkNodeList = doc.GetElementsByTagName("wpt");
                var pointNamesFromGpx = new List<string>();
                var nr = GetNumberFromNamePointsOrRoutes(namesToCompare, "punkt");
                int pointsAdded = 0;
                foreach (XmlNode placemarkNode in placemarkNodeList)
                {
                    var attributes = placemarkNode.Attributes;
                    if (attributes != null)
                    {
                        // If a wpt lacks lat or lon, the indexer returns null and this access
                        // throws, ending the whole import in the catch with GpxReadError.
                        var lat = attributes["lat"].InnerText;
                        var lon = attributes["lon"].InnerText;
                        double.TryParse(lon, NumberStyles.Any, CultureInfo.InvariantCulture, out var x);
                        double.TryParse(lat, NumberStyles.Any, CultureInfo.InvariantCulture, out var y);

                        BelmetecPoint belmetecPoint = new BelmetecPoint { X = x, Y = y };
                        // The 0,0 test and the save sit inside this branch, so a wpt without child
                        // nodes is never imported.
                        if (placemarkNode.HasChildNodes)
                        {
                            var placemarkChildNodeList = placemarkNode.ChildNodes;
                            foreach (XmlNode placemarkChildNode in placemarkChildNodeList)
                            {
                                if (placemarkChildNode.Name == "name")
                                {
                                    belmetecPoint.Name = placemarkChildNode.InnerText;
                                    pointNamesFromGpx.Add(belmetecPoint.Name);
                                }
                                else if (placemarkChildNode.Name == "desc")
                                {
                                    belmetecPoint.Description = placemarkChildNode.InnerText;
                                }
                            }

                            if (belmetecPoint.X == 0d && belmetecPoint.Y == 0d)
                            {
                                continue;
                            }

                            if (string.IsNullOrEmpty(belmetecPoint.Name))
                            {
                                belmetecPoint.Name = string.Format("punkt{0}", nr++);
                                pointNamesFromGpx.Add(belmetecPoint.Name);
                            }

                            var pointsNamesToCompareLower = namesToCompare.Select(z => z.ToLowerInvariant()).ToList();

                            if (!pointsNamesToCompareLower.Contains(belmetecPoint.Name.ToLowerInvariant()))
                            {
                                AddPhotosToPointFromFolder(belmetecPoint, photoFolderName);
                                await AddPoint(belmetecPoint);
                                RefreshPointPhotosTempIds();
                                pointsAdded += 1;
                            }
                        }
                    }
                }

                App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();

                var existingNames = namesToCompare.Where(x => pointNamesFromGpx.Select(y => y.ToLowerInvariant()).Contains(x.ToLowerInvariant())).ToList();
                if (existingNames.Count == 0)
                {
                    if (pointsAdded == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.NoPoints, "OK");
                    }
                }
                else
                {
                    var existingNamesToMessage = existingNames.Count == 1 ? string.Format(AppResources.PointExists2, existingNames[0]) : string.Format(AppResources.PointsExist, string.Join(", ", existingNames));
                    await Application.Current.MainPage.DisplayAlert(AppResources.Warning, existingNamesToMessage, "OK");
                }
            }
            catch (Exception e)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.GpxReadError, "OK");
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// Numbers every photo of every point consecutively from 1, reading the point list of the
        /// app locator's instance. Example: points holding 2, 0 and 1 photos get the numbers 1, 2
        /// and 3.
        /// </summary>
        private void RefreshPointPhotosTempIds()
        {
            var photos = App.Locator.PointsAndRoutes.Points.Select(x => x.Photos).ToList();
            var tempId = 1;
            foreach (var item in photos)
            {
                foreach (var photo in item)
                {
                    photo.PhotoTempId = tempId;
                    tempId++;
                }
            }
        }

        private void RefreshRoutePhotosTempIds()
        {
            var photos = App.Locator.PointsAndRoutes.Routes.Select(x => x.Photos).ToList();
            var tempId = 1;
            foreach (var item in photos)
            {
                foreach (var photo in item)
                {
                    photo.PhotoTempId = tempId;
                    tempId++;
                }
            }
        }

        /// <summary>
        /// Loads each file the service returns for &lt;photoFolderName&gt;/foto/&lt;point name&gt;
        /// in temp as a photo of this point, in the order returned. When the folder holds no file,
        /// Photos is left unchanged.
        /// </summary>
        private void AddPhotosToPointFromFolder(BelmetecPoint belmetecPoint, string photoFolderName) {
            var photosPath = FileSystemService.GetFilesFromFolderInTemp(Path.Combine(photoFolderName, PhotoFolderName, belmetecPoint.Name));
            if (photosPath.Count > 0)
            {
                var photos = new List<BelmetecPointPhoto>();
                foreach (var photoPath in photosPath)
                {
                    var photo = new BelmetecPointPhoto
                    {
                        PointId = belmetecPoint.PointId,
                        Photo = File.ReadAllBytes(photoPath)
                    };
                    photos.Add(photo);
                }

                belmetecPoint.Photos = photos;
            }
        }

        /// <summary>
        /// Route counterpart of ReadKMLPoints: each Placemark becomes a route built from its
        /// LineString, with trasaN names for unnamed ones. A route is saved only when a non-empty
        /// LineString was found, though its name still counts toward the exists warning when it
        /// matches.
        /// </summary>
        private async Task ReadKMLRoutes(FileResult pickedFile, string photoFolderName)
        {
            var routes = App.Database.GetRoutesAsync();
            var namesToCompare = routes.Select(x => x.Name).ToList();

            try
            {
                var doc = await GetXmlDocument(pickedFile);
                if (doc == null) return;
                var placemarkNodeList = doc.GetElementsByTagName("Placemark");
                var routeNamesFromKml = new List<string>();
                int nr = GetNumberFromNamePointsOrRoutes(namesToCompare, "trasa");
                int routesAdded = 0;
                foreach (XmlNode placemarkNode in placemarkNodeList)
                {
                    if (placemarkNode.HasChildNodes)
                    {
                        BelmetecRoute belmetecRoute = new BelmetecRoute();

                        var placemarkChildNodeList = placemarkNode.ChildNodes;
                        foreach (XmlNode placemarkChildNode in placemarkChildNodeList)
                        {
                            if (placemarkChildNode.Name == "name")
                            {
                                belmetecRoute.Name = placemarkChildNode.InnerText;
                                routeNamesFromKml.Add(belmetecRoute.Name);
                            }
                            else if (placemarkChildNode.Name == "description")
                            {
                                var desc = placemarkChildNode.InnerText;
                                if (!string.IsNullOrEmpty(desc))
                                {
                                    // Splits on both parentheses and drops empty parts. Example:
                                    // "Trail (01:20)" gives ["Trail ", "01:20"], so Description is
                                    // Trail and Duration 01:20. Text with more parentheses, such
                                    // as "A (b) (c)", gives more than two parts and sets neither
                                    // field.
                                    var splitted = desc.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries); //"desc (duration)"
                                    if (splitted.Length == 1)
                                        belmetecRoute.Description = splitted[0].Trim();
                                    else if (splitted.Length == 2)
                                    {
                                        belmetecRoute.Description = splitted[0].Trim();
                                        belmetecRoute.Duration = splitted[1];
                                    } 
                                } else
                                    belmetecRoute.Description = placemarkChildNode.InnerText;
                            }
                            else if (placemarkChildNode.Name == "LineString" && placemarkChildNode.HasChildNodes)
                            {
                                var linePoints = new List<NetTopologySuite.Geometries.Coordinate>();
                                var lineStringNodeList = placemarkChildNode.ChildNodes;
                                foreach (XmlNode lineStringNode in lineStringNodeList)
                                {
                                    if (lineStringNode.Name == "coordinates")
                                    {
                                        // Tuples are split on newlines when any newline is
                                        // present, as the export writes them, and otherwise on
                                        // spaces. With '\n' a trailing '\r' stays on each tuple,
                                        // but NumberStyles.Any allows surrounding whitespace, so
                                        // the value still parses.
                                        var separator = lineStringNode.InnerText.IndexOf('\n') >= 0 ? '\n' : ' ';
                                        var coordinates = lineStringNode.InnerText.Split(separator);
                                        for (var i = 0; i < coordinates.Count(); i++)
                                            if (coordinates[i].Trim().Length > 0)
                                            {
                                                var xy = coordinates[i].Split(',');
                                                double.TryParse(xy[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x);
                                                double.TryParse(xy[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y);
                                                // Degrees from the file become spherical Mercator,
                                                // the unit stored for route vertices.
                                                var point = SphericalMercator.FromLonLat(x, y).ToCoordinate();
                                                linePoints.Add(point);
                                            }
                                    }
                                }

                                belmetecRoute.LinePoints = linePoints;
                            }
                        }

                        if (string.IsNullOrEmpty(belmetecRoute.Name))
                        {
                            belmetecRoute.Name = string.Format("trasa{0}", nr++);
                            routeNamesFromKml.Add(belmetecRoute.Name);
                        }

                        var routesNamesToCompareLower = namesToCompare.Select(x => x.ToLowerInvariant()).ToList();

                        if (!routesNamesToCompareLower.Contains(belmetecRoute.Name.ToLowerInvariant()))
                        {
                            if (belmetecRoute.LinePoints != null)
                            {
                                AddPhotosToRouteFromFolder(belmetecRoute, photoFolderName);
                                await AddRoute(belmetecRoute);
                                RefreshRoutePhotosTempIds();
                                routesAdded += 1;
                            }
                        }

                        // Redraws after every placemark, whether or not a route was added.
                        App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();
                    }
                }

                var existingNames = namesToCompare.Where(x => routeNamesFromKml.Select(y => y.ToLowerInvariant()).Contains(x.ToLowerInvariant())).ToList();
                if (existingNames.Count == 0)
                {
                    if (routesAdded == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.NoRoutes, "OK");
                    }
                }
                else
                {
                    var existingNamesToMessage = existingNames.Count == 1 ? string.Format(AppResources.RouteExists2, existingNames[0]) : string.Format(AppResources.RoutesExist, string.Join(", ", existingNames));
                    await Application.Current.MainPage.DisplayAlert(AppResources.Warning, existingNamesToMessage, "OK");
                }
            }
            catch (Exception e)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.KmlReadError, "OK");
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// GPX counterpart over trk elements: the name, a desc split as in the KML reader, and
        /// vertices from trkpt lat and lon under trkseg. Each trkseg assigns LinePoints anew, so a
        /// track with several segments keeps only the points of the last one.
        /// </summary>
        private async Task ReadGPXRoutes(FileResult pickedFile, string photoFolderName)
        {
            var routes = App.Database.GetRoutesAsync();
            var namesToCompare = routes.Select(x => x.Name).ToList();

            try
            {
                var doc = await GetXmlDocument(pickedFile);
                if (doc == null) return;
                var placemarkNodeList = doc.GetElementsByTagName("trk");
                var routeNamesFromGpx = new List<string>();
                int nr = GetNumberFromNamePointsOrRoutes(namesToCompare, "trasa");
                int routesAdded = 0;
                foreach (XmlNode placemarkNode in placemarkNodeList)
                {
                    if (placemarkNode.HasChildNodes)
                    {
                        BelmetecRoute belmetecRoute = new BelmetecRoute();
                        var placemarkChildNodeList = placemarkNode.ChildNodes;
                        foreach (XmlNode placemarkChildNode in placemarkChildNodeList)
                        {
                            if (placemarkChildNode.Name == "name")
                            {
                                belmetecRoute.Name = placemarkChildNode.InnerText;
                                routeNamesFromGpx.Add(belmetecRoute.Name);
                            }
                            else if (placemarkChildNode.Name == "desc")
                            {
                                var desc = placemarkChildNode.InnerText;
                                if (!string.IsNullOrEmpty(desc))
                                {
                                    var splitted = desc.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries); //"desc (duration)"
                                    if (splitted.Length == 1)
                                        belmetecRoute.Description = splitted[0].Trim();
                                    else if (splitted.Length == 2)
                                    {
                                        belmetecRoute.Description = splitted[0].Trim();
                                        belmetecRoute.Duration = splitted[1];
                                    }
                                }
                                else
                                    belmetecRoute.Description = placemarkChildNode.InnerText;
                            }
                            else if (placemarkChildNode.Name == "trkseg" && placemarkChildNode.HasChildNodes)
                            {
                                var linePoints = new List<NetTopologySuite.Geometries.Coordinate>();
                                var lineStringNodeList = placemarkChildNode.ChildNodes;
                                foreach (XmlNode lineStringNode in lineStringNodeList)
                                {
                                    if (lineStringNode.Name == "trkpt")
                                    {
                                        var attributes = lineStringNode.Attributes;
                                        // trkpt elements without attributes are skipped; one that
                                        // has attributes but lacks lat or lon throws into the
                                        // catch.
                                        if(attributes != null && attributes.Count > 0) {
                                            var lat = attributes["lat"].InnerText;
                                            var lon = attributes["lon"].InnerText;
                                            double.TryParse(lon, NumberStyles.Any, CultureInfo.InvariantCulture, out var x);
                                            double.TryParse(lat, NumberStyles.Any, CultureInfo.InvariantCulture, out var y);
                                            var point = SphericalMercator.FromLonLat(x, y).ToCoordinate();
                                            linePoints.Add(point);
                                        }
                                    }
                                }

                                belmetecRoute.LinePoints = linePoints;
                            }
                        }

                        if (string.IsNullOrEmpty(belmetecRoute.Name))
                        {
                            belmetecRoute.Name = string.Format("trasa{0}", nr++);
                            routeNamesFromGpx.Add(belmetecRoute.Name);
                        }

                        var routesNamesToCompareLower = namesToCompare.Select(x => x.ToLowerInvariant()).ToList();

                        if (!routesNamesToCompareLower.Contains(belmetecRoute.Name.ToLowerInvariant()))
                        {
                            if (belmetecRoute.LinePoints != null)
                            {
                                AddPhotosToRouteFromFolder(belmetecRoute, photoFolderName);
                                await AddRoute(belmetecRoute);
                                RefreshRoutePhotosTempIds();
                                routesAdded += 1;
                            }
                        }
                    }
                }

                App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();

                var existingNames = namesToCompare.Where(x => routeNamesFromGpx.Select(y => y.ToLowerInvariant()).Contains(x.ToLowerInvariant())).ToList();
                if (existingNames.Count == 0)
                {
                    if (routesAdded == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.NoRoutes, "OK");
                    }
                }
                else
                {
                    var existingNamesToMessage = existingNames.Count == 1 ? string.Format(AppResources.RouteExists2, existingNames[0]) : string.Format(AppResources.RoutesExist, string.Join(", ", existingNames));
                    await Application.Current.MainPage.DisplayAlert(AppResources.Warning, existingNamesToMessage, "OK");
                }
            }
            catch (Exception e)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.GpxReadError, "OK");
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// Route version of AddPhotosToPointFromFolder, reading
        /// &lt;photoFolderName&gt;/foto/&lt;route name&gt; and leaving Photos unchanged when the
        /// folder is empty.
        /// </summary>
        private void AddPhotosToRouteFromFolder(BelmetecRoute belmetecRoute, string photoFolderName)
        {
            var photosPath = FileSystemService.GetFilesFromFolderInTemp(Path.Combine(photoFolderName, PhotoFolderName, belmetecRoute.Name));
            if (photosPath.Count > 0)
            {
                var photos = new List<BelmetecRoutePhoto>();
                foreach (var photoPath in photosPath)
                {
                    var photo = new BelmetecRoutePhoto
                    {
                        RouteId = belmetecRoute.RouteId,
                        Photo = File.ReadAllBytes(photoPath)
                    };
                    photos.Add(photo);
                }

                belmetecRoute.Photos = photos;
            }
        }

        /// <summary>
        /// Returns one more than the largest integer left after removing every occurrence of type
        /// from a name. Example: [punkt3, punkt10, Dom] with punkt gives 11. Names that don't
        /// parse, like Dom, are ignored, and with none the result is 1. A bare number such as 7
        /// counts as well, and negative values never beat the starting 0.
        /// </summary>
        private int GetNumberFromNamePointsOrRoutes(List<string> names, string type) {
            var maxNr = 0;
            foreach (var name in names)
            {
                var nameToCompare = name.Replace(type, "");
                int number;
                var isNumber = int.TryParse(nameToCompare, out number);
                if (isNumber)
                {
                    if (number > maxNr)
                        maxNr = number;
                }
            }

            return maxNr + 1;
        }

        /// <summary>
        /// Replaces Points with a fresh collection from the service and hooks each item's
        /// VisibleChanged: save the point, re-derive the show-all switch, redraw the map.
        /// </summary>
        public void RefreshPointsFromDatabase()
        {
            Points = _pointsAndRoutesService.GetPoints();

            foreach (var point in Points)
            {
                point.VisibleChanged += async (o, args) =>
                {
                    await App.Database.SavePointAsync(point);
                    OnPointVisibleChanged();

                    App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();
                };
            }
        }

        /// <summary>
        /// Handler for the edit pages. It saves the currently selected point, which opening the
        /// page required to be the only one, and refreshes just that point on the map.
        /// </summary>
        private async void PointEdited(object sender, EventArgs e)
        {
            var point = Points.First(x => x.Selected);
            if (point != null)
            {
                await SaveEditedPoint(point);
                App.Locator.Map.MapPointViewModel.RefreshPointOnMap(point);
            }
        }

        /// <summary>
        /// Saves a point changed elsewhere and raises PointUpdateNeeded after the save completes.
        /// </summary>
        public async Task SaveEditedPoint(BelmetecPoint point)
        {
            await App.Database.SavePointAsync(point);
            PointUpdateNeeded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves a copy, not the object passed in. The copy gets a fresh timestamp (day-month-year,
        /// 24-hour time), Visible set to true and the same photo list. Its VisibleChanged handler
        /// is attached after the save, and the copy is what joins Points.
        /// </summary>
        public async Task AddPoint(BelmetecPoint belmetecPoint)
        {
            var newPoint = new BelmetecPoint
            {
                Name = belmetecPoint.Name, 
                Description = belmetecPoint.Description, 
                TimeStamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm"), 
                X = belmetecPoint.X, 
                Y = belmetecPoint.Y, 
                Visible = true, 
                Photos = belmetecPoint.Photos
            };

            await App.Database.SavePointAsync(newPoint);

            newPoint.VisibleChanged += async (sender, args) =>
            {
                await App.Database.SavePointAsync(newPoint);
                OnPointVisibleChanged();

                App.Locator.Map.MapPointViewModel.RefreshPointsOnMap();
            };
            Points.Add(newPoint);
            RefreshPointsProperty();
        }

        /// <summary>
        /// _executingShowAllPointsCommand is true while ShowAllPointsMethod sets every Visible, and
        /// OnPointVisibleChanged returns early while it holds. _pointVisibleChanging tells that
        /// method to skip the single call caused by the code itself changing ShowAllPoints.
        /// </summary>
        private bool _executingShowAllPointsCommand = false;
        private bool _pointVisibleChanging = false;

        #region Methods
        /// <summary>
        /// Keeps the switch in line with the points: it turns on when all are visible and off when
        /// none are, and a mixed state leaves it as it is. Example: switch on, three points, one
        /// hidden, so nothing changes; hide the other two and the switch goes off. With no points
        /// All is true, so the switch ends up on.
        /// </summary>
        private void OnPointVisibleChanged()
        {
            if (_executingShowAllPointsCommand) return;

            var showAll = Points.All(x => x.Visible);
            var anyVisible = Points.Any(x => x.Visible);
            if ((showAll && !ShowAllPoints) || (ShowAllPoints && !anyVisible)) {
                // Set only on a real change: only then does the switch's command run and clear it.
                _pointVisibleChanging = ShowAllPoints != showAll;
                ShowAllPoints = showAll;
            }
        }

        /// <summary>
        /// Finds the point at a tapped position. Candidates are points whose X and Y equal the
        /// tap's after rounding both to one decimal: a tap at 21.04 matches a point at 20.96 (both
        /// 21.0) but not one at 21.06 (21.1). Among several candidates, the one closest by
        /// Location.CalculateDistance wins, with Y taken as latitude and X as longitude.
        /// </summary>
        public BelmetecPoint FindPoint(MPoint point)
        {
            var points = Points.Where(x => Math.Round(x.X, 1) == Math.Round(point.X, 1) && Math.Round(x.Y, 1) == Math.Round(point.Y, 1)).ToList();
            if (points.Count == 0)
                return null;
            if (points.Count == 1)
                return points.FirstOrDefault();

            // check which one is closest to tapped point
            var distance = double.MaxValue;
            var closest = points[0];
            var tappedLocation = new Location(point.Y, point.X);
            foreach (var candidate in points)
            {
                var d = Location.CalculateDistance(new Location(candidate.Y, candidate.X), tappedLocation, DistanceUnits.Kilometers);
                if (d < distance)
                {
                    distance = d;
                    closest = candidate;
                }
            }

            return closest;
        }

        /// <summary>
        /// Raises notifications for the computed selection properties, which never raise them on
        /// their own; call it after any change to the selection or to the number of points.
        /// </summary>
        public void RefreshPointsProperty()
        {
            OnPropertyChanged("ArePointsSelected");
            OnPropertyChanged("IsPointSelected");
            OnPropertyChanged("SelectAllPointsText");
            OnPropertyChanged("IsPointPanelVisible");
        }

        /// <summary>
        /// Toggles by the label: when it offers SelectAll every point is selected, otherwise, with
        /// all selected, every point is cleared. A partial selection therefore becomes a full one.
        /// </summary>
        private void SelectAllPoints()
        {
            if (SelectAllPointsText == AppResources.SelectAll)
            {
                Points.ToList().ForEach(x => x.Selected = true);
            }
            else
            {
                Points.ToList().ForEach(x => x.Selected = false);
            }

            RefreshPointsProperty();
        }

        /// <summary>
        /// Runs with the switch's new state. The first call after OnPointVisibleChanged changed the
        /// switch is swallowed, so the code's own update of the switch doesn't re-show or re-hide
        /// every point; otherwise every point takes the new state.
        /// </summary>
        private void ShowAllPointsMethod(bool show)
        {
            if (_pointVisibleChanging)
            {
                _pointVisibleChanging = false;
                return; 
            }

            _executingShowAllPointsCommand = true;

            Points.ToList().ForEach(x => x.Visible = show);

            _executingShowAllPointsCommand = false;
        }
        #endregion

        /// <summary>
        /// Route version of RefreshPointsFromDatabase: it replaces Routes and hooks each route's
        /// VisibleChanged to save it, update the switch and redraw.
        /// </summary>
        public void RefreshRoutesFromDatabase()
        {
            Routes = _pointsAndRoutesService.GetRoutes();

            foreach (var route in Routes)
            {
                route.VisibleChanged += async (o, args) =>
                {
                    await App.Database.SaveRouteAsync(route);
                    OnRouteVisibleChanged();
                    App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();
                };
            }
        }

        /// <summary>
        /// Saves the selected route after an edit page reports a change, then refreshes that route
        /// on the map.
        /// </summary>
        private async void RouteEdited(object sender, EventArgs e)
        {
            var route = Routes.First(x => x.Selected);
            if (route != null)
            {
                await SaveEditedRoute(route);
                App.Locator.Map.MapRouteViewModel.RefreshRouteOnMap(route);
            }
        }

        public async Task SaveEditedRoute(BelmetecRoute route)
        {
            await App.Database.SaveRouteAsync(route);
            RouteUpdateNeeded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike AddPoint, this stamps and saves the route object passed in and adds that same
        /// object to Routes. Only IsRoutePanelVisible is re-raised here.
        /// </summary>
        public async Task AddRoute(BelmetecRoute belmetecRoute)
        {
            belmetecRoute.TimeStamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm");            
            belmetecRoute.Visible = true;

            await App.Database.SaveRouteAsync(belmetecRoute);

            belmetecRoute.VisibleChanged += async (sender, args) =>
            {
                await App.Database.SaveRouteAsync(belmetecRoute);
                OnRouteVisibleChanged();
                App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();
            };
            Routes.Add(belmetecRoute);
            OnPropertyChanged("IsRoutePanelVisible");
        }

        /// <summary>
        /// Same switch rule as OnPointVisibleChanged but without a bulk-change guard; it is public,
        /// and DeleteRoute and the delete command call it too.
        /// </summary>
        public void OnRouteVisibleChanged()
        {
            var showAll = Routes.All(x => x.Visible);
            var anyVisible = Routes.Any(x => x.Visible);
            if ((showAll && !ShowAllRoutes) || (ShowAllRoutes && !anyVisible)) {
                // Set only on a real change: only then does the switch's command run and clear it.
                _routeVisibleChanging = ShowAllRoutes != showAll;
                ShowAllRoutes = showAll;
            }
        }

        /// <summary>
        /// Candidates are visible routes with at least two vertices whose bounding box contains the
        /// tap, in the same Mercator coordinates as LinePoints. With several, the one whose line
        /// lies nearest the tap wins; a single candidate is returned as is, and none gives null.
        /// </summary>
        public BelmetecRoute FindRoute(MPoint point)
        {
            // A route of fewer than 2 points makes no line and is not drawn, so it is skipped.
            var routes = Routes.Where(x => x.LinePoints.Count >= 2 && new NetTopologySuite.Geometries.LineString(x.LinePoints.ToArray()).Envelope.ToFeature().Extent.Contains(point) && x.Visible).ToList();
            if(routes.Count > 1)
            {
                // check wchich one is closest to tapped point
                var distance = Double.MaxValue;
                BelmetecRoute closest = null;
                foreach (var route in routes)
                {
                    var line = new NetTopologySuite.Geometries.LineString(route.LinePoints.ToArray());
                    var d = line.Distance(new NetTopologySuite.Geometries.Point(point.X, point.Y));
                    if (d < distance)
                    {
                        distance = d;
                        closest = route;
                    }
                }
                if (closest != null) { 
                    return closest;
                }
            }
            return routes.FirstOrDefault();
        }

        /// <summary>
        /// Removes one route from the list, the database and the map, then updates the panel
        /// visibility and the switch state, in that order.
        /// </summary>
        public async Task DeleteRoute(BelmetecRoute belmetecRoute)
        {
            Routes.Remove(belmetecRoute);
            await App.Database.DeleteRouteAsync(belmetecRoute);
            App.Locator.Map.MapRouteViewModel.RefreshRoutesOnMap();
            OnPropertyChanged("IsRoutePanelVisible");
            OnRouteVisibleChanged();
        }

        /// <summary>
        /// Route version of RefreshPointsProperty; call it after any change to the route selection
        /// or count.
        /// </summary>
        public void RefreshRoutesProperty()
        {
            OnPropertyChanged("AreRoutesSelected");
            OnPropertyChanged("IsRouteSelected");
            OnPropertyChanged("SelectAllRoutesText");
            OnPropertyChanged("IsRoutePanelVisible");
        }

        /// <summary>
        /// Same label-driven toggle as SelectAllPoints, over the routes.
        /// </summary>
        private void SelectAllRoutes()
        {
            if (SelectAllRoutesText == AppResources.SelectAll)
            {
                Routes.ToList().ForEach(x => x.Selected = true);
            }
            else
            {
                Routes.ToList().ForEach(x => x.Selected = false);
            }

            RefreshRoutesProperty();
        }

        /// <summary>
        /// Set by OnRouteVisibleChanged when it changes ShowAllRoutes, and cleared by the next
        /// ShowAllRoutesMethod call.
        /// </summary>
        private bool _routeVisibleChanging = false;

        /// <summary>
        /// Route version of ShowAllPointsMethod: it skips the one call that follows an update of
        /// the switch by OnRouteVisibleChanged, and otherwise sets every route's Visible.
        /// </summary>
        private void ShowAllRoutesMethod(bool show)
        {
            if (_routeVisibleChanging)
            {
                _routeVisibleChanging = false;
                return;
            }

            Routes.ToList().ForEach(x => x.Visible = show);
        }
    }
}
