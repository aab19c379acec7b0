/*
 * Keeps the imported overlay files (shapefiles, KML and GPX) that the app stores and draws on the
 * map, with commands to add, delete, show, rename and open a colour picker for them. Records load
 * from App.Database in the constructor. New ones pass from the file picker through
 * AddShpKmlGpxFile, optional unzipping, CreateShpObject or CreateKmlGpxObject, and
 * SaveBelmetecShp, which adds the layer to the map, the record to Shapefiles and the row to the
 * database. CreateShpLayer either parses KML and GPX text into spherical-mercator features, or
 * reads a shapefile from disk with a projection guessed from its .prj and reprojects it to
 * EPSG:3857.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Extensions.Projections;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Nts.Providers.Shapefile;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Rendering;
using Mapsui.Styles;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling.Rendering;
using draroTec.Model.Shapefile;
using draroTec.Services.FilePicker;
using draroTec.Views;
using draroTec.Views.OfflineData;
using Rg.Plugins.Popup.Services;
using SharpKml.Dom;
using SharpKml.Engine;
using Xamarin.Essentials;
using Xamarin.Forms;
using Brush = Mapsui.Styles.Brush;
using Color = Mapsui.Styles.Color;
using Font = Mapsui.Styles.Font;
using LineString = NetTopologySuite.Geometries.LineString;
using Placemark = SharpKml.Dom.Placemark;
using Point = SharpKml.Dom.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace draroTec.ViewModel.Shapefile
{
    /// <summary>
    /// Shapefiles is the one list that the commands, change handlers and selection properties all
    /// read. Navigation is a public field that the owning page has to set, because ShpShowClicked
    /// and ShpEditClicked call it without a check.
    /// </summary>
    public class ShapefileViewModel : BaseViewModel
    {
        private ObservableCollection<BelmetecShp> _shapefiles;
        public INavigation Navigation;
        private readonly IFilePickerService _filePickerService;
        /// <summary>
        /// Static initializers run before the class is first used, so the ILogManager service must
        /// already be registered with DependencyService by then. All instances share this logger.
        /// </summary>
        private static readonly ILogger Logger =
            DependencyService.Get<ILogManager>().GetLog(@"D:\draroTec\draroTec\ViewModel\Shapefile\ShapefileViewModel.cs");
        /// <summary>
        /// Shared by all instances and resolved once. Every folder and file path for stored
        /// shapefiles comes from this service, so import, rename, delete and ReadShapeFile agree on
        /// where files live.
        /// </summary>
        private static readonly Services.IFileSystemService FileSystemService = DependencyService.Get<Services.IFileSystemService>();

        public ObservableCollection<BelmetecShp> Shapefiles
        {
            get => _shapefiles;
            // Replacing the whole collection raises a change notification for the property. Adding
            // or removing items goes through the ObservableCollection's own events.
            set { _shapefiles = value; base.OnPropertyChanged(nameof(Shapefiles)); }
        }

        public Command ShpKmlGpxAddClicked { get; set; }
        public Command ShpDeleteClicked { get; set; }
        public Command ShpShowClicked { get; set; }
        public Command ShpEditClicked { get; set; }
        public Command PickColorCommand { get; set; }

        /// <summary>
        /// Recomputed on every read. Bindings only see a new value when RefreshShapefileProperties
        /// raises the notification.
        /// </summary>
        public bool IsSingleShpSelected => Shapefiles.Count(x => x.Selected) == 1;
        public bool IsAnyShpSelected => Shapefiles.Count(x => x.Selected) > 0;

        /// <summary>
        /// Loads the stored records synchronously, wires their events, then builds the commands, so
        /// the commands never see an empty Shapefiles before loading.
        /// </summary>
        public ShapefileViewModel(IFilePickerService filePickerService)
        {
            _filePickerService = filePickerService;

            // Each loaded record gets handlers for visibility and label-column changes, the same
            // as newly imported ones get in SaveBelmetecShp.
            Shapefiles = App.Database.GetShapefilesAsync();
            foreach (var shp in Shapefiles)
            {
                shp.VisibleChanged += (o, args) => { OnShpVisibleChanged(shp); };
                shp.ColumnForLabelChanged += (o, args) => { OnShpColumnForLabelChanged(shp); };
            }

            InitCommands();

            // GetColumnsForLabels always puts the NoLabel text at index 0, so replacing that entry
            // shows the "no label" choice in the new language. Real column names at later indexes
            // stay as they are.
            App.Locator.Map.LanguageChanged += (sender, args) =>
            {
                foreach (var shp in Shapefiles)
                {
                    if (shp.ColumnsForLabels != null && shp.ColumnsForLabels.Count > 0)
                        shp.ColumnsForLabels[0] = Resources.Localization.AppResources.NoLabel;
                }
            };
        }

        /// <summary>
        /// async void because it is an event handler. The record is saved before the map is asked
        /// to redraw its layer and labels. The empty second argument contrasts with the rename path
        /// in ShpEditClicked, which passes the old file path there.
        /// </summary>
        private async void OnShpVisibleChanged(BelmetecShp belmetecShp)
        {
            await App.Database.SaveShpAsync(belmetecShp);
            App.Locator.Map.MapShpViewModel.RefreshShapefileOnMap(belmetecShp, "");
            App.Locator.Map.MapShpViewModel.RefreshShapefileLabelsOnMap(belmetecShp, "");
        }

        /// <summary>
        /// A label layer is built only when a column is chosen. When the column is cleared, the
        /// existing LabelLayer is left in place and only the label refresh runs.
        /// </summary>
        private void OnShpColumnForLabelChanged(BelmetecShp belmetecShp)
        {
            App.Database.SaveShpAsync(belmetecShp);

            if (!string.IsNullOrEmpty(belmetecShp.ColumnForLabel))
                belmetecShp.LabelLayer = App.Locator.Shapefile.CreateShpLabelLayer(belmetecShp);

            App.Locator.Map.MapShpViewModel.RefreshShapefileLabelsOnMap(belmetecShp, "");
        }

        private void InitCommands()
        {
            // The prompt alert comes before the picker opens. A cancelled pick yields null, and
            // AddShpKmlGpxFile reports that case with its own alert.
            ShpKmlGpxAddClicked = new Command(async sender =>
            {
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.ChooseFile,
                    Resources.Localization.AppResources.ChooseShpKmlGpxFile, "OK");
                var pickedFile = await _filePickerService.PickKmlOrGpxOrZipFileAsync();
                await AddShpKmlGpxFile(pickedFile);
            });

            // Nothing happens when no record is selected. Map refresh and selection notifications
            // run once, after all deletions.
            ShpDeleteClicked = new Command(async sender =>
            {
                if (IsAnyShpSelected)
                {
                    // ToArray takes a snapshot first. Removing items from Shapefiles while
                    // enumerating the lazy Where query would otherwise throw a collection-modified
                    // exception.
                    var selectedShps = Shapefiles.Where(x => x.Selected).ToArray();

                    foreach (var selectedShp in selectedShps)
                    {
                        Shapefiles.Remove(selectedShp);
                        await App.Database.DeleteShpAsync(selectedShp);
                        // Each selected record is removed in this order: from the list, from the
                        // database, then its files by Name.
                        FileSystemService.DeleteShp(selectedShp.Name);
                    }

                    App.Locator.Map.MapShpViewModel.RefreshShapefilesOnMap();
                    RefreshShapefileProperties();
                }
            });

            ShpShowClicked = new Command(async sender =>
            {
                // With several records selected, only the first one in list order is zoomed to.
                // The page is then popped so the map becomes visible.
                var selectedShp = Shapefiles.FirstOrDefault(x => x.Selected);
                if (selectedShp != null)
                {
                    App.Locator.Map.MapShpViewModel.ZoomToFeature(selectedShp);
                    await Navigation.PopAsync();
                }
            });

            ShpEditClicked = new Command(async sender =>
            {
                // Renaming runs only with exactly one selection, so First always finds a record
                // here.
                if (IsSingleShpSelected)
                {
                    var selectedShp = Shapefiles.First(x => x.Selected);
                    if (selectedShp != null)
                    {
                        // Captured before the edit page opens, because the page writes the new
                        // name into the same object. The old name is needed afterwards to find the
                        // files on disk.
                        var oldName = selectedShp.Name;
                        var editNamePage = new EditNamePage(selectedShp);
                        // Runs only when the edit page raises NameEdited. Pushing the page below
                        // just shows it, and the work happens in this handler later.
                        editNamePage.NameEdited += async (o, args) =>
                        {
                            // Shapefile layers are named from Filename ("shp:" and "shplabel:"
                            // plus the full path). Layers built before the rename therefore carry
                            // the old path, which is passed alongside the rebuilt layers so the
                            // map can match them.
                            if (selectedShp.FileType == FileTypes.Shp)
                            {
                                FileSystemService.RenameShp(oldName, selectedShp.Name);

                                // The path is rebuilt for the new name after the files were
                                // renamed. The new layers below read from this path.
                                selectedShp.Filename = FileSystemService.GetPathToShpFile(selectedShp.Name);
                                selectedShp.Layer = CreateShpLayer(selectedShp);
                                
                                if(!string.IsNullOrEmpty(selectedShp.ColumnForLabel))
                                    selectedShp.LabelLayer = CreateShpLabelLayer(selectedShp);

                                App.Locator.Map.MapShpViewModel.RefreshShapefileOnMap(selectedShp,
                                    FileSystemService.GetPathToShpFile(oldName));

                                App.Locator.Map.MapShpViewModel.RefreshShapefileLabelsOnMap(selectedShp,
                                    FileSystemService.GetPathToShpFile(oldName));

                                await App.Database.SaveShpAsync(selectedShp);

                                // Runs last, after the record is saved under the new name.
                                FileSystemService.DeleteShp(oldName);
                            }
                            else
                            {
                                // KML and GPX records keep their file content in Filename rather
                                // than a path, so there are no files to rename and only the record
                                // is saved.
                                await App.Database.SaveShpAsync(selectedShp);
                            }
                        };
                        await Navigation.PushModalAsync(editNamePage);
                    }
                }
            });

            PickColorCommand = new Command(async sender =>
            {
                // The command parameter has to be a BelmetecShp. Any other parameter is ignored
                // without a message.
                if (sender is BelmetecShp shp)
                {
                   var pickColor = new ColorPickerPage(shp);
                    await PopupNavigation.Instance.PushAsync(pickColor);
                }
            });
        }

        /// <summary>
        /// Problems are collected into one errorMessages string, and at most one alert reports them
        /// at the end. Any exception, including one rethrown by Unzip, ends in the catch with a
        /// generic OperationFailed alert.
        /// </summary>
        private async Task AddShpKmlGpxFile(FileResult pickedFile)
        {
            // Reached when the picker was cancelled.
            if (pickedFile == null)
            {
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error,
                    Resources.Localization.AppResources.NoFileSpecified, "OK");
                return;
            }

            try
            {
                var fileNamesExists = new List<string>();
                var errorMessages = string.Empty;
                var fileProcessedWithSuccessCount = 0;
                // Picked names ending in "zip" are unzipped, and each extracted .kml, .gpx or .shp
                // entry is imported on its own. Entries with other extensions are skipped.
                if (pickedFile.FileName.EndsWith("zip", StringComparison.OrdinalIgnoreCase))
                {
                    //files to be unzipped will be placed in the directory with name of a zip file
                    var zipFileNameWithoutExtension = pickedFile.FileName.Substring(0, pickedFile.FileName.Length - 4); 
                    // The folder name drops the last four characters of the picked name, so
                    // "survey.zip" gives "survey", the same folder Unzip extracts into. The
                    // returned names have no folder part, and directory entries show up as empty
                    // strings, which is why every branch tests for empty.
                    var fileNamesInZip = await Unzip(pickedFile);

                    foreach (var fileName in fileNamesInZip)
                    {
                        // KML and GPX records use the full file name, with extension, as Name, so
                        // the duplicate check compares "route.kml" against the stored names. The
                        // success count rises even when the save returns NoDataInFile, but that
                        // message then makes the error alert below show instead.
                        if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".kml"))
                        {
                            if (DoesShpNameAlreadyExist(fileName))
                            {
                                fileNamesExists.Add(fileName);
                            }
                            else
                            {
                                // Reads the extracted copy from the zip's folder. The text itself
                                // becomes the record's Filename through CreateKmlGpxObject.
                                var content = File.ReadAllText(Path.Combine(FileSystemService.GetPathToShpFolder(zipFileNameWithoutExtension), fileName));
                                var belmetecShp = CreateKmlGpxObject(fileName, content);
                                var result = await SaveBelmetecShp(belmetecShp);
                                errorMessages += result;
                                fileProcessedWithSuccessCount++;
                            }
                        }
                        else if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".gpx"))
                        {
                            if (DoesShpNameAlreadyExist(fileName))
                            {
                                fileNamesExists.Add(fileName);
                            }
                            else
                            {
                                var content = File.ReadAllText(Path.Combine(FileSystemService.GetPathToShpFolder(zipFileNameWithoutExtension), fileName));
                                var belmetecShp = CreateKmlGpxObject(fileName, content);
                                var result = await SaveBelmetecShp(belmetecShp);
                                errorMessages += result;
                                fileProcessedWithSuccessCount++;
                            }
                        }
                        else if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".shp"))
                        {
                            // "roads.shp" gives "roads". Shapefile records use this base name as
                            // Name and as their folder name.
                            var fileNameWithoutExtension = fileName.Substring(0, fileName.Length - 4);

                            // Shapefile entries are expected in a folder named after the .shp
                            // file. When the zip name differs, every extracted entry named after
                            // the shapefile's base name and a dot is moved into that folder. For
                            // example, in "export.zip" holding "roads.shp", "roads.dbf" and
                            // "roads.shx", the three files move from the "export" folder to the
                            // "roads" folder before the checks below.
                            if (!fileNameWithoutExtension.ToLowerInvariant().Equals(zipFileNameWithoutExtension.ToLowerInvariant()))
                            {
                                //if files are not in the right folder - sometimes there are problems with zip files from Androind where there is this redundant directory
                                var filesToMove = fileNamesInZip.Where(x => x.ToLowerInvariant().StartsWith(fileNameWithoutExtension.ToLowerInvariant() + ".")).ToList();
                                var pathToZipShpFolder = FileSystemService.GetPathToShpFolder(zipFileNameWithoutExtension);
                                var pathToShpFolder = FileSystemService.GetPathToShpFolder(fileNameWithoutExtension);
                                foreach (var file in filesToMove)
                                {
                                    var sourceFileName = Path.Combine(pathToZipShpFolder, file);
                                    var destFileName = Path.Combine(pathToShpFolder, file);
                                    // File.Move throws when the destination file already exists.
                                    // That ends in the outer catch and stops the whole import with
                                    // the OperationFailed alert.
                                    File.Move(sourceFileName, destFileName);
                                }
                            }

                            // The base name is checked because that is what shapefile records
                            // store. The report lists the name with ".shp".
                            if (DoesShpNameAlreadyExist(fileNameWithoutExtension))
                            {
                                fileNamesExists.Add(fileName);
                            }
                            else if (!AreRequiredFiles(fileNameWithoutExtension))
                            {
                                errorMessages += string.Format(Resources.Localization.AppResources.NotShpFile,
                                    fileName);
                            }
                            else
                            {
                                var shpFilePath = FileSystemService.GetPathToShpFile(fileNameWithoutExtension);
                                // The layer is null when ReadShapeFile cannot find the .shp at the
                                // rebuilt path. Such entries get ShpFileError with the file name
                                // in parentheses and are not saved.
                                var belmetecShp = CreateShpObject(fileNameWithoutExtension, shpFilePath);
                                if (belmetecShp.Layer == null)
                                {
                                    errorMessages += Resources.Localization.AppResources.ShpFileError + "(" + fileName + ") ";
                                }
                                else
                                {
                                    var result = await SaveBelmetecShp(belmetecShp);
                                    errorMessages += result;
                                    fileProcessedWithSuccessCount++;
                                }
                            }
                        }
                    }

                    if (fileNamesExists.Count > 0)
                    {
                        errorMessages += string.Format(Resources.Localization.AppResources.FilesExist,
                            string.Join(", ", fileNamesExists));
                    }

                    // Existing names, failed entries and empty KML or GPX files all count here. A
                    // zip with both good and bad entries keeps the good ones but still shows the
                    // error alert.
                    if (errorMessages.Trim().Length > 0)
                    {
                        await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error,
                            errorMessages, "OK");
                        return;
                    }

                    // Reached only when nothing was reported, for example a zip holding only
                    // images or text files. Once the zip branch gets past both checks, the shared
                    // checks below find nothing more to report.
                    if (fileProcessedWithSuccessCount == 0)
                    {
                        await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error,
                            Resources.Localization.AppResources.NotShpKmlGpxFile, "OK");
                        return;
                    }
                }
                else if (pickedFile.FileName.EndsWith("kml") || pickedFile.FileName.EndsWith("gpx"))
                {
                    if (DoesShpNameAlreadyExist(pickedFile.FileName))
                    {
                        fileNamesExists.Add(pickedFile.FileName);
                    }
                    else
                    {
                        // These using declarations dispose the stream and reader when the else
                        // block ends, after the content has been saved.
                        using var stream = await pickedFile.OpenReadAsync();
                        using var reader = new StreamReader(stream);
                        var content = reader.ReadToEnd();

                        var belmetecShp = CreateKmlGpxObject(pickedFile.FileName, content);
                        var result = await SaveBelmetecShp(belmetecShp);

                        errorMessages += result;
                    }
                }

                // In practice only the single-file branch adds to the list at this point, because
                // the zip branch has already returned whenever the list was non-empty.
                if (fileNamesExists.Count > 0)
                {
                    errorMessages += string.Format(Resources.Localization.AppResources.FilesExist,
                        string.Join(", ", fileNamesExists));
                }

                if (errorMessages.Trim().Length > 0)
                {
                    await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error,
                        errorMessages,
                        "OK");
                    return;
                }

            }
            catch (Exception e)
            {
                // The log entry comes first, then the user sees only the generic failure text.
                await Logger.Error(e);
                await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error,
                    Resources.Localization.AppResources.OperationFailed, "OK");
            }
        }

        /// <summary>
        /// Returns an empty string on success or a message to append, which lets callers
        /// concatenate results without branching. Null comes from CreateKmlGpxObject when a file
        /// held no geometry.
        /// </summary>
        private async Task<string> SaveBelmetecShp(BelmetecShp belmetecShp)
        {
            if (belmetecShp == null)
            {
                return Resources.Localization.AppResources.NoDataInFile;
            }

            // These are the same handlers the constructor attaches to loaded records, so new and
            // stored records behave alike.
            belmetecShp.VisibleChanged += (o, args) => { OnShpVisibleChanged(belmetecShp); };
            belmetecShp.ColumnForLabelChanged += (o, args) => { OnShpColumnForLabelChanged(belmetecShp); };
            // The layer goes onto the map before the database write. If the save fails, the layer
            // is still shown until the exception reaches the caller's catch.
            App.Locator.Map.AddLayerToMap(belmetecShp.Layer);
            Shapefiles.Add(belmetecShp);
            await App.Database.SaveShpAsync(belmetecShp);

            return string.Empty;
        }

        /// <summary>
        /// Returns true only when .dbf, .shx and .prj all exist in the folder named after the base
        /// name. For "roads", having roads.dbf and roads.shx but no roads.prj gives false. The .shp
        /// itself is checked later by ReadShapeFile.
        /// </summary>
        private bool AreRequiredFiles(string fileNameWithoutExtension)
        {
            var pathToShpFile = Path.GetFullPath(FileSystemService.GetPathToShpFolder(fileNameWithoutExtension));
            if (!(File.Exists(Path.Combine(pathToShpFile, fileNameWithoutExtension + ".dbf"))
                  && File.Exists(Path.Combine(pathToShpFile, fileNameWithoutExtension + ".shx")))
                || !File.Exists(Path.Combine(pathToShpFile, fileNameWithoutExtension + ".prj")))
                return false;

            return true;
        }

        /// <summary>
        /// Reads all records from the database on every call and compares whole names ignoring
        /// case. "Roads" matches a stored "roads", but "roads.shp" does not match a stored "roads",
        /// which is why callers pass the form the record uses.
        /// </summary>
        private bool DoesShpNameAlreadyExist(string name)
        {
            var shapefiles = App.Database.GetShapefilesAsync();
            var shapefileNames = shapefiles.Select(x => x.Name.ToLowerInvariant()).ToList();
            if (shapefileNames.Contains(name.ToLowerInvariant()))
                return true;

            return false;
        }

        /// <summary>
        /// Extracts every entry into the folder named after the zip and returns the entry names in
        /// zip order. Folder parts are dropped, so "data/roads.shp" is written as "roads.shp". Two
        /// entries with the same name in different folders write to the same file, and the later
        /// one replaces the earlier because File.Create truncates.
        /// </summary>
        private async Task<List<string>> Unzip(FileResult zipFile)
        {
            try
            {
                var fileNamesInZip = new List<string>();
                var zipFileNameWithoutExtension = zipFile.FileName.Substring(0, zipFile.FileName.Length - 4);
                var stream = await zipFile.OpenReadAsync();
                using (var s = new ZipInputStream(stream))
                {
                    string destinationPath = Path.GetFullPath(FileSystemService.GetPathToShpFolder(zipFileNameWithoutExtension));
                    ZipEntry entry;
                    while ((entry = s.GetNextEntry()) != null)
                    {
                        //if zip in in android, files will probably be in subdir...
                        var entryNameWithoutFolder = entry.Name.Substring(entry.Name.LastIndexOf("/", StringComparison.Ordinal) + 1);

                        // The name is added before the empty check, so directory entries such as
                        // "data/" appear in the result as empty strings. The caller skips them.
                        fileNamesInZip.Add(entryNameWithoutFolder);
                        if (string.IsNullOrEmpty(entryNameWithoutFolder))
                            continue;
                        // A zip named like a stored shapefile unzips into that shapefile's folder:
                        // its files there are kept, and the caller reports the name as existing.
                        if (File.Exists(Path.Combine(destinationPath, entryNameWithoutFolder)) && DoesShpNameAlreadyExist(zipFileNameWithoutExtension))
                            continue;

                        // File.Create overwrites any file already at this path.
                        using (var streamWriter = File.Create(Path.Combine(destinationPath, entryNameWithoutFolder)))
                        {
                            // Copies the current entry in 2048-byte chunks. ZipInputStream.Read
                            // returns 0 at the end of the current entry, not the end of the
                            // archive, which ends this loop before the next GetNextEntry.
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
                    }
                }

                return fileNamesInZip;
            }
            catch (Exception e)
            {
                // Logs the failure and rethrows, so the caller's catch still shows the
                // OperationFailed alert.
                await Logger.Error(e,
                    $"Błąd podczas rozpakowywania pliku zip {zipFile?.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// shpFileName is the full path to the .shp. Label columns are read before the layer is
        /// built, so CreateShpLayer finds them filled and does not read the .dbf a second time.
        /// </summary>
        private BelmetecShp CreateShpObject(string name, string shpFileName)
        {
            var belmetecShp = new BelmetecShp
            {
                Name = name,
                Filename = shpFileName,
                Visible = true
            };

            belmetecShp.ColumnsForLabels = GetColumnsForLabels(shpFileName);
            belmetecShp.Layer = CreateShpLayer(belmetecShp);

            return belmetecShp;
        }

        /// <summary>
        /// For KML and GPX records, Filename holds the whole file text rather than a path.
        /// ReadKMLGeometries and ReadGPXGeometries read the geometry from there.
        /// </summary>
        private BelmetecShp CreateKmlGpxObject(string name, string fileContent)
        {
            var belmetecShp = new BelmetecShp()
            {
                Name = name,
                Filename = fileContent,
                Visible = true
            };

            // A KML or GPX file that yields no geometry produces a null layer. The object is then
            // dropped, and SaveBelmetecShp reports NoDataInFile for it.
            belmetecShp.Layer = CreateShpLayer(belmetecShp);
            if (belmetecShp.Layer == null)
                return null;

            return belmetecShp;
        }

        /// <summary>
        /// Returns an empty list when there is no .dbf beside the .shp. Otherwise it returns
        /// NoLabel followed by the field names in file order, so fields NAME and ID give [NoLabel,
        /// "NAME", "ID"].
        /// </summary>
        private IList<string> GetColumnsForLabels(string shpFileName)
        {
            var dbfFileName = Path.ChangeExtension(shpFileName, ".dbf");
            IList<string> columnsForLabels = new List<string>();
            if (File.Exists(dbfFileName))
            {
                columnsForLabels.Add(Resources.Localization.AppResources.NoLabel); //first and empty choice

                // Only the field definitions are read here, not the records.
                using var r = new NetTopologySuite.IO.Esri.Dbf.DbfReader(dbfFileName, null);
                foreach (var columnName in r.Fields)
                    columnsForLabels.Add(columnName.Name);
            }
            return columnsForLabels;
        }

        /// <summary>
        /// Rebuilds the expected path from the base name of the stored path. If that differs from
        /// the stored one, the record is updated and saved. Returns null when no file exists at the
        /// path or it does not end in "shp".
        /// </summary>
        public ShapeFile ReadShapeFile(BelmetecShp shp)
        {
            var fileName = Path.GetFileNameWithoutExtension(shp.Filename);
            var path = FileSystemService.GetPathToShpFile(fileName);
            if (!path.Equals(shp.Filename))
            {
                shp.Filename = path;
                //aktualizuj ścieżkę, bo się nie zgadza
                App.Database.SaveShpAsync(shp);
            }

            if (!File.Exists(shp.Filename) || !shp.Filename.EndsWith("shp"))
                return null;

            // EPSG:4326 (longitude and latitude in degrees) is assumed when there is no .prj or
            // its text matches neither test below.
            var projection = "EPSG:4326";
            var prjFileName = shp.Filename.Replace(".shp", ".prj");
            if (File.Exists(prjFileName))
            {
                // Removing spaces and lowercasing lets the lowercased fragments below match
                // however the .prj is spaced or cased. For example, PARAMETER["False_Easting",
                // 500000.0] becomes parameter["false_easting",500000.0], which contains the first
                // fragment.
                var prj = File.ReadAllText(prjFileName).Replace(" ", "").ToLowerInvariant();

                // All three fragments must be present. Because they are prefixes, values with
                // trailing digits such as 500000.0 also match.
                if (prj.Contains("PARAMETER[\"False_Easting\",500000".ToLowerInvariant()) &&
                    prj.Contains("PARAMETER[\"False_Northing\",-5300000".ToLowerInvariant()) &&
                    prj.Contains("PARAMETER[\"Central_Meridian\",19".ToLowerInvariant()))
                {
                    projection = "EPSG:2180"; //Pl1992
                }
                else if (prj.Contains("Mercator_Auxiliary_Sphere".ToLowerInvariant()))
                {
                    projection = "EPSG:3857";
                }
            }

            var dotSpatialProjection = new DotSpatialProjection();
           
            // CRS is set to the detected projection, and ProjectingProvider in CreateShpLayer
            // reprojects from it.
            var fileStreamShp = new ShapeFile(shp.Filename, true, true, dotSpatialProjection)
            {
                CRS = projection
            };

            return fileStreamShp;
        }

        /// <summary>
        /// Returns null when a KML or GPX file yields no features or a shapefile cannot be opened.
        /// Callers take null as a failed import. Both kinds are wrapped in a RasterizingTileLayer,
        /// so they are drawn as raster tiles rather than as separate vector features.
        /// </summary>
        public ILayer CreateShpLayer(BelmetecShp shp)
        {
            if (shp.FileType == FileTypes.Kml || shp.FileType == FileTypes.Gpx)
            {
                var geometryFeatures = new List<GeometryFeature>();
                if (shp.FileType == FileTypes.Kml)
                    geometryFeatures = ReadKMLGeometries(shp);
                else if (shp.FileType == FileTypes.Gpx)
                    geometryFeatures = ReadGPXGeometries(shp);

                // Both parsers return null after a parse error and an empty list when nothing
                // usable was found. Both cases give a null layer here.
                if (geometryFeatures == null || geometryFeatures.Count == 0)
                    return null;

                var featuresLayer = new MemoryLayer()
                {
                    Name = $"shp:{shp.Name}",
                    Features = geometryFeatures
                };
                // Each feature carries its own style from the parsers. Disabling the layer style
                // keeps Mapsui's default layer style from also being drawn over them.
                featuresLayer.Style.Enabled = false;

                var rasterizingKmlLayer = new RasterizingTileLayer(featuresLayer);
                return rasterizingKmlLayer;
            }


            // From here on the record is treated as a shapefile on disk.
            var fileStreamShp = ReadShapeFile(shp);
            if (fileStreamShp == null)
                return null;

            // Records with an empty column list get it filled here from the .dbf.
            if (shp.ColumnsForLabels.Count == 0)
                shp.ColumnsForLabels = GetColumnsForLabels(shp.Filename);

            IStyle style;
            // Polyline files are drawn as 2-pixel lines. Every other shape type gets a fill at
            // alpha 128 of 255 (about half transparent) with a 1-pixel outline in the same colour.
            if (fileStreamShp.ShapeType == ShapeType.PolyLine)
            {
                style = new VectorStyle { Line = new Pen(shp.ShpColorAsColor, 2) };
            }
            else
            {
                style = new VectorStyle
                {
                    Fill = new Brush(new Color(shp.ShpColorAsColor.R, shp.ShpColorAsColor.G, shp.ShpColorAsColor.B, 128)),
                    Outline = new Pen { Color = shp.ShpColorAsColor, Width = 1, PenStyle = PenStyle.Solid, PenStrokeCap = PenStrokeCap.Round }
                };
            }

            var dotSpatialProjection = new DotSpatialProjection();           
            // Reprojects from the CRS detected in ReadShapeFile to EPSG:3857, the same coordinate
            // system the KML and GPX parsers convert into.
            var projectedShapeFile = new ProjectingProvider(fileStreamShp, dotSpatialProjection) { CRS = "EPSG:3857" };

            // Unlike the KML and GPX layers, which are named after Name, this name comes from the
            // full file path.
            var onlineLayer = new Layer
            {
                Name = "shp:" + shp.Filename,
                DataSource = projectedShapeFile,
                Style = style
            };

            var rasterizingLayer = new RasterizingTileLayer(onlineLayer);
            return rasterizingLayer;
        }

        /// <summary>
        /// Reads the same shapefile again and draws only text taken from ColumnForLabel. Collision
        /// detection drops labels that would overlap, and the white halo keeps black text readable
        /// on any fill.
        /// </summary>
        public ILayer CreateShpLabelLayer(BelmetecShp shp)
        {
            var fileStreamShp = ReadShapeFile(shp);


            var dotSpatialProjection = new DotSpatialProjection();
            // The callers shown only build this layer when a column is chosen.
            var projectedShapeFile = new ProjectingProvider(fileStreamShp, dotSpatialProjection) { CRS = "EPSG:3857" };

           var onlineLayerLabel = new Layer
            {
                Name = "shplabel:" + shp.Filename,
                DataSource = projectedShapeFile,
                Enabled = true,
                Style = new LabelStyle
                {
                    ForeColor = Color.Black,
                    BackColor = new Brush { Color = Color.Transparent },
                    Font = new Font() { FontFamily = "GenericSerif", Size = 11 },
                    HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
                    VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Center,
                    Offset = new Offset() { X = 0, Y = 0 },
                    Halo = new Pen { Color = Color.White, Width = 2 },
                    CollisionDetection = true,
                    LabelColumn = shp.ColumnForLabel
                }
            };

            var rasterizingLayer = new RasterizingTileLayer(onlineLayerLabel);
            return rasterizingLayer;
        }


        /// <summary>
        /// Nothing in this class listens to each record's Selected flag, so whatever changes the
        /// selection has to call this. Deletion calls it too.
        /// </summary>
        public void RefreshShapefileProperties()
        {
            OnPropertyChanged(nameof(IsSingleShpSelected));
            OnPropertyChanged(nameof(IsAnyShpSelected));
        }

        /// <summary>
        /// Parses the stored KML text, turns every placemark's line, polygon or point, including
        /// those inside a MultipleGeometry, into spherical-mercator geometry, and returns one
        /// styled feature per geometry. Placemarks with other geometry types are skipped.
        /// </summary>
        private List<GeometryFeature> ReadKMLGeometries(BelmetecShp shp)
        {
            try
            {
                var linestrings = new List<LineString>();
                var points = new List<MPoint>();
                var polygons = new List<Polygon>();

                var file = KmlFile.Load(new StringReader(shp.Filename));
                // Flatten walks every descendant, so placemarks nested in folders and documents at
                // any depth are found.
                var elements = file.Root.Flatten();
                foreach (var placemark in elements.OfType<Placemark>())
                {
                    switch (placemark.Geometry)
                    {
                        case SharpKml.Dom.LineString kmlLineString:
                            linestrings.Add(new LineString(kmlLineString.Coordinates.Select(x =>
                                SphericalMercator.FromLonLat(x.Longitude, x.Latitude).ToCoordinate()).ToArray()));
                            break;
                        case SharpKml.Dom.Polygon kmlPolygon:
                            // Only the outer boundary is used, so polygon holes are dropped.
                            polygons.Add(new Polygon(new NetTopologySuite.Geometries.LinearRing(kmlPolygon.OuterBoundary
                                .LinearRing
                                .Coordinates.Select(x => SphericalMercator.FromLonLat(x.Longitude, x.Latitude).ToCoordinate())
                                .ToArray())));
                            break;
                        case SharpKml.Dom.Point point:
                            points.Add(SphericalMercator.FromLonLat(point.Coordinate.Longitude, point.Coordinate.Latitude)
                                .ToMPoint());
                            break;
                        // Only direct children of the MultipleGeometry are read. A
                        // MultipleGeometry nested inside another one matches none of these cases
                        // and is skipped.
                        case MultipleGeometry multipleGeometry:
                        {
                            foreach (var element in multipleGeometry.Geometry)
                            {
                                switch (element)
                                {
                                    case SharpKml.Dom.LineString lineString:
                                        linestrings.Add(new LineString(lineString.Coordinates.Select(x => SphericalMercator.FromLonLat(x.Longitude, x.Latitude).ToCoordinate()).ToArray()));
                                        break;
                                    case SharpKml.Dom.Polygon polygon:
                                        polygons.Add(new Polygon(new NetTopologySuite.Geometries.LinearRing(polygon.OuterBoundary
                                            .LinearRing
                                            .Coordinates.Select(x => SphericalMercator.FromLonLat(x.Longitude, x.Latitude).ToCoordinate()).ToArray())));
                                        break;
                                    case SharpKml.Dom.Point point:
                                        points.Add(SphericalMercator.FromLonLat(point.Coordinate.Longitude, point.Coordinate.Latitude).ToMPoint());
                                        break;
                                }
                            }
                        }
                            break;
                    }
                }

                // Features are added as all lines, then all points, then all polygons, each styled
                // from the record's current colour. A colour change therefore needs a rebuilt
                // layer to show.
                var geometryFeatures = new List<GeometryFeature>();
                foreach (var lineString in linestrings)
                {
                    var feature = new GeometryFeature { Geometry = lineString };
                    feature.Styles.Add(new VectorStyle
                    {
                        Line = new Pen(shp.ShpColorAsColor, 2), Fill = { Color = new Color(shp.ShpColorAsColor.R, shp.ShpColorAsColor.G, shp.ShpColorAsColor.B, 128) },
                        Outline =
                            new Pen
                            {
                                Color = shp.ShpColorAsColor, Width = 1, PenStyle = PenStyle.Solid,
                                PenStrokeCap = PenStrokeCap.Round
                            }
                    });
                    geometryFeatures.Add(feature);
                }

                foreach (var point in points)
                {
                    var feature = new GeometryFeature { Geometry = point.ToPoint() };
                    // Points are drawn as symbols at half the default size.
                    feature.Styles.Add(new SymbolStyle
                    {
                        Line = new Pen(shp.ShpColorAsColor, 2), SymbolScale = 0.5,
                        Fill = { Color = new Color(shp.ShpColorAsColor.R, shp.ShpColorAsColor.G, shp.ShpColorAsColor.B, 128) },
                        Outline = new Pen
                        {
                            Color = shp.ShpColorAsColor, Width = 1, PenStyle = PenStyle.Solid,
                            PenStrokeCap = PenStrokeCap.Round
                        }
                    });
                    geometryFeatures.Add(feature);
                }

                foreach (var polygon in polygons)
                {
                    var feature = new GeometryFeature { Geometry = polygon };
                    feature.Styles.Add(new VectorStyle
                    {
                        Line = new Pen(shp.ShpColorAsColor, 2), Fill = { Color = new Color(shp.ShpColorAsColor.R, shp.ShpColorAsColor.G, shp.ShpColorAsColor.B, 128) },
                        Outline = new Pen
                        {
                            Color = shp.ShpColorAsColor, Width = 1, PenStyle = PenStyle.Solid,
                            PenStrokeCap = PenStrokeCap.Round
                        }
                    });
                    geometryFeatures.Add(feature);
                }

                return geometryFeatures;
            }
            catch (Exception ex)
            {
                // The alert is not awaited and the method returns null at once. CreateShpLayer
                // then returns null and SaveBelmetecShp reports NoDataInFile, so the user may see
                // two alerts.
                Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error, Resources.Localization.AppResources.KmlReadError, "OK");
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads waypoints ("wpt") as points and track segments ("trkseg" under "trk") as lines. No
        /// other GPX elements are read.
        /// </summary>
        private List<GeometryFeature> ReadGPXGeometries(BelmetecShp shp)
        {
            try
            {
                var doc = App.Locator.PointsAndRoutes.GetXmlDocument(shp.Filename);
                if (doc == null)
                    return null;

                var lines = new List<LineString>();
                var points = new List<MPoint>();

                var nodeList = doc.GetElementsByTagName("wpt");
                foreach (XmlNode node in nodeList)
                {
                    var xmlAttributeCollection = node.Attributes;
                    if (xmlAttributeCollection != null)
                    {
                        // The attribute indexer returns null when "lat" or "lon" is missing, and
                        // InnerText then throws. The catch below turns that into the read-error
                        // alert and a null result.
                        var lat = xmlAttributeCollection["lat"].InnerText;
                        var lon = xmlAttributeCollection["lon"].InnerText;
                        // The TryParse results are not checked, so an unreadable value leaves 0
                        // and the point lands at longitude or latitude 0.
                        double.TryParse(lon, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var longitude);
                        double.TryParse(lat, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var latitude);
                        points.Add(SphericalMercator.FromLonLat(longitude, latitude).ToMPoint());
                    }
                }

                nodeList = doc.GetElementsByTagName("trk");
                foreach (XmlNode node in nodeList)
                {
                    // Only direct children named "trkseg" are used. Other children of "trk", such
                    // as its name, are passed over.
                    if (node.HasChildNodes)
                    {
                        var childNodes = node.ChildNodes;
                        foreach (XmlNode childNode in childNodes)
                        {
                            // Each "trkseg" becomes one line string, or a point when it has one
                            // "trkpt". A segment with no valid "trkpt" still produces a line with no
                            // coordinates.
                            if (childNode.Name == "trkseg" && childNode.HasChildNodes)
                            {
                                // Only "trkpt" children with at least one attribute add
                                // coordinates.
                                var coordinates = new List<NetTopologySuite.Geometries.Coordinate>();
                                var trkpts = childNode.ChildNodes;
                                foreach (XmlNode trkpt in trkpts)
                                {
                                    if (trkpt.Name == "trkpt")
                                    {
                                        var xmlAttributeCollection = trkpt.Attributes;
                                        if (xmlAttributeCollection != null && xmlAttributeCollection.Count > 0)
                                        {
                                            var lat = xmlAttributeCollection["lat"].InnerText;
                                            var lon = xmlAttributeCollection["lon"].InnerText;
                                            double.TryParse(lon, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var longitude);
                                            double.TryParse(lat, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var latitude);
                                            var point = SphericalMercator.FromLonLat(longitude, latitude).ToCoordinate();
                                            coordinates.Add(point);
                                        }
                                    }
                                }

                                // A single track point makes no line, so it is shown as a point.
                                if (coordinates.Count == 1) points.Add(coordinates[0].ToMPoint());
                                else lines.Add(new LineString(coordinates.ToArray()));
                            }
                        }
                    }
                }

                // Lines come first and points after. Points here use a 1-pixel symbol line, where
                // the KML parser uses 2.
                var geometryFeatures = new List<GeometryFeature>();
                foreach (var lineString in lines)
                {
                    var feature = new GeometryFeature { Geometry = lineString };
                    feature.Styles.Add(new VectorStyle
                    {
                        Line = new Pen(shp.ShpColorAsColor, 2), Fill = { Color = new Color(shp.ShpColorAsColor.R, shp.ShpColorAsColor.G, shp.ShpColorAsColor.B, 128) },
                        Outline = new Pen
                        { Color = shp.ShpColorAsColor, Width = 1, PenStyle = PenStyle.Solid, PenStrokeCap = PenStrokeCap.Round }
                    });
                    geometryFeatures.Add(feature);
                }

                foreach (var point in points)
                {
                    var feature = new GeometryFeature { Geometry = point.ToPoint() };
                    feature.Styles.Add(new SymbolStyle
                    {
                        Line = new Pen(shp.ShpColorAsColor, 1), SymbolScale = 0.5, 
                        Fill = { Color = new Color(shp.ShpColorAsColor.R, shp.ShpColorAsColor.G, shp.ShpColorAsColor.B, 128) },
                        Outline = new Pen{ Color = shp.ShpColorAsColor, Width = 1, PenStyle = PenStyle.Solid, PenStrokeCap = PenStrokeCap.Round }
                    });
                    geometryFeatures.Add(feature);
                }

                return geometryFeatures;
            }
            catch (Exception ex)
            {
                // GPX failures show the same KmlReadError text as KML failures. As in the KML
                // parser, the alert is not awaited and null comes back at once.
                Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Error,
                    Resources.Localization.AppResources.KmlReadError, "OK");
                Logger.Error(ex);
                return null;
            }
        }
    }
}
