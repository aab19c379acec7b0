/*
 * Lets the user rename either a downloaded extent or a shapefile entry in a modal page, with edits
 * going straight into the bound object's Name. For KML and GPX entries the extension is stripped
 * when the page appears and added back on save. Cancel puts back the original shapefile name. Save
 * compares the new name case-insensitively with the stored names and warns on a clash with another
 * entry. Otherwise it raises NameEdited and closes the modal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using draroTec.Model.OfflineData;
using draroTec.Model.Shapefile;
using draroTec.Resources.Localization;
using draroTec.ViewModel.Shapefile;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.OfflineData
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditNamePage : ContentPage
    {
        private readonly BelmetecDownloadedExtent _belmetecDownloadedExtent;
        private readonly BelmetecShp _belmetecShp;
        private readonly string _originalShpName;
        private readonly string _originalExtentName;
        /// <summary>
        /// The type captured here, not the current one, decides which extension the save step
        /// appends.
        /// </summary>
        private readonly FileTypes _originalFileType;

        public event EventHandler NameEdited;

        public EditNamePage(BelmetecDownloadedExtent belmetecDownloadedExtent)
        {
            InitializeComponent();
            _belmetecDownloadedExtent = belmetecDownloadedExtent;
            _originalExtentName = _belmetecDownloadedExtent.Name;
            BindingContext = _belmetecDownloadedExtent;
        }

        public EditNamePage(BelmetecShp belmetecShp)
        {
            InitializeComponent();
            _belmetecShp = belmetecShp;
            _originalShpName = _belmetecShp.Name;
            _originalFileType = _belmetecShp.FileType;
            BindingContext = _belmetecShp;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            // Trimming four characters assumes a four-character extension, so "route.gpx" is shown
            // as "route". The trim runs after a 300 ms pause once the page has appeared.
            if (_belmetecShp != null && (_belmetecShp.FileType == FileTypes.Kml || _belmetecShp.FileType == FileTypes.Gpx))
            {
                await Task.Delay(300);
                _belmetecShp.Name = _belmetecShp.Name.Substring(0, _belmetecShp.Name.Length - 4);
            }
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Only the shapefile name is restored here; the extent entry has no matching branch.
            if (_belmetecShp!=null)
                _belmetecShp.Name = _originalShpName;
            await Navigation.PopModalAsync(false);
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            if (_belmetecDownloadedExtent != null)
            { 
                var downloadedExtents = await App.Database.GetDownloadedExtentsAsync();
                var namesToCompare = downloadedExtents.Select(x => x.Name.ToLowerInvariant()).ToList();
                // Keeping the original name passes, because it matches itself in the list but
                // equals _originalExtentName.
                if (namesToCompare.Contains(_belmetecDownloadedExtent.Name.ToLowerInvariant()) && _originalExtentName != _belmetecDownloadedExtent.Name)
                {
                    await DisplayAlert(AppResources.Warning, AppResources.AreaExists, "OK");
                    return;
                }
            }
            else if (_belmetecShp != null)
            {
                var shapefiles = App.Database.GetShapefilesAsync();
                var namesToCompare = shapefiles.Select(x => x.Name.ToLowerInvariant()).ToList();
                // Stored names carry their extension, so "route" becomes "route.gpx" before
                // comparing. An unchanged name then equals _originalShpName and passes.
                var nameToCompare = _belmetecShp.Name;
                switch (_originalFileType)
                {
                    case FileTypes.Kml:
                        nameToCompare = _belmetecShp.Name + ".kml";
                        break;
                    case FileTypes.Gpx:
                        nameToCompare = _belmetecShp.Name + ".gpx";
                        break;
                }

                if (namesToCompare.Contains(nameToCompare.ToLowerInvariant()) && _originalShpName != nameToCompare)
                {
                    await DisplayAlert(AppResources.Warning, AppResources.FileExists, "OK");
                    return;
                }

                // This puts back the extension that OnAppearing removed, so the saved name keeps
                // it, for example "track.kml".
                switch (_originalFileType)
                {
                    case FileTypes.Kml:
                        _belmetecShp.Name = _belmetecShp.Name + ".kml";
                        break;
                    case FileTypes.Gpx:
                        _belmetecShp.Name = _belmetecShp.Name + ".gpx";
                        break;
                }
            }
            
            // Subscribers hear only about names that passed the duplicate check, and they are told
            // before the modal closes.
            NameEdited?.Invoke(this, EventArgs.Empty);
            
            await Navigation.PopModalAsync(false);
        }
    }
}
