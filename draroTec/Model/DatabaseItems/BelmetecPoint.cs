using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SQLite;

namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// Point model.
    /// </summary>
    public class BelmetecPoint : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when point visibility changed.
        /// </summary>
        public event EventHandler VisibleChanged;

        /// <summary>
        /// Event raised when point photo selection changed.
        /// </summary>
        public event EventHandler PhotoSelectionChanged;

        #region Private Fields

        /// <summary>
        /// Starts as an empty list, so HasPhotos is false for a new point and photos can be added
        /// without first assigning a list.
        /// </summary>
        private IList<BelmetecPointPhoto> _photos = new List<BelmetecPointPhoto>();
        private string _name;
        private bool _visible;
        private bool _selected;
        private double _x;
        private double _y;

        #endregion

        #region Database Properties

        [PrimaryKey, AutoIncrement]
        public int PointId { get; set; }

        /// <summary>
        /// Point name.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged();
                // Both derived values depend on the name, so they are re-announced with it.
                OnPropertyChanged(nameof(RequiredFilled));
                OnPropertyChanged(nameof(PointSwitchDescription));
            }
        }

        /// <summary>
        /// Point description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Point timestamp.
        /// </summary>
        public string TimeStamp { get; set; }

        /// <summary>
        /// Indicates if point is visible.
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                // The change is announced only on a real change. VisibleChanged fires before
                // PropertyChanged, with the field already updated.
                if (_visible != value)
                {
                    _visible = value;
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Point X coordinate.
        /// </summary>
        public double X
        {
            get => _x;
            // Every assignment is rounded to 6 decimals, including values read back from the
            // database. For example, 21.0122876 becomes 21.012288.
            set => _x = Math.Round(value, 6);
        }

        /// <summary>
        /// Point Y coordinate.
        /// </summary>
        public double Y
        {
            get => _y;
            // Rounded like X, so both coordinates always carry at most 6 decimals.
            set => _y = Math.Round(value, 6);
        }

        #endregion

        #region Other Properties

        /// <summary>
        /// Point photos.
        /// </summary>
        [Ignore]
        public IList<BelmetecPointPhoto> Photos
        {
            get => _photos;
            set
            {
                // Replacing the list re-announces HasPhotos. Adding to or removing from the
                // existing list does not.
                _photos = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasPhotos));
            }
        }

        /// <summary>
        /// Indicates if point has photos.
        /// </summary>
        [Ignore]
        public bool HasPhotos => Photos.Count > 0;

        /// <summary>
        /// Indicates if any point photo is selected.
        /// </summary>
        [Ignore]
        public bool IsAnyPhotoSelected => Photos.Where(x => x.Selected).ToList().Count > 0;

        /// <summary>
        /// Indicates if point description is visible.
        /// </summary>
        [Ignore]
        public bool IsDescriptionVisible => !string.IsNullOrEmpty(Description);

        /// <summary>
        /// Localized switch description.
        /// </summary>
        [Ignore]
        public string PointSwitchDescription => Resources.Localization.AppResources.MenuSwitch + " " + Name;

        /// <summary>
        /// Indicates if point is selected.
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
                }
            }
        }

        /// <summary>
        /// Indicates if point is having required fields. Currently name is only required field.
        /// </summary>
        [Ignore] public bool RequiredFilled => !string.IsNullOrEmpty(Name);

        #endregion

        #region EventHandler

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Triggers state (selected/unselected) change event for the point's photos.
        /// </summary>
        public void OnPhotoSelectionChanged()
        {
            // Called from a photo's Selected setter. The event fires first, then
            // IsAnyPhotoSelected is refreshed for bindings.
            PhotoSelectionChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(IsAnyPhotoSelected));
        }
    }
}
