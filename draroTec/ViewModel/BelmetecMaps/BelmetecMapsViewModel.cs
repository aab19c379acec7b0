/*
 * Lists the Belmetec maps for a selectable list and applies the one the user picks through the
 * Belmetec maps service. The constructor loads the items and selects the first one. It subscribes
 * to the map's language-changed and map-restored events, and both reload the list and reselect by
 * the current map's layer name. While reloading, some state of the item whose layer name contains
 * "turystyczna" is copied onto its replacement. ListViewItemSelected sets the map, reports the use
 * through the SOAP service at most once in a two-second window, updates the selection and then
 * closes the flyout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using draroTec.Model.BelmetecMaps;
using draroTec.Services;
using draroTec.Services.BelmetecMaps;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draroTec.ViewModel.BelmetecMaps
{
    public class BelmetecMapsViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly ISoapService SoapService = DependencyService.Get<ISoapService>();
        public INavigation Navigation;
        private readonly IBelmetecMapsService _belmetecMapsService;
        private ObservableCollection<BelmetecMapItem> _belmetecMapItems;
        private BelmetecMapItem _selectedBelmetecMapItem;
        /// <summary>
        /// Time of the last usage report, cut to whole seconds by the same format round trip used
        /// below.
        /// </summary>
        private DateTime _prevTime;
        public Command ListViewItemSelected { get; set; }
        public ObservableCollection<BelmetecMapItem> BelmetecMapItems
        {
            get => _belmetecMapItems;
            set
            {
                _belmetecMapItems = value;
                OnPropertyChanged(nameof(BelmetecMapItems));
            }
        }

        public BelmetecMapItem SelectedBelmetecMapItem
        {
            get => _selectedBelmetecMapItem;
            set
            {
                if (_selectedBelmetecMapItem == value) return;
                var prev = _selectedBelmetecMapItem;
                _selectedBelmetecMapItem = value;
                OnPropertyChanged(nameof(SelectedBelmetecMapItem));
                // An equal assignment returns early. Otherwise PropertyChanged fires, then
                // Broadcast gets the old and new items.
                Broadcast(prev, value, nameof(SelectedBelmetecMapItem));
            }
        }

        // constructor
        public BelmetecMapsViewModel()
        {
            _belmetecMapsService = Ioc.Default.GetService<IBelmetecMapsService>();
            InitCommands();
            _prevTime = DateTime.ParseExact(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "dd-MM-yyyy HH:mm:ss",
            null);
            SetBelmetecMapsList();
            SelectDefaultBelmetecMap();
            // A language change reloads with ignoreTourist set, so only the expanded groups of
            // that item carry over. A map restore also carries over its capabilities and legend
            // data.
            App.Locator.Map.LanguageChanged += (sender, args) =>
            {
                SetBelmetecMapsList(true);
                RefreshSelection();
            };
            App.Locator.Map.MapStateViewModel.MapRestored += (sender, args) =>
            {
                SetBelmetecMapsList();
                RefreshSelection();
            };
        }

        private void InitCommands()
        {
            try
            {
                ListViewItemSelected = new Command(async sender =>
                {
                    // The second element of the parameter list carries the selection event
                    // arguments.
                    var arguments = (List<object>) sender;
                    var selected = (arguments[1] as SelectedItemChangedEventArgs)?.SelectedItem as BelmetecMapItem;
                    // A list that loses its selection reports no item; there is no map to set.
                    if (selected == null) return;
                    var endTime= DateTime.ParseExact(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "dd-MM-yyyy HH:mm:ss",
            null);
                    var diffInSeconds = (endTime-_prevTime).TotalSeconds;
                    _belmetecMapsService.SetBelmetecMap(selected);

                    // Example: a last report at 10:00:05.9 becomes 10:00:05, and a pick at
                    // 10:00:07.1 becomes 10:00:07. The difference is exactly 2, not more, so
                    // nothing is reported.
                    if (diffInSeconds>2)
                    {   SoapService.SaveUsedTool(1, selected.ListViewText);
                        _prevTime = DateTime.ParseExact(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "dd-MM-yyyy HH:mm:ss",
            null);
                    }
                    // Set after the report: the pages still bound to this view model raise the
                    // selection again, and the throttle keeps those from being reported twice.
                    SelectedBelmetecMapItem = selected;
                    
                    // PopToRootAsync gets called earlier than the map is updated, so first set state of the map then change page state
                    if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    {
                        await flyoutPage.Detail.Navigation.PopToRootAsync();
                        flyoutPage.IsPresented = false;
                    }
                });
            }
            catch (Exception e)
            {
                // The error is logged and rethrown. Only building the command is guarded, not its
                // later runs.
                Logger.Error(e);

                throw;
            }
        }

        private void SetBelmetecMapsList(bool ignoreTourist = false)
        {
            // The null-conditional covers the first call from the constructor, when no list exists
            // yet. The name test ignores case.
            var tourist = _belmetecMapItems?.FirstOrDefault(x => x.BelmetecMapLayer.Name.ToLowerInvariant().Contains("turystyczna"));
            
            // State is carried over only when the old item has expanded groups or capabilities.
            // Otherwise the list is simply replaced.
            if ( tourist!= null && (tourist.ExpandedGroups != null || tourist.Capabilities != null) )
            {
                BelmetecMapItems = _belmetecMapsService.GetBelmetecMapItems(true);
                
                var newTourist =
                    BelmetecMapItems.FirstOrDefault(x => x.BelmetecMapLayer.Name.ToLowerInvariant().Contains("turystyczna"));
                if (newTourist != null)
                {
                    // The service returns new item objects, so state kept on the old one is copied
                    // onto the new one. Expanded groups are copied whenever a match is found;
                    // capabilities, legend layers and legend page only when ignoreTourist is
                    // false.
                    newTourist.ExpandedGroups = tourist.ExpandedGroups;
                    if (!ignoreTourist)
                    {
                        newTourist.Capabilities = tourist.Capabilities;
                        newTourist.LegendLayers = tourist.LegendLayers;
                        newTourist.LegendPage = tourist.LegendPage;
                    }

                }
                
                return;
            }

            // Both paths ask the service with the same argument, true.
            BelmetecMapItems = _belmetecMapsService.GetBelmetecMapItems(true);
        }

        private void SelectDefaultBelmetecMap()
        {
            // Goes through the property, so PropertyChanged and Broadcast are raised. An empty
            // list throws here.
            SelectedBelmetecMapItem = _belmetecMapItems[0];
        }

        private void RefreshSelection()
        {
            // Matches the current Belmetec map by layer name. When there is no current map, no
            // item matches.
            var selected =
                _belmetecMapItems.FirstOrDefault(x => App.Locator.Map.CurrentBelmetecMap != null &&
                                                 x.BelmetecMapLayer != null &&
                                                 x.BelmetecMapLayer.Name.Equals(App.Locator.Map.CurrentBelmetecMap.Name));
            if (selected != null)
            {
                SelectedBelmetecMapItem = selected;
            }
            else
            {
                // With no match, the first item becomes the selection again.
                SelectDefaultBelmetecMap();
            }
        }
    }
}
