/*
 * Holds one selectable inspectorate for offline download and caps how many can be chosen. The
 * Selected setter reads shared state from App.Locator and refuses a new selection once the count
 * of selected plus downloading inspectorates reaches MaxDownloadsAllowed. After each assignment it
 * asks SelectInspectorate to refresh the download button.
 */
using draroTec.Resources.Localization;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace draroTec.Model.OfflineData
{
    /// <summary>
    /// Offline mode inspectorate model.
    /// </summary>
    public sealed class OfflineInspectorate : INotifyPropertyChanged
    {
        #region Event Handler

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Private Fields

        private bool _selected;
        private string _inspectorateName;

        #endregion

        #region Public Properties

        /// <summary>
        /// Region code.
        /// </summary>
        public string RegionCode { get; set; }

        /// <summary>
        /// Inspectorate code.
        /// </summary>
        public string InspectorateCode { get; set; }

        /// <summary>
        /// Inspectorate name.
        /// </summary>
        public string InspectorateName
        {
            get => _inspectorateName;
            set
            {
                _inspectorateName = value;
                OnPropertyChanged();
                // SwitchDescription is built from the name, so it is announced too.
                OnPropertyChanged(nameof(SwitchDescription));
            }
        }

        /// <summary>
        /// Indicates if inspectorate is selected.
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set
            {
                // The cap counts downloads in progress as well. For example, with a maximum of 3,
                // two selected and one downloading gives 3, so a new selection is refused.
                int selectedInspectoratesCount = App.Locator.SelectInspectorate.GetSelectedInspectoratesCount() + App
                    .Locator.OfflineData.GetDownloadingCount();

                // An inspectorate already in the selected list is exempt, so setting true on it
                // again never trips the cap.
                bool currentInspectorateIsSelected = App.Locator.SelectInspectorate.SelectedInspectoratesList.Any(x =>
                    x.RegionCode == RegionCode && x.InspectorateCode == InspectorateCode);

                if (value && selectedInspectoratesCount >= App.Locator.OfflineData.MaxDownloadsAllowed &&
                    !currentInspectorateIsSelected)
                {
                    App.Locator.OfflineData.ShowWarningAboutDownloadingCount();

                    // The value is forced to false, and Selected is announced explicitly so that a
                    // bound switch flips back off.
                    _selected = false;
                    OnPropertyChanged(nameof(Selected));
                }
                else
                {
                    _selected = value;
                    OnPropertyChanged();
                }

                // This runs in both branches, including a refused selection, so the download
                // button state always follows the latest change.
                App.Locator.SelectInspectorate.DownloadButtonEnabledPropertyChanged();
            }
        }

        /// <summary>
        /// Localized switch description.
        /// </summary>
        public string SwitchDescription => AppResources.MenuSwitch + " " + InspectorateName;

        /// <summary>
        /// Indicates if data for a particular inspectorate is currently downloading.
        /// </summary>
        public bool IsDownloading { get; set; }

        #endregion
    }
}
