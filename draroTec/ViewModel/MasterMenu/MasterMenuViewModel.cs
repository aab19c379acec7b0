using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using draroTec.Model.MasterMenu;
using draroTec.Services.MasterMenu;
using Xamarin.Forms;

namespace draroTec.ViewModel.MasterMenu
{
    /// <summary>
    /// The side menu: its items from the menu service, the language button, and what a tap or a
    /// switch of an item does. The items are rebuilt on a language change, because their texts are
    /// localized.
    /// </summary>
    public class MasterMenuViewModel : BaseViewModel
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private readonly IMasterMenuService _masterMenuService;
        private ObservableCollection<MasterMenuItemModel> _masterMenuItems;
        private string _cultureIconSource;

        public Command ChangeCultureClicked { get; set; }
        public Command ListViewItemSelected { get; set; }

        public ObservableCollection<MasterMenuItemModel> MasterMenuItems
        {
            get => _masterMenuItems;
            set
            {
                _masterMenuItems = value;
                OnPropertyChanged(nameof(MasterMenuItems));
            }
        }

        /// <summary>
        /// The icon of the other language ("pl.png" or "en.png"), the one a tap switches to; the
        /// map view model sets it whenever it sets the culture.
        /// </summary>
        public string CultureIconSource
        {
            get => _cultureIconSource;
            set
            {
                _cultureIconSource = value;
                OnPropertyChanged(nameof(CultureIconSource));
            }
        }

        public MasterMenuViewModel(IMasterMenuService masterMenuService)
        {
            _masterMenuService = masterMenuService;
            InitCommands();
            MasterMenuItems = WireSwitches(_masterMenuService.GetMastrMenuItems(false));
            App.Locator.Map.LanguageChanged += (sender, args) => RebuildMenuItems();
        }

        private void InitCommands()
        {
            // The map view model switches the culture, sets CultureIconSource and raises
            // LanguageChanged, which rebuilds the items here.
            ChangeCultureClicked = new Command(() => App.Locator.Map.ChangeCultureClicked());

            ListViewItemSelected = new Command(async sender =>
            {
                try
                {
                    var arguments = (List<object>) sender;
                    var selected = (arguments[1] as SelectedItemChangedEventArgs)?.SelectedItem as MasterMenuItemModel;
                    // Clearing the selection raises ItemSelected again with no item, which ends
                    // here; it lets the same row be tapped again.
                    if (selected == null) return;
                    ((ListView) arguments[0]).SelectedItem = null;
                    // A greyed-out row does nothing. Switch rows match none of the cases below:
                    // their switch runs their command.
                    if (!selected.IsItemEnabled || !(Application.Current.MainPage is FlyoutPage flyoutPage)) return;

                    if (selected.NavigationPage != null)
                    {
                        // The pages are single instances made by the menu service, and pushing a
                        // page that is already on the stack throws, so the stack is emptied first.
                        await flyoutPage.Detail.Navigation.PopToRootAsync();
                        await flyoutPage.Detail.Navigation.PushAsync(selected.NavigationPage);
                        flyoutPage.IsPresented = false;
                    }
                    else if (selected.IsLocalizationElement)
                    {
                        flyoutPage.IsPresented = false;
                        App.Locator.Map.MapPointViewModel.SavePointWithCurrentLocalization();
                    }
                    else if (selected.IsSharingLocationElement)
                    {
                        flyoutPage.IsPresented = false;
                        await App.Locator.Map.MapLocationViewModel.ShareMyLocation();
                    }
                }
                catch (Exception e)
                {
                    await Logger.Error(e);
                }
            });
        }

        /// <summary>
        /// The service's switch commands read the item from the sender, and nothing else runs
        /// them, so every item's switch runs its command here with the item itself.
        /// </summary>
        private static ObservableCollection<MasterMenuItemModel> WireSwitches(ObservableCollection<MasterMenuItemModel> items)
        {
            foreach (var item in items)
                item.SwitchToggled += (sender, args) => item.SwitchCommand?.Execute(item);
            return items;
        }

        /// <summary>
        /// Builds the items again in the current language. The service builds them in a fixed
        /// order, so each item takes the state of the item at its position: the switches, the
        /// greyed-out online maps and their icons. The states are copied before the switches are
        /// wired, so no command runs again.
        /// </summary>
        private void RebuildMenuItems()
        {
            var previousItems = MasterMenuItems;
            var items = _masterMenuService.GetMastrMenuItems(true);
            for (int i = 0; i < items.Count && i < previousItems.Count; i++)
            {
                items[i].IsSwitchToggled = previousItems[i].IsSwitchToggled;
                items[i].AdditionalInfoSet = previousItems[i].AdditionalInfoSet;
                items[i].IsItemEnabled = previousItems[i].IsItemEnabled;
                items[i].MenuImageName = previousItems[i].MenuImageName;
            }

            MasterMenuItems = WireSwitches(items);
        }

        /// <summary>
        /// Sets the offline switch to the map's state; a real change runs its command, which
        /// starts or ends offline mode only when the map is not already in that state.
        /// </summary>
        public void SetOfflineMenuItemSelection(bool isOffline)
        {
            var menuItem = MasterMenuItems.FirstOrDefault(x => x.IsOfflineModeElement);
            if (menuItem != null)
                menuItem.IsSwitchToggled = isOffline;
        }

        /// <summary>
        /// Turns the route switch off after the recording failed to start or was ended elsewhere.
        /// The switch's command then finds no recording running, so it ends nothing twice.
        /// </summary>
        public void DeselectRegisterRouteMenuItem()
        {
            var menuItem = MasterMenuItems.FirstOrDefault(x => x.IsRouteRegisterElement);
            if (menuItem != null)
                menuItem.IsSwitchToggled = false;
        }
    }
}
