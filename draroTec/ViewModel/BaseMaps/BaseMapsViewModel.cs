/*
 * Lists the base maps for a selectable list and applies the one the user picks. The constructor
 * loads the items from the base-maps service and marks the first one as selected. It also
 * subscribes to the map's language-changed and map-restored events, and both of these reload the
 * list and reselect the item that fits the map's current base map. Picking an item runs
 * ListViewItemSelected. That command closes the flyout, hands the layer to the service and reports
 * the use through the SOAP service at most once in a two-second window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using draroTec.Model.BaseMaps;
using draroTec.Services;
using draroTec.Services.BaseMaps;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.ViewModel.BaseMaps
{
    public class BaseMapsViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly ISoapService SoapService = DependencyService.Get<ISoapService>();
        private readonly IBaseMapsService _baseMapsService;
        private ObservableCollection<BaseMapItem> _baseMapItems = new ObservableCollection<BaseMapItem>();
        private BaseMapItem _selectedBaseMapItem;
        /// <summary>
        /// Time of the last usage report, cut to whole seconds. It starts at construction, so a
        /// pick within the first two seconds is not reported.
        /// </summary>
        private DateTime _prevTime;


        public Command ListViewItemSelected { get; set; }
        public ObservableCollection<BaseMapItem> BaseMapItems
        {
            get => _baseMapItems;
            set
            {
                _baseMapItems = value;
                OnPropertyChanged(nameof(BaseMapItems));
            }
        }

        public BaseMapItem SelectedBaseMapItem
        {
            get => _selectedBaseMapItem;
            set
            {
                if (_selectedBaseMapItem == value) return;
                var prev = _selectedBaseMapItem;
                _selectedBaseMapItem = value;
                OnPropertyChanged(nameof(SelectedBaseMapItem));
                // An unchanged assignment returns early, so nothing is raised. Otherwise both the
                // old and the new item go to Broadcast.
                Broadcast(prev, value, nameof(SelectedBaseMapItem));
            }
        }

        // constructor
        public BaseMapsViewModel()
        {
            _baseMapsService = Ioc.Default.GetService<IBaseMapsService>();
            InitCommands();
            // Formatting to text and parsing back drops the fraction of a second, so time
            // differences are counted in whole-second steps.
            _prevTime = DateTime.ParseExact(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "dd-MM-yyyy HH:mm:ss",
                null);
            SetBaseMapsList();
            // Runs after the list is loaded and needs it to hold at least one item.
            SelectDefaultBaseMap();
            // Both handlers replace the item objects, so the selection is found again by layer
            // name rather than kept as a reference.
            App.Locator.Map.LanguageChanged += (sender, args) =>
            {
                SetBaseMapsList();
                RefreshSelection();
            };
            App.Locator.Map.MapStateViewModel.MapRestored += (sender, args) =>
            {
                SetBaseMapsList();
                RefreshSelection();
            };
        }

        private void InitCommands()
        {
            try
            {
                ListViewItemSelected = new Command( async sender =>
                {
                    // The second element of the parameter list carries the selection event
                    // arguments. No item, or an item without a layer, gives a null layer.
                    var arguments = (List<object>) sender;
                    var selected = (arguments[1] as SelectedItemChangedEventArgs)?.SelectedItem as BaseMapItem;
                    var selectedLayer = selected?.BaseMapLayer;
                    var endTime= DateTime.ParseExact(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "dd-MM-yyyy HH:mm:ss",
            null);
                    var diffInSeconds = (endTime-_prevTime).TotalSeconds;
                    
                    if (Application.Current.MainPage is FlyoutPage flyoutPage)
                    {
                        await flyoutPage.Detail.Navigation.PopToRootAsync();
                        flyoutPage.IsPresented = false;
                    }
                    
                    // For the layer named OpenStreetMap the service builds a new layer instead of
                    // using the listed one. Any other layer, null included, is passed as it is.
                    if (selectedLayer != null && selectedLayer.Name.Equals("OpenStreetMap"))
                        _baseMapsService.SetBasemap(_baseMapsService.CreateOpenStreetMapLayer());
                    else
                        _baseMapsService.SetBasemap(selectedLayer);
                    // Example: a last report at 10:00:01 and a pick at 10:00:04 differ by 3
                    // seconds, so the use is reported and _prevTime moves to now. A pick at
                    // 10:00:03 differs by 2, is not reported, and leaves _prevTime unchanged.
                    if (selectedLayer != null && diffInSeconds>2)
                    {
                     SoapService.SaveUsedTool(2, selected.ListViewText);
                    _prevTime = DateTime.ParseExact(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "dd-MM-yyyy HH:mm:ss",
                null);
                    }
                    
                });

            }
            catch (Exception e)
            {
                // Only building the command is guarded here, so exceptions raised while the
                // command runs are not caught by this block.
                Logger.Error(e);
                throw;
            }
        }

       

        private void SetBaseMapsList()
        {
            BaseMapItems = _baseMapsService.GetBaseMapItems();
        }

        private void SelectDefaultBaseMap()
        {
            // Writes the backing field, so neither PropertyChanged nor Broadcast is raised. An
            // empty list throws here.
            _selectedBaseMapItem = _baseMapItems[0];
        }

        private void RefreshSelection()
        {
            // With no current base map, the item that has no layer is selected. The selection is
            // set through the property, so the list shows it.
            if (App.Locator.Map.CurrentBasemap == null)
            {
                SelectedBaseMapItem = _baseMapItems.FirstOrDefault(x => x.BaseMapLayer == null);
            }
            else
            {
                // Takes the first item that either has no layer or whose layer name equals the
                // current base map's name. If none fits, the selection becomes null.
                var selected =
                    _baseMapItems.FirstOrDefault(x => x.BaseMapLayer == null ||
                                                      x.BaseMapLayer != null && x.BaseMapLayer.Name.Equals(App.Locator
                                                          .Map.CurrentBasemap.Name));

                SelectedBaseMapItem = selected;
            }
        }
    }
}
