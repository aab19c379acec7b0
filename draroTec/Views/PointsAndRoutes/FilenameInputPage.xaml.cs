/*
 * Collects an export file name, a KML or GPX format, a one-file or separate-files choice and a
 * photo flag in a modal page, then reports them through the FilenameEntered event. Radio button
 * handlers store the format and file mode in two fields, and the OK handler reads those fields.
 * The single-argument constructor hides the photo and save-type sections, so the field defaults
 * stay in effect.
 */
using System;
using draroTec.Controls;
using draroTec.Resources.Localization;
using draroTec.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.PointsAndRoutes
{
    using Shapefile = draroTec.ViewModel.Shapefile;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilenameInputPage
    {
        public delegate void FileNameEneteredDelegate(bool oneFile, string fileName, 
            Shapefile.FileTypes fileTypes, bool exportPhotos);
        public event FileNameEneteredDelegate FilenameEntered;

        /// <summary>
        /// Defaults used until a radio button reports a check; OnOKClicked recognises only "KML"
        /// and "GPX".
        /// </summary>
        private string _format = "KML";
        private bool _oneFile = true;
        
        public FilenameInputPage(string initialName, bool exportPhotos)
        {
            InitializeComponent();

            FilenameEntry.Text = initialName;
            // The photo option is shown only when the caller asks for it.
            ExportPhotosStackLayout.IsVisible = exportPhotos;
        }

        public FilenameInputPage(string initialName)
        {
            InitializeComponent();

            FilenameEntry.Text = initialName;
            ExportPhotosStackLayout.IsVisible = false;
            SaveTypeStackLayout.IsVisible = false;
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(false);
        }

		private async void OnOKClicked(object sender, EventArgs e)
        {
            // The modal closes first, so subscribers run after the page is gone.
            await Navigation.PopModalAsync(false);
            
            // The typed name is used only in one-file mode and is trimmed; for example " route "
            // with KML becomes "route.kml".
            var fileName = _oneFile && !string.IsNullOrEmpty(FilenameEntry.Text) ? FilenameEntry.Text.Trim() : string.Empty;

            var fileType = Shapefile.FileTypes.Kml;

            switch (_format)
            {
                case "KML":
                    // The check is case-sensitive, so "a.KML" becomes "a.KML.kml".
                    if (!fileName.EndsWith(".kml"))
                        fileName += ".kml";
                    fileType = Shapefile.FileTypes.Kml;
                    break;
                case "GPX":
                    if (!fileName.EndsWith(".gpx"))
                        fileName += ".gpx";
                    fileType = Shapefile.FileTypes.Gpx;
                    break;
            }

            FilenameEntered?.Invoke(_oneFile, fileName, fileType, ExportPhotosCheckBox.IsChecked);
        }

        private void FilenameEntry_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            SetButtonOkEnabled();
        }

        private void formatKML_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            var rb = sender as RadioButton;
            // Only the button that becomes checked changes state, so the event from the button
            // being unchecked is ignored.
            if (rb is { IsChecked: true })
            {
                _format = "KML";
            }
        }

        private void formatGPX_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb is { IsChecked: true })
            {
                _format = "GPX";
            }
        }

        private void oneFile_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb is { IsChecked: true })
            {
                _oneFile = true;
                // The name box is shown only in one-file mode, and OK is recomputed because the
                // name requirement changes with the mode.
                FilenameEntry.IsVisible = true;
                
                SetButtonOkEnabled();
            }
        }

        private void separateFiles_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb is { IsChecked: true })
            {
                _oneFile = false;
                FilenameEntry.IsVisible = false;

                SetButtonOkEnabled();
            }
        }

        private void SetButtonOkEnabled()
        {
            // With separate files OK is always enabled; with one file it needs at least one
            // character in the name box.
            ButtonOk.IsEnabled = !_oneFile || FilenameEntry.Text.Length > 0 || !_oneFile;
        }
    }
}
