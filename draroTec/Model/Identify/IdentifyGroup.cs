using System.Collections.ObjectModel;
using System.ComponentModel;
using Xamarin.Essentials;

namespace draroTec.Model.Identify
{
    /// <summary>
    /// Model which holds list of identify elements organized into groups.
    /// </summary>
    public class IdentifyGroup : ObservableCollection<IdentifyElement>, INotifyPropertyChanged
    {
        /// <summary>
        /// Each group holds the identify elements of one layer. The second flag tells whether
        /// earlier groups precede it.
        /// </summary>
        public IdentifyGroup(string layerName, bool isNotFirstElement)
        {
            DisplayedName = layerName;
            IsNotFirstElement = isNotFirstElement;
        }

        #region Private Fields

        private string _displayedName;
        private bool _noDataVisible;
        private bool _isNotFirstElement;

        #endregion

        #region Public Properties

        /// <summary>
        /// Identify group displayed name.
        /// </summary>
        public string DisplayedName
        {
            get => _displayedName;
            set
            {
                _displayedName = value;
                OnPropertyChanged(nameof(DisplayedName));
            }
        }

        /// <summary>
        /// Indicates if it should be shown that there is no data to display.
        /// </summary>
        public bool NoDataVisible
        {
            get => _noDataVisible;
            set
            {
                _noDataVisible = value;
                OnPropertyChanged(nameof(NoDataVisible));
            }
        }

        /// <summary>
        /// Indicates if group is not the first group displayed to user.
        /// </summary>
        public bool IsNotFirstElement
        {
            get
            {
                // iOS always reports false whatever was stored, so iOS layouts never treat a group
                // as a follow-on group.
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                    return false;

                return _isNotFirstElement;
            }
            set
            {
                _isNotFirstElement = value;
                OnPropertyChanged(nameof(IsNotFirstElement));
            }
        }

        #endregion

        #region EventHandler

        /// <summary>
        /// The interface is listed again on this class, so subscribers through
        /// INotifyPropertyChanged receive this event. Only the setters below raise it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
