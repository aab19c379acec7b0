/*
 * Represents one downloaded inspectorate package as an SQLite row with its name, inspectorate and
 * region codes, stamp, bounds, visibility and map description; [Ignore] members are runtime-only.
 * It follows the same notification pattern as the extent model, but UpdateNeeded compares the
 * stored stamp with CurrentPackageTimeStamp, which callers must set in memory. Its progress texts
 * are not kept per instance: they are read and written through the shared offline data model, so
 * all inspectorates show the same text. Each real change of IsDownloading also triggers that
 * model's show-on-map recomputation.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using draroTec.Model.BelmetecMaps;
using draroTec.Resources.Localization;
using draroTec.Services.Utilities;
using Plugin.DownloadManager.Abstractions;
using SQLite;

namespace draroTec.Model.OfflineData
{
    public class BelmetecDownloadedInspectorate : IDownloadedExtent, INotifyPropertyChanged
    {
        private bool _visible;
        private bool _isSwitchVisible = true;
        private bool _isDownloading;
        private double _progressValue;
        private string _inspectorateName;
        private string _timeStamp;
        private string _belmetecMap;

        public event EventHandler VisibleChanged;
        public event EventHandler IsDownloadingChanged;

        /// <summary>
        /// Assigned by SQLite on insert and 0 until the row is saved.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int ExtentId { get; set; }

        public string InspectorateName
        {
            get => _inspectorateName;
            set
            {
                _inspectorateName = value;
                OnPropertyChanged(nameof(InspectorateName));
                // SwitchDescription is built from InspectorateName, so it is re-announced with it.
                OnPropertyChanged(nameof(SwitchDescription));
            }
        }

        [Ignore] public string SwitchDescription => AppResources.MenuSwitch + " " + InspectorateName;

        public string InspectorateCd { get; set; }
        public string RegionCd { get; set; }

        public string TimeStamp
        {
            get => _timeStamp;
            set
            {
                _timeStamp = value;
                OnPropertyChanged(nameof(TimeStamp));
                // UpdateNeeded depends on the stamp, so it is re-notified here.
                OnPropertyChanged(nameof(UpdateNeeded));
            }
        }

        /// <summary>
        /// Throws if TimeStamp is null or not in the "dd-MM-yyyy HH:mm" form the app writes its
        /// stamps in; UpdateNeeded relies on that being caught.
        /// </summary>
        [Ignore]
        public DateTime TimeStampAsDateTime => DateTime.ParseExact(TimeStamp, "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Not persisted and defaults to DateTime.MinValue; until it is set, UpdateNeeded is false
        /// for any parseable stamp, because no date compares earlier than MinValue.
        /// </summary>
        [Ignore]
        public DateTime CurrentPackageTimeStamp { get; set; }

        [Ignore]
        public bool UpdateNeeded
        {
            get
            {
                try
                {
                    var compare = TimeStampAsDateTime.CompareTo(CurrentPackageTimeStamp);
                    // Negative only when the stored stamp is older than the current package's
                    // stamp, which means a newer package exists.
                    return compare < 0;
                }
                catch (Exception)
                {
                    // A null or unparseable TimeStamp reports no update needed.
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
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(Visible));
            }
        }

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
        [Ignore] public BelmetecMapTypes BelmetecMapType { get; set; }
        /// <summary>
        /// Runtime handle of this package's download; it is never stored with the row.
        /// </summary>
        [Ignore] public IDownloadFile CurrentDownloadedFile { get; set; }


        [Ignore]
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                // The early return means the event, the notification and the shared recomputation
                // run only on a real change.
                if (_isDownloading == value) return;

                _isDownloading = value;
                IsDownloadingChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(IsDownloading));
                // Lets the shared offline data model re-evaluate its show-on-map state after the
                // downloading flag flips.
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

        [Ignore]
        public string ProgressText
        {
            // Backed by the shared offline data model rather than a field, so every inspectorate
            // reads and writes the same text.
            get => App.Locator.OfflineData.ProgressText;
            set
            {
                if (App.Locator.OfflineData.ProgressText == value) return;
                App.Locator.OfflineData.ProgressText = value;
                // Only this instance raises PropertyChanged; other instances bound to the same
                // shared text are not notified.
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        [Ignore]
        public string ProgressTextToRead
        {
            get => App.Locator.OfflineData.ProgressTextToRead;
            set
            {
                // Same shared backing and single-instance notification as ProgressText.
                if (App.Locator.OfflineData.ProgressTextToRead == value) return;
                App.Locator.OfflineData.ProgressTextToRead = value;
                OnPropertyChanged(nameof(ProgressTextToRead));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Runtime-only flag that is not stored with the row.
        /// </summary>
        [Ignore]
        public bool ForUpdate { get; set; }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
