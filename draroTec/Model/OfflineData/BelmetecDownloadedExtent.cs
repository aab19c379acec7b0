/*
 * Represents one downloaded offline map extent as an SQLite row: Name, TimeStamp, the
 * XMin/YMin/XMax/YMax bounds, Visible and the BelmetecMap description are columns, while every
 * [Ignore] member lives only in memory. Setters raise PropertyChanged for themselves and for the
 * computed properties that read them, so bound views refresh. Visible and IsDownloading also fire
 * their own events on a real change, and IsDownloading then asks the shared offline data model to
 * recompute its show-on-map state. UpdateNeeded compares the stored stamp with the date that model
 * keeps for this extent's map type.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using draroTec.Model.BelmetecMaps;
using draroTec.Resources.Localization;
using draroTec.Services.Utilities;
using SQLite;

namespace draroTec.Model.OfflineData
{
    public class BelmetecDownloadedExtent : IDownloadedExtent, INotifyPropertyChanged
    {
        private string _name;
        private bool _visible;
        private bool _isDownloading;
        private double _progressValue;
        private string _timeStamp;
        private string _belmetecMap;

        public event EventHandler VisibleChanged;
        public event EventHandler IsDownloadingChanged;

        /// <summary>
        /// Assigned by SQLite on insert; it stays 0 until the row has been saved.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int ExtentId { get; set; }
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
                // RequiredFilled and SwitchDescription are computed from Name and have no setters,
                // so they are announced here instead.
                OnPropertyChanged(nameof(RequiredFilled));
                OnPropertyChanged(nameof(SwitchDescription));
            }
        }

        [Ignore] public string SwitchDescription => AppResources.MenuSwitch + " " + Name;

        public string TimeStamp
        {
            get => _timeStamp;
            set
            {
                _timeStamp = value;
                OnPropertyChanged(nameof(TimeStamp));
                // UpdateNeeded reads TimeStamp, so every new stamp must re-notify it.
                OnPropertyChanged(nameof(UpdateNeeded));
            }
        }

        /// <summary>
        /// Throws if TimeStamp is null or not in the "dd-MM-yyyy HH:mm" form the app writes its
        /// stamps in; UpdateNeeded relies on that being caught.
        /// </summary>
        [Ignore]
        public DateTime TimeStampAsDateTime => DateTime.ParseExact(TimeStamp, "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);

        [Ignore]
        public bool UpdateNeeded
        {
            get
            {
                try
                {
                    // Looks up the release date kept for this extent's map type; with no matching
                    // entry, FirstOrDefault falls back to the element type's default.
                    var date = App.Locator.OfflineData.OfflineDataDates.FirstOrDefault(x => x.Key.Equals(BelmetecMapType)).Value;
                    var compare = TimeStampAsDateTime.CompareTo(date);
                    // True only when the stored stamp is earlier: a stamp one day older than the
                    // looked-up date compares as -1 and gives true, while an equal or newer one
                    // gives false.
                    return compare < 0;
                }
                catch (Exception)
                {
                    // A null or badly formed TimeStamp, or any failure in the lookup, reads as no
                    // update needed instead of breaking the binding.
                    return false;
                }
            }
        }

        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                // The early return keeps VisibleChanged and PropertyChanged from firing when the
                // value is set to what it already is.
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(Visible));
            }
        }

        /// <summary>
        /// Not a column; it is restored from BelmetecMap when the row is loaded.
        /// </summary>
        [Ignore] public BelmetecMapTypes BelmetecMapType { get; set; }

        public string BelmetecMap
        {
            get => _belmetecMap;
            set
            {
                _belmetecMap = value;
                // The stored description string is turned back into the enum value, so BelmetecMap must
                // hold a description that BelmetecMapTypes knows.
                BelmetecMapType = _belmetecMap.GetValueFromDescription<BelmetecMapTypes>();
            }
        }

        [Ignore] public string BelmetecMapUrl { get; set; }

        /// <summary>
        /// Starts true, so the switch shows until something hides it.
        /// </summary>
        private bool _isSwitchVisible = true;

        [Ignore]
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading == value) return;
                _isDownloading = value;
                IsDownloadingChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(IsDownloading));
                // Runs after the local notifications on every real change, so the shared offline
                // data model can re-evaluate whether showing on the map is allowed.
                App.Locator.OfflineData.ChangeShowOnMapEnabledProperty();
            }
        }


        [Ignore]
        public bool IsSwitchVisible
        {
            get => _isSwitchVisible;
            set
            {
                if (_isSwitchVisible == value) return;
                _isSwitchVisible = value;
                OnPropertyChanged(nameof(IsSwitchVisible));
            }
        }


        [Ignore]
        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                if (_progressValue == value) return;
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }
        /// <summary>
        /// Held per extent and starts at "0%" before any download reports progress.
        /// </summary>
        private string _progressText = "0%";

        [Ignore]
        public string ProgressText
        {
            get => _progressText;
            set
            {

                if (_progressText == value) return;
                _progressText = value;
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        private string _progressTextToRead = "0%";

        [Ignore]
        public string ProgressTextToRead
        {
            get => _progressTextToRead;
            set
            {

                if (_progressTextToRead == value) return;
                _progressTextToRead = value;
                OnPropertyChanged(nameof(ProgressTextToRead));
            }
        }

        [Ignore] public bool RequiredFilled => !string.IsNullOrEmpty(Name); 

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters here pass names explicitly; with no argument, CallerMemberName supplies the
        /// calling member's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
