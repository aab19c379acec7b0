/*
 * Holds the list of WMS groups shown on the WMS page, loaded from the WMS service in the
 * constructor, and drives selecting, adding, editing, deleting and reordering them through
 * bindable commands. Tapping a header selects one group, which sets the visibility of the
 * edit/delete and up/down buttons and whether the move buttons are enabled. A move renumbers every
 * group and saves it. Add and edit open WmsServicePage modally and act on its Added or Edited
 * event. Connection changes on loaded and newly added services go to one handler that saves the
 * service, and UpdateWmsStatuses probes each service's capabilities to flag failures.
 */
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using draroTec.Services.Wms;
using draroTec.Views.Wms;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace draroTec.ViewModel.Wms
{
    public class WmsViewModel : BaseViewModel
    {
        private readonly IWmsService _wmsService;
        /// <summary>
        /// Set by AddClicked when the page opens and read again by WmsServiceAdded for the name and
        /// address of the service to create.
        /// </summary>
        private draroTec.Model.DatabaseItems.BelmetecWmsService _belmetecWmsService;
        private ObservableCollection<WmsGroup> _wmsServices;
        
        private WmsGroup _selectedItem;

        private bool _editAndDeleteVisible;
        private bool _upAndDownVisible;

        /// <summary>
        /// Both move flags start enabled until RefreshMoveUpAndDownEnabled runs after a header tap
        /// or a move.
        /// </summary>
        private bool _isMoveUpEnabled = true;

        private bool _isMoveDownEnabled = true;

        /// <summary>
        /// ItemMoved fires after a successful up or down move. UpAndDownVisibilityChanged fires
        /// when a header becomes selected.
        /// </summary>
        public event EventHandler ItemMoved;
        public event EventHandler UpAndDownVisibilityChanged;
        public event EventHandler StatusesUpdated;
        public ObservableCollection<WmsGroup> WmsServices
        {
            get => _wmsServices;
            set
            {
                _wmsServices = value;
                OnPropertyChanged("WmsServices");
            }
        }
        public Command AddClicked { get; set; }
        public Command EditClicked { get; set; }
        public Command DeleteClicked { get; set; }
        public Command UpClicked { get; set; }
        public Command DownClicked { get; set; }
        public Command TapHeaderCommand { get; set; }

        /// <summary>
        /// Setting a group also sets both button-visibility flags: edit and delete stay hidden for
        /// predefined services, up and down show for any group, and null hides all of them. The
        /// setter raises IsItemSelected but not SelectedItem itself.
        /// </summary>
        public WmsGroup SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged("IsItemSelected");
                if (IsItemSelected)
                {
                    EditAndDeleteVisible = !_selectedItem.Service.IsServicePredefined;
                    UpAndDownVisible = true;
                }
                else
                {
                    EditAndDeleteVisible = false;
                    UpAndDownVisible = false;
                }

            }
        }
        public bool IsItemSelected => SelectedItem != null;

        public bool EditAndDeleteVisible
        {
            get => _editAndDeleteVisible;
            set
            {
                _editAndDeleteVisible = value;
                OnPropertyChanged("EditAndDeleteVisible");
                OnPropertyChanged("EditAndDeleteVisibleOrUpAndDownVisible");
            }
        }

        public bool UpAndDownVisible
        {
            get => _upAndDownVisible;
            set
            {
                _upAndDownVisible = value;
                OnPropertyChanged("UpAndDownVisible");
                OnPropertyChanged("EditAndDeleteVisibleOrUpAndDownVisible");
            }
        }

        public bool IsMoveUpEnabled
        {
            get => _isMoveUpEnabled;
            set
            {
                _isMoveUpEnabled = value;
                OnPropertyChanged("IsMoveUpEnabled");
            }
        }

        public bool IsMoveDownEnabled
        {
            get => _isMoveDownEnabled;
            set
            {
                _isMoveDownEnabled = value;
                OnPropertyChanged("IsMoveDownEnabled");
            }
        }

        /// <summary>
        /// Both flag setters raise a change for this property, because a computed property has no
        /// setter of its own to do so.
        /// </summary>
        public bool EditAndDeleteVisibleOrUpAndDownVisible =>
            EditAndDeleteVisible || UpAndDownVisible;

        public WmsViewModel(IWmsService wmsService)
        {
            _wmsService = wmsService;

            // The commands only read WmsServices when they run, so creating them before the list
            // is loaded is fine.
            InitCommands();
            _wmsServices = _wmsService.GetWmsServiceItems();
            foreach (var g in WmsServices)
            {
                // Removing the handler before adding it leaves each service with a single
                // subscription, even if the same object already had it.
                g.Service.ConnectedChanged -= WmsGroup_ConnectedChanged;
                g.Service.ConnectedChanged += WmsGroup_ConnectedChanged;
            }
            // On a language change, the whole list is retranslated, passing the sender's string
            // form to Translate.
            App.Locator.Map.LanguageChanged +=
                (sender, args) =>
                {
                    _wmsService.Translate(WmsServices, sender.ToString());
                };
        }

        /// <summary>
        /// Updates the loading status of all services by requesting their capabilities.
        /// </summary>
        public async Task UpdateWmsStatuses()
        {

            try
            {
                // Services are checked one after another, so the total time is the sum of every
                // request; one slow server delays all later ones. A copy of the list is checked,
                // so a service added or removed meanwhile does not end the loop.
                foreach (var wmsGroup in WmsServices.ToList())
                {
                    try
                    {
                        // Success means only that the request did not throw; the result is
                        // discarded, and an exception marks just this group as failed.
                        await _wmsService.GetServiceCapabilitiesAsync(wmsGroup.Service.AddressWithProxyIfNeeded);
                        wmsGroup.WmsLoadingFailed = false;
                    }
                    catch (Exception e)
                    {
                        wmsGroup.WmsLoadingFailed = true;
                    }
                }
                // If something outside the per-service catch throws, the outer catch logs it and
                // this event is not raised.
                StatusesUpdated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }

        /// <summary>
        /// When a service with IgnoreLayers changes connection, every layer copies its Connected
        /// value, so the layers follow the service as one switch. The service is saved whether or
        /// not IgnoreLayers is set.
        /// </summary>
        private async void WmsGroup_ConnectedChanged(object sender, EventArgs e)
        {
            var wmsService = sender as draroTec.Model.DatabaseItems.BelmetecWmsService;
            if (wmsService != null && wmsService.IgnoreLayers)
                foreach (var layer in wmsService.Layers)
                    layer.Connected = wmsService.Connected;

            await App.Database.SaveWmsServiceAsync(wmsService);
        }

        private void InitCommands()
        {
            try
            {
                // Tapping an unselected header clears Selected on every group before marking this
                // one, so this command leaves at most one group selected. Tapping the selected
                // header only clears its flag, and SelectedItem keeps pointing at it. In both
                // cases the visibility flags are then set again from Selected, which overrides
                // what the SelectedItem setter set.
                TapHeaderCommand = new Command(sender =>
                {
                    if (sender is WmsGroup selectedWmsGroup)
                    {
                        if (!selectedWmsGroup.Selected)
                        {
                            WmsServices.ForEach(x => x.Selected = false);
                            selectedWmsGroup.Selected = true;
                            SelectedItem = selectedWmsGroup;
                            UpAndDownVisibilityChanged?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            selectedWmsGroup.Selected = false;
                        }

                        UpAndDownVisible = selectedWmsGroup.Selected;
                        EditAndDeleteVisible = selectedWmsGroup.Selected && !selectedWmsGroup.Service.IsServicePredefined;

                        // This runs on deselect too, using the tapped group's current position.
                        RefreshMoveUpAndDownEnabled(selectedWmsGroup);
                    }
                });

                AddClicked = new Command(async (sender) =>
                {
                    // Each Add creates a new service object and keeps it in the field, because
                    // WmsServiceAdded reads it after the page raises Added.
                    _belmetecWmsService =
                    new draroTec.Model.DatabaseItems.BelmetecWmsService();
                    var wmsServicePage = new WmsServicePage(_belmetecWmsService);
                    // Removing the handler before adding it attaches it to this page only once.
                    wmsServicePage.Added -= WmsServiceAdded;
                    wmsServicePage.Added += WmsServiceAdded;
                    // Navigation happens only when the main page is a FlyoutPage; otherwise the
                    // command shows nothing.
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                        await mainPage.Detail.Navigation.PushModalAsync(wmsServicePage);
                });

                EditClicked = new Command(async (sender) =>
                {
                    if (SelectedItem != null)
                    {
                        WmsServicePage wmsServicePage = new WmsServicePage(SelectedItem.Service);
                        // The page receives the selected service object itself. On Edited, the
                        // group's displayed name is refreshed from that object's Name and the
                        // service is saved.
                        wmsServicePage.Edited += async (s, args) =>
                        {
                            SelectedItem.DisplayedName = SelectedItem.Service.Name;
                            await App.Database.SaveWmsServiceAsync(SelectedItem.Service);
                        };
                        if (Application.Current.MainPage is FlyoutPage mainPage)
                            await mainPage.Detail.Navigation.PushModalAsync(wmsServicePage);
                    }
                });

                UpClicked = new Command(sender =>
                {
                    if (SelectedItem != null)
                    {
                        // The item moves only if it is in the list and not first; for example,
                        // index 3 goes to 2. Then every group is renumbered and saved, ItemMoved
                        // fires, and the move buttons are recomputed for the new index.
                        if (WmsServices.IndexOf(SelectedItem) > -1 && WmsServices.IndexOf(SelectedItem) - 1 >= 0)
                        {
                            WmsServices.Move(WmsServices.IndexOf(SelectedItem), WmsServices.IndexOf(SelectedItem) - 1);
                            SaveOrder();
                            ItemMoved?.Invoke(this, EventArgs.Empty);
                            RefreshMoveUpAndDownEnabled(SelectedItem);
                        }
                    }
                });

                DownClicked = new Command(sender =>
                {
                    if (SelectedItem != null)
                    {
                        // This mirrors UpClicked, but the index must stay below Count - 1, so with
                        // 5 groups the item at index 4 cannot move down.
                        if (WmsServices.IndexOf(SelectedItem) > -1 && WmsServices.IndexOf(SelectedItem) + 1 < WmsServices.Count)
                        {
                            WmsServices.Move(WmsServices.IndexOf(SelectedItem), WmsServices.IndexOf(SelectedItem) + 1);
                            SaveOrder();
                            ItemMoved?.Invoke(this, EventArgs.Empty);
                            RefreshMoveUpAndDownEnabled(SelectedItem);
                        }
                    }
                });

                DeleteClicked = new Command(async sender =>
                {
                    if (SelectedItem != null)
                    {
                        // The service is deleted from the database first, then the group leaves
                        // the list and its service is removed from the map. Clearing SelectedItem
                        // last hides every selection button.
                        await App.Database.DeleteWmsServiceAsync(SelectedItem.Service);
                        WmsServices.Remove(SelectedItem);
                        App.Locator.Map.MapWmsViewModel.RemoveFromMap(SelectedItem.Service);
                        SelectedItem = null;
                    }
                });
            }
            catch (Exception e)
            {
                // Errors while building the commands are logged and rethrown, so the failure comes
                // out of the constructor.
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Numbers the services in list order and saves them, so the order is kept.
        /// </summary>
        private void SaveOrder()
        {
            for (var i = 0; i < WmsServices.Count; i++)
            {
                // The group and its service both take the list index, so the displayed order and
                // the stored order agree; for example, after moving the third of three items up,
                // the orders read 0, 1, 2 in the new sequence.
                WmsServices[i].Order = WmsServices[i].Service.Order = i;
                App.Database.SaveWmsServiceAsync(WmsServices[i].Service);
            }
        }

        private void RefreshMoveUpAndDownEnabled(WmsGroup wmsGroup)
        {
            // Index 0 disables up and the last index disables down, so a single-item list disables
            // both. A group missing from a non-empty list (index -1) leaves both enabled.
            var itemIndex = WmsServices.IndexOf(wmsGroup);
            IsMoveUpEnabled = true;
            IsMoveDownEnabled = true;

            if (itemIndex == 0)
                IsMoveUpEnabled = false;
            if (itemIndex == WmsServices.Count - 1)
                IsMoveDownEnabled = false;
        }

        /// <summary>
        /// Addresses are compared ignoring case and surrounding whitespace, so " ABC " matches
        /// "abc". The list is read through App.Locator.Wms rather than this instance's field.
        /// </summary>
        public bool DoesWmsExist(string address)
        {
            return App.Locator.Wms.WmsServices.Any(x =>
                x.Service.Address.ToLowerInvariant().Trim().Equals(address.Trim().ToLowerInvariant()));
        }

        private async void WmsServiceAdded(object sender, CancellationToken cancellationToken)
        {
            try
            {
                // If the service's coordinate systems are not supported, only an alert with its
                // name is shown and nothing is created or saved.
                if (!_wmsService.AreServiceCoordinateSystemsSupported(
                    _belmetecWmsService.AddressWithProxyIfNeeded))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("", string.Format(AppResources.WmsCoordinatesError, _belmetecWmsService.Name), "OK");
                    });
                }
                else
                {
                    // The new group goes after the highest existing order; for example, orders 0,
                    // 1 and 4 give 5.
                    var order = WmsServices.Max(x => x.Order) + 1;

                    // The returned group is added to the list here, after the service saves it, on
                    // the UI thread (this runs in the loading popup's task), with the same handler
                    // as the loaded groups.
                    var newServiceAndLayers = _wmsService.CreateAndSaveWmsService(_belmetecWmsService.Name, _belmetecWmsService.Address, order, cancellationToken);
                    newServiceAndLayers.Service.ConnectedChanged += WmsGroup_ConnectedChanged;
                    Device.BeginInvokeOnMainThread(() => WmsServices.Add(newServiceAndLayers));
                }
            }
            catch (OperationCanceledException e)
            {
                // A cancellation is only logged, with no alert, unlike the other failures below.
                await Logger.Error(e);
            }
            catch (Exception e)
            {
                await Logger.Error(e);
                // The alert is sent to the main thread because this handler runs inside the
                // loading popup's task.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.WmsError, "OK");
                });
            }
        }

        /// <summary>
        /// The logger is fetched once from the dependency service, when the type is first used.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
    }
}
