/*
 * Builds one header group of a map-service list from a service and its order, and the constructor
 * also copies the ignore-layers choice onto the service itself. The background colour follows
 * Selected through two application resources. ShowSwitch decides from the layer count and
 * IgnoreLayers whether the header shows a switch of its own.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;
using Xamarin.Forms;

namespace draroTec.Model.Wms
{
    /// <summary>
    /// Groups the layers of one map service so a list can show them under a header. Selection,
    /// display name and load failure are raised through the collection's PropertyChanged.
    /// </summary>
    public class WmsGroup : ObservableCollection<BelmetecWmsServiceLayer>
    {
        private BelmetecWmsService _service;
        private bool _selected;
        private string _displayedName;
        private bool _wmsLoadingFailed;

        public BelmetecWmsService Service
        {
            get => _service;
            set
            {
                _service = value;
                // ShowSwitch reads the service's layers, so it is re-announced when the service
                // changes.
                OnPropertyChanged(nameof(ShowSwitch));
            }
        }

        /// <summary>
        /// Both resource keys must exist in Application.Current.Resources, or the lookup throws.
        /// </summary>
        public Color BackgroundColor =>
            Selected ? (Color)Application.Current.Resources["BelmetecBlueLighter"] : (Color)Application.Current.Resources["BackgroundColor"];

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                // Only BackgroundColor is announced; no notification is raised for Selected
                // itself.
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }

        public bool IgnoreLayers { get; }


        public string DisplayedName
        {
            get => _displayedName;
            set
            {
                _displayedName = value;
                OnPropertyChanged(nameof(DisplayedName));
                // WmsSwitchDescription is set here without raising PropertyChanged.
                WmsSwitchDescription = AppResources.MenuSwitch + " " + value;
            }
        }

        public bool WmsLoadingFailed
        {
            get => _wmsLoadingFailed;
            set
            {
                _wmsLoadingFailed = value;
                OnPropertyChanged(nameof(WmsLoadingFailed));
            }
        }

        /// <summary>
        /// Reduces to IgnoreLayers or an empty layer list: a service with 3 layers shows the switch
        /// only when IgnoreLayers is true, and one with none always does.
        /// </summary>
        public bool ShowSwitch => Service.Layers.Count > 0 && IgnoreLayers || Service.Layers.Count == 0;
        public string WmsSwitchDescription { get; set; }
        public int Order { get; set; }

        public WmsGroup(BelmetecWmsService belmetecWmsService, int order, bool ignoreLayers = false)
        {

            // Service must not be null, since the next line writes to it; IgnoreLayers has no
            // setter and can only be assigned here in the constructor.
            Service = belmetecWmsService;
            Service.IgnoreLayers = ignoreLayers;
            DisplayedName = belmetecWmsService.Name;
            IgnoreLayers = ignoreLayers;
            Order = order;
        }

        /// <summary>
        /// Raised through the collection's own event, which also carries its Count and indexer
        /// changes.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
