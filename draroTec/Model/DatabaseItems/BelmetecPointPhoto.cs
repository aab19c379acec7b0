using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using draroTec.Views.PointsAndRoutes;
using SQLite;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;

namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// Point photo model.
    /// </summary>
    public class BelmetecPointPhoto : INotifyPropertyChanged
    {
        /// <summary>
        /// Set while a tap is opening the full-screen page, so repeated taps do not push several
        /// pages.
        /// </summary>
        private bool _photoAlreadyClicked;
        private byte[] _photo;
        private bool _selected;

        [Ignore] public Command LongPressImageCommand { get; set; }

        [Ignore] public Command ImageCommand { get; set; }

        /// <summary>
        /// Default constructor - initializing commands.
        /// </summary>
        public BelmetecPointPhoto()
        {
            LongPressImageCommand = new Command(LongPressImageAction);

            ImageCommand = new Command(
                async sender =>
                {
                    // Further taps are ignored while the flag is set. It is cleared once the modal
                    // push completes, or when no photo matches, the main page is not a FlyoutPage
                    // or the push fails.
                    if (_photoAlreadyClicked) return;

                    _photoAlreadyClicked = true;
                    try
                    {
                        // The command parameter must be the PhotoTempId as text. Non-numeric text
                        // throws FormatException.
                        var id = System.Convert.ToInt32(sender.ToString());

                        // The photo is looked up through the app-wide points list by PointId, so it
                        // has to belong to a point held there.
                        var selectedPointPhoto = App.Locator.PointsAndRoutes.Points
                            .FirstOrDefault(x => x.PointId == PointId)
                            ?.Photos.FirstOrDefault(x => x.PhotoTempId == id);

                        if (selectedPointPhoto != null)
                        {
                            var photoPage = new PhotoPage(selectedPointPhoto.PhotoImageSource);

                            if (Application.Current.MainPage is FlyoutPage flyoutPage)
                                await flyoutPage.Detail.Navigation.PushModalAsync(photoPage);
                        }
                    }
                    finally
                    {
                        _photoAlreadyClicked = false;
                    }
                });
        }

        #region Database Properties

        [PrimaryKey, AutoIncrement]
        public int PhotoId { get; set; }

        /// <summary>
        /// Temporary photo Id. Needed for selecting/deselecting photo.
        /// </summary>
        [Ignore]
        public int PhotoTempId { get; set; }

        /// <summary>
        /// Scans the temporary ids of every photo of every point. It returns the largest, or 1 when
        /// there are none. For example, ids 3 and 7 give 7.
        /// </summary>
        private int GetMaxPhotoId()
        {
            var allPhotosContainer = App.Locator.PointsAndRoutes.Points.Select(x => x.Photos);
            List<int> ids = new List<int>();

            foreach (var photos in allPhotosContainer)
            {
                ids.AddRange(photos.Select(x => x.PhotoTempId));
            }

            int maxId = ids.Count == 0 ? 1 : ids.Max();

            return maxId;
        }

        /// <summary>
        /// Photo point id.
        /// </summary>
        public int PointId { get; set; }

        /// <summary>
        /// Photo raw image data.
        /// </summary>
        public byte[] Photo
        {
            get => _photo;
            set
            {
                _photo = value;
                // A stored photo reuses its PhotoId, and an unsaved one (PhotoId 0) gets the
                // maximum plus one. PhotoId must already be set when Photo is assigned, or a
                // stored photo gets a fresh temporary id.
                PhotoTempId = PhotoId == 0 ? GetMaxPhotoId() + 1 : PhotoId;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PhotoImageSource));
            }
        }

        #endregion
        
        /// <summary>
        /// Indicates if photo is selected.
        /// </summary>
        [Ignore]
        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged();
                    // The border follows the selection, so it is re-announced with it.
                    OnPropertyChanged(nameof(BorderColor));

                    // Raise EventHandler to notify point about state change.
                    var point = App.Locator.PointsAndRoutes.Points.FirstOrDefault(x => x.PointId == PointId);
                    point?.OnPhotoSelectionChanged();
                }
            }
        }

        /// <summary>
        /// Image border color depending of whether it is selected or not.
        /// </summary>
        public Color BorderColor => Selected ? Color.Accent : Color.Transparent;

        /// <summary>
        /// Photo as image source to display.
        /// </summary>
        [Ignore]
        public ImageSource PhotoImageSource =>
            ImageSource.FromStream(() => Photo != null ? new MemoryStream(Photo) : null);

        #region EventHandler

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Action Methods

        private void LongPressImageAction(object sender)
        {
            // A long press toggles the matching photo. Its Selected setter then notifies the
            // owning point.
            var id = System.Convert.ToInt32(sender.ToString());

            var selectedPointPhoto = App.Locator.PointsAndRoutes.Points.FirstOrDefault(x => x.PointId == PointId)
                ?.Photos.FirstOrDefault(x => x.PhotoTempId == id);

            if (selectedPointPhoto != null)
                selectedPointPhoto.Selected = !selectedPointPhoto.Selected;
        }
        #endregion
    }
}
