using draroTec.Resources.Localization;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace draroTec.Model.MasterMenu
{
    /// <summary>
    /// Master menu item model.
    /// </summary>
    public class MasterMenuItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when toggled value of menu item changed.
        /// </summary>
        public event EventHandler SwitchToggled;

        /// <summary>
        /// The backing fields below hold the state announced by the setters.
        /// </summary>
        private bool _isSwitchVisible;
        private bool _isSwitchToggled;
        private bool _isItemEnabled;
        private string _menuText;
        private string _menuImageName;

        /// <summary>
        /// Menu text.
        /// </summary>
        public string MenuText
        {
            get => _menuText;
            set
            {
                // Both descriptions embed the text, so both are re-announced whenever it changes.
                _menuText = value;
                OnPropertyChanged(nameof(MenuImageDescription));
                OnPropertyChanged(nameof(MenuText));
                OnPropertyChanged(nameof(MenuSwitchDescription));
            }
        }

        /// <summary>
        /// Indicates if this menu item is the first one (first menu group).
        /// </summary>
        public bool GroupStart { get; set; } = false;

        /// <summary>
        /// Menu image name.
        /// </summary>
        public string MenuImageName
        {
            get => _menuImageName;
            set
            {
                _menuImageName = value;
                OnPropertyChanged(nameof(MenuImageName));
            }
        }

        /// <summary>
        /// Localized image description.
        /// </summary>
        public string MenuImageDescription => AppResources.MenuImage + " " + MenuText;

        /// <summary>
        /// Localized switch description.
        /// </summary>
        public string MenuSwitchDescription => AppResources.MenuSwitch + " " + MenuText;

        /// <summary>
        /// Name of the page which should be displayed after menu item is clicked.
        /// </summary>
        public Page NavigationPage { get; set; }

        /// <summary>
        /// Command which will be called when menu item switch is toggled.
        /// </summary>
        public Command SwitchCommand { get; set; }

        /// <summary>
        /// Indicates if menu item switch should be visible.
        /// </summary>
        public bool IsSwitchVisible
        {
            get => _isSwitchVisible;
            set
            {
                // Setting the same value raises nothing, so bindings are not refreshed for no-op
                // assignments.
                if (_isSwitchVisible != value)
                {
                    _isSwitchVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Indicates if this is localization element. If false, this is a switch element.
        /// </summary>
        public bool IsLocalizationElement { get; set; }

        /// <summary>
        /// Indicates if this is sharing location element. If false, this is a switch element.
        /// </summary>
        public bool IsSharingLocationElement { get; set; }

        /// <summary>
        /// Indicates if this is route register element. If false, this is a switch element.
        /// </summary>
        public bool IsRouteRegisterElement { get; set; }

        /// <summary>
        /// Indicates if additional Id for particular menu item is set.
        /// </summary>
        public bool AdditionalInfoSet { get; set; }

        /// <summary>
        /// Indicates if this is offline mode element.
        /// </summary>
        public bool IsOfflineModeElement { get; set; }

        /// <summary>
        /// Indicates if menu item is enabled.
        /// </summary>
        public bool IsItemEnabled
        {
            get => _isItemEnabled;
            set
            {
                // Same guard as IsSwitchVisible: only a real change is announced.
                if (_isItemEnabled != value)
                {
                    _isItemEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Indicates if switch is toggled.
        /// </summary>
        public bool IsSwitchToggled
        {
            get => _isSwitchToggled;
            set
            {
                // Handlers run only on a real change, so re-assigning the current value never
                // re-runs the switch logic.
                if (_isSwitchToggled != value)
                {
                    _isSwitchToggled = value;

                    // SwitchToggled fires before PropertyChanged, with the field already updated,
                    // so handlers read the new value.
                    SwitchToggled?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
