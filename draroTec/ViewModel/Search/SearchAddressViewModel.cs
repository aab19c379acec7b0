/*
 * Drives a cascading address picker for the LP, L98 and LNP forest types: an ordered list of
 * levels whose values combine into one fixed-width code, with X in the places not yet set.
 * SetSearchAddressList must run first, because it loads the levels for a type and builds the code,
 * and the other methods index that list by position. Tapping an enabled level opens a list page
 * modally. The chosen code is then written to that level, SetEnabledAddressParts runs the Set*
 * chain that enables and empties the following levels, and SetSearchAddress rebuilds the code. For
 * L98 and LNP, CheckIfYouCanInsertValues then fills later levels while each lookup yields a single
 * choice. Each type remembers its last code and collection so that a reload that empties every
 * level can be restored, and SearchClicked hands the level texts and the last recorded level title
 * to the search page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using draroTec.Model.Search;
using draroTec.Services.Search;
using draroTec.Views.Search;
using Xamarin.Forms;

namespace draroTec.ViewModel.Search
{
    /// <summary>
    /// The shared state is SearchAddressList plus one remembered code and collection per forest
    /// type. The tap handler, auto-fill and restores all change a level through the same steps:
    /// cascade, rebuild and title recording.
    /// </summary>
    public class SearchAddressViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once, when the type is first used; every catch block in the class writes
        /// through it.
        /// </summary>
        private static readonly ILogger Logger =
            DependencyService.Get<ILogManager>().GetLog();

        /// <summary>
        /// SearchClicked pushes the search page through this, so it has to be assigned before that
        /// command runs; the list page opened from a level uses the flyout detail's navigation
        /// instead.
        /// </summary>
        public INavigation Navigation;
        /// <summary>
        /// Supplies the level items for a forest type and the L98 and LNP lookups used by
        /// auto-fill.
        /// </summary>
        private readonly ISearchService _searchService;
        /// <summary>
        /// Set only in SetSearchAddressList. It picks the code layout in SetSearchAddress, the Set*
        /// chain in SetEnabledAddressParts and the branch in auto-fill.
        /// </summary>
        private ForestType _forestType;
        /// <summary>
        /// Passed to both pages; in the LP chain it also decides which level controls the search
        /// button.
        /// </summary>
        private bool _isOffline;
        private ObservableCollection<SearchAddressItemModel> _searchAddressList;
        private string _searchAddress;
        /// <summary>
        /// Per-type memory of the last code and level collection, used when every level has just
        /// become empty. After a normal rebuild the collection field points to the same object as
        /// SearchAddressList at that time, not to a copy. The 98 and LNP pairs below work the same
        /// way.
        /// </summary>
        private ObservableCollection<SearchAddressItemModel> _prevSearchAddressListLP = new ObservableCollection<SearchAddressItemModel>();
        private string _prevSearchAddressLP;
        private ObservableCollection<SearchAddressItemModel> _prevSearchAddressList98 = new ObservableCollection<SearchAddressItemModel>();
        private string _prevSearchAddress98;
        private ObservableCollection<SearchAddressItemModel> _prevSearchAddressListLNP = new ObservableCollection<SearchAddressItemModel>();
        private string _prevSearchAddressLNP;
        private bool _searchButtonVisible;

        /// <summary>
        /// Replacing the collection notifies the view; the Set* methods change the items inside it
        /// in place without going through this setter.
        /// </summary>
        public ObservableCollection<SearchAddressItemModel> SearchAddressList
        {
            get => _searchAddressList;
            set
            {
                _searchAddressList = value;
                OnPropertyChanged(nameof(SearchAddressList));
            }
        }

        /// <summary>
        /// Holds the composed code; only SetSearchAddress assigns it.
        /// </summary>
        public string SearchAddress
        {
            get => _searchAddress;
            set
            {
                _searchAddress = value;
                OnPropertyChanged(nameof(SearchAddress));
            }
        }

        /// <summary>
        /// Written by the last step of each Set* chain, and directly when the last level itself
        /// changes in SetEnabledAddressParts.
        /// </summary>
        public bool SearchButtonVisible
        {
            get => _searchButtonVisible;
            set
            {
                _searchButtonVisible = value;
                OnPropertyChanged(nameof(SearchButtonVisible));
            }
        }

        /// <summary>
        /// Title handed to SearchPage. It is null until SetSearchAddressSelectedItem first runs,
        /// and empty when that method finds no level to name.
        /// </summary>
        private string _searchAddressTitleSelectedItem { get; set; }
        public Command SearchClicked { get; set; }
        public Command ListViewItemSelected { get; set; }

        /// <summary>
        /// Only the commands are built here. SearchAddressList stays null until
        /// SetSearchAddressList is called, and both commands read it.
        /// </summary>
        public SearchAddressViewModel(ISearchService searchService)
        {
            _searchService = searchService;
            InitCommands();
        }

        /// <summary>
        /// The try block covers only creating the two commands; exceptions thrown later inside
        /// their async bodies are not caught here.
        /// </summary>
        private void InitCommands()
        {
            try
            {
                SearchClicked = new Command(async sender =>
                {
                    // The search page receives the current text of every level in list order.
                    var searchAddressList = SearchAddressList.Select(x => x.Text).ToList();
                    // Texts are read at tap time, so the page gets whatever the cascade and
                    // auto-fill left in each level.
                    await Navigation.PushAsync(new SearchPage(_isOffline, searchAddressList, _forestType, _searchAddressTitleSelectedItem));
                });

                // The command parameter has to be a List<object> whose first element is the
                // ListView; the casts throw otherwise.
                ListViewItemSelected = new Command(async sender =>
                {
                    var commandParameters = (List<object>) sender;
                    var menu = (ListView) commandParameters[0];
                    // A null selection, as after deselection, is skipped, and so is any disabled
                    // level. Nothing opens for levels the Set* chain has not unlocked.
                    var selectedItem = ((ListView) commandParameters[0]).SelectedItem as SearchAddressItemModel;
                    if (selectedItem != null && selectedItem.IsEnabled)
                    {
                        // This await finishes once the list page is pushed, not when the user
                        // picks; the pick is handled later by the ItemSelected handler.
                        await ShowSearchListPage(selectedItem);
                    }

                    // Deselecting on the main thread lets the same row be tapped again, and runs
                    // even when the item was disabled.
                    Device.BeginInvokeOnMainThread(() => DeselectMenuItem(menu));
                });
            }
            catch (Exception e)
            {
                // Logged and rethrown, so a failure here also fails the constructor.
                Logger.Error(e);
                throw;
            }
        }
        private void DeselectMenuItem(ListView lvMenu)
        {
            lvMenu.SelectedItem = null;
        }
        /// <summary>
        /// Must be called before the view is used, since SetSearchAddress and the Set* methods
        /// index SearchAddressList by position.
        /// </summary>
        public void SetSearchAddressList(ForestType forestType, bool isOffline)
        {
            // Both are stored before the list is loaded, because SetSearchAddress switches on the
            // forest type and SetSubarea reads the offline flag.
            _forestType = forestType;
            _isOffline = isOffline;
            // The item count must cover the fixed positions used elsewhere: indexes 0 to 5 for LP
            // and L98, and 0 to 6 for LNP.
            SearchAddressList = _searchService.GetSearchAddressItems(_forestType);
            // Outside a restore, only the code is rebuilt and enabled states stay as the service
            // returned them. If this type's remembered code was filled and the new list is all
            // empty, the restore branch applies.
            SetSearchAddress();
        }

        /// <summary>
        /// Opens the list page for one level and wires the page's selection back into that level;
        /// if the main page is not a FlyoutPage, nothing is pushed.
        /// </summary>
        private async Task ShowSearchListPage(SearchAddressItemModel searchAddressElement)
        {
            try
            {
                // Snapshot of every level's text at the moment the page opens, passed along with
                // the tapped level's title.
                var searchAddressList = SearchAddressList.Select(x => x.Text).ToList();
                var searchListPage = new SearchListPage(_forestType, _isOffline, searchAddressElement.Title, searchAddressList);

                // The handler closes over the tapped item, so a selection always updates that
                // level; picking the same code again is ignored to keep dependent levels intact.
                searchListPage.ItemSelected += async (o, args) =>
                {
                    // The event's sender is the chosen list item, not the page; its Code becomes
                    // the level's value.
                    var choice = ((SearchListItemModel) o).Code;

                    if (searchAddressElement.Text == choice) return;
                    // OldText must be saved before Text changes, because the Set* chain clears the
                    // following level only when Text differs from OldText.
                    searchAddressElement.OldText = searchAddressElement.Text;
                    searchAddressElement.Text = choice;
                    // The cascade runs before the code is rebuilt, so the code shows the later
                    // levels already emptied.
                    SetEnabledAddressParts(searchAddressElement.Title);
                    SetSearchAddress();
                    SetSearchAddressSelectedItem(searchAddressElement);
                    // Auto-fill starts from the level just changed and reads the list as the
                    // cascade left it.
                    await CheckIfYouCanInsertValues(_forestType, searchAddressElement.Title);
                };

                var mainPage = Application.Current.MainPage;

                // Only a FlyoutPage main page is handled; the list opens modally on its detail
                // page.
                if (mainPage is FlyoutPage flyoutPage)
                    await flyoutPage.Detail.Navigation.PushModalAsync(searchListPage);
            }
            catch (Exception ex)
            {
                // Failures are logged with the level's title and not rethrown, so the tap handler
                // still goes on to deselect the row.
                await Logger.Error(ex, "Nie udało się uruchomić okna z listą dla " +
                                       searchAddressElement.Title + ".");
            }
        }

        /// <summary>
        /// Fills in later levels automatically while each lookup returns exactly one option,
        /// stopping at the first level with more or fewer. LP and None never auto-fill.
        /// </summary>
        private async Task CheckIfYouCanInsertValues(ForestType forestType, string addressElement)
        {
            if (forestType == ForestType.LP || forestType == ForestType.None) return;

            // Supplies the titles that the changed level is matched against and that target levels
            // are looked up by.
            var addressParts = new AddressParts();
            var searchList = new List<SearchListItemModel>();
            var addressList = new List<string>();
            string choice;
            SearchAddressItemModel searchAddressElement;

            try
            {
                // Each branch starts at the level after the one that changed and runs the
                // remaining lookups in chain order. The subarea level is never filled
                // automatically.
                switch (forestType)
                {
                    case ForestType.L98:
                        // Example: the OBJECT98 level is picked. If the district lookup returns
                        // two entries, the code at index 1 goes into DISTRICT98. If the range
                        // lookup then returns, say, five entries, the method returns, leaving
                        // range, category and compartment for the user.
                        if (addressElement.Equals(addressParts.OBJECT98))
                        {
                            // The address list is re-read before every lookup because
                            // InsertAddressElement just changed the previous level's text.
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            // The district lookup filters on the first level only (filter level
                            // 0); each later lookup filters on every level above its target.
                            searchList = await GetForestDistrict98(addressList);
                            // A count of 2 is treated as a single real choice, with the value
                            // taken from index 1; index 0 is assumed to be a leading entry that is
                            // not a code.
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement =
                                SearchAddressList.First(x => x.Title == addressParts.DISTRICT98);
                            // InsertAddressElement runs the cascade for the filled level, which
                            // can empty the levels below it before their own lookup runs.
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetForestRange98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.RANGE98);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCategory98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.CATEG98);
                            InsertAddressElement(choice, searchAddressElement);
                            
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartment98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART98);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        else if (addressElement.Equals(addressParts.DISTRICT98))
                        {
                            // The district level changed, so auto-fill resumes at the range level.
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetForestRange98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.RANGE98);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCategory98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.CATEG98);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartment98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART98);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        else if (addressElement.Equals(addressParts.RANGE98))
                        {
                            // The range level changed, so only the category and compartment
                            // lookups are tried.
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCategory98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.CATEG98);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartment98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART98);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        else if (addressElement.Equals(addressParts.CATEG98))
                        {
                            // The category level changed, so only the compartment lookup is tried.
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartment98(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART98);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        // A changed level with no matching branch, such as the compartment or
                        // subarea, leaves auto-fill with nothing to do.
                        break;

                    case ForestType.LNP:
                        // LNP auto-fill begins only from MUNICIP; changes to the two levels before
                        // it, and to the levels after CATEG, match no branch.
                        if (addressElement.Equals(addressParts.MUNICIP))
                        {
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            // GetCommunity filters on the first three levels, which end at
                            // MUNICIP.
                            searchList = await GetCommunity(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement =
                                SearchAddressList.First(x => x.Title == addressParts.COMMUN);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCategoryLNP(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.CATEG);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartmentLNP(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART_LNP);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        else if (addressElement.Equals(addressParts.COMMUN))
                        {
                            // COMMUN changed, so the category and compartment lookups are tried.
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCategoryLNP(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.CATEG);
                            InsertAddressElement(choice, searchAddressElement);

                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartmentLNP(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART_LNP);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        else if (addressElement.Equals(addressParts.CATEG))
                        {
                            // CATEG changed, so only the compartment lookup is tried.
                            addressList = SearchAddressList.Select(x => x.Text).ToList();
                            searchList = await GetCompartmentLNP(addressList);
                            if (searchList.Count != 2) return;
                            choice = searchList[1].Code;
                            searchAddressElement = SearchAddressList.First(x => x.Title == addressParts.COMPART_LNP);
                            InsertAddressElement(choice, searchAddressElement);
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; levels filled before the failure keep their
                // values.
                await Logger.Error(ex, "Nie udało się pobrać elementów do listy " + addressElement);
            }
        }

        /// <summary>
        /// Does nothing when the value is unchanged, so the OldText comparison in the Set* chain
        /// does not clear later levels.
        /// </summary>
        private void InsertAddressElement(string choice, SearchAddressItemModel searchAddressElement)
        {
            if (searchAddressElement == null || searchAddressElement.Text == choice) return;
            // OldText keeps the previous value so the cascade treats this level as changed and
            // empties the levels after it.
            searchAddressElement.OldText = searchAddressElement.Text;
            searchAddressElement.Text = choice;
            SetSearchAddress();
            SetEnabledAddressParts(searchAddressElement.Title);
            // The filled level becomes the one SearchPage opens at.
            SetSearchAddressSelectedItem(searchAddressElement);
        }

        /// <summary>
        /// Remembers which level the search page should open at: the level itself if it has a
        /// value, otherwise the level above it. The fallback covers only LP titles.
        /// </summary>
        private void SetSearchAddressSelectedItem(SearchAddressItemModel searchAddressElement)
        {
            // Starts from an empty title, which is the result for an emptied level that is not in
            // the LP fallback list.
            _searchAddressTitleSelectedItem = "";
            var addressParts = new AddressParts();
            if (searchAddressElement.Text != "")
                _searchAddressTitleSelectedItem = searchAddressElement.Title;
            else
            {
                // Example: an emptied LP COMPART level gives RANGE, the level above it.
                if (searchAddressElement.Title.Equals(addressParts.INSP))
                    _searchAddressTitleSelectedItem = addressParts.REGION;
                else if (searchAddressElement.Title.Equals(addressParts.DISTRICT))
                    _searchAddressTitleSelectedItem = addressParts.INSP;
                else if (searchAddressElement.Title.Equals(addressParts.RANGE))
                    _searchAddressTitleSelectedItem = addressParts.DISTRICT;
                else if (searchAddressElement.Title.Equals(addressParts.COMPART))
                    _searchAddressTitleSelectedItem = addressParts.RANGE;
                else if (searchAddressElement.Title.Equals(addressParts.SUBAREA))
                    _searchAddressTitleSelectedItem = addressParts.COMPART;
            }
        }

        /// <summary>
        /// Rebuilds the displayed code from the levels, padding each part to its fixed width and
        /// showing X for empty places, then keeps a copy and the list for restoring.
        /// </summary>
        private void SetSearchAddress()
        {
            switch (_forestType)
            {
                // The LP code is 22 characters when no value is longer than its width, with parts
                // of 2, 2, 1, 2, 6 and 4 characters.
                case ForestType.LP:
                    var pattLp = "XX-XX-X-XX-XXXXXX-XXXX";
                    var textLp = SearchAddressList[4].Text;
                    // Non-empty values are right-padded with spaces that later become X only in
                    // the prefix part; tc and nta keep trailing spaces.
                    var tcLp = textLp == "" ? "XXXXXX" : textLp.PadRight(6);
                    textLp = SearchAddressList[5].Text;
                    var ntaLp = textLp == "" ? "XXXX" : textLp.PadRight(4);

                    // PadRight never shortens a value, so a value longer than its width lengthens
                    // the code and shifts every later part. Example: 12 and 3 with the rest empty
                    // give 12-3X-X-XX-XXXXXX-XXXX, which ResetAddress leaves unchanged.
                    var tfLp = SearchAddressList[0].Text.PadRight(2) + "-" + SearchAddressList[1].Text.PadRight(2) + "-" +
                               SearchAddressList[2].Text.PadRight(1) + "-" + SearchAddressList[3].Text.PadRight(2);
                    var addressLp = tfLp.Replace(' ', 'X') + "-" + tcLp + "-" + ntaLp;
                    // Restores the previous address when every field has just become empty but the
                    // previous address was filled; this happens when the list is reloaded. The
                    // extra check on the previous address's first two characters asks that its
                    // first level was chosen.
                    if (_prevSearchAddressLP != null && !_prevSearchAddressLP.Equals(pattLp) && addressLp.Equals(pattLp) && _prevSearchAddressLP.Substring(0, 2) != "XX")
                    {
                        // Splitting on '-' gives six segments for LP, matching list positions 0 to
                        // 5, so segment i is restored into item i; segments still starting with
                        // "X" were never chosen and are skipped.
                        var prevValuesLp = _prevSearchAddressLP.Split('-');
                        // Segments are restored in order from the first, because each cascade can
                        // empty the levels after the one just set. Example: a remembered
                        // 12-34-5-XX-XXXXXX-XXXX gives 12, 34 and 5 to items 0 to 2 and skips the
                        // rest.
                        for (var i = 0; i < prevValuesLp.Length; i++)
                        {
                            var val = prevValuesLp[i];
                            if (val.StartsWith("X")) continue;
                            // Values are trimmed of padding before going back into the remembered
                            // collection.
                            _prevSearchAddressListLP[i].Text = val.Trim();
                            SetEnabledAddressParts(_prevSearchAddressListLP[i].Title);
                            SetSearchAddressSelectedItem(_prevSearchAddressListLP[i]);
                        }

                        // The remembered code and collection are left as they are, so the same
                        // code can be restored again.
                        SearchAddress = _prevSearchAddressLP;
                    }
                    else
                    {
                        // Everything after the first gap becomes X before the code is shown and
                        // remembered.
                        addressLp = ResetAddress(addressLp, false);
                        SearchAddress = addressLp;
                        _prevSearchAddressLP = addressLp;
                        // Keeps a reference to the current collection, so later restores write
                        // into these same items.
                        _prevSearchAddressListLP = SearchAddressList;
                    }

                    break;

                case ForestType.L98:
                    var patt98 = "98-XX-X-XX-XXXXXX-XXXX";
                    var text = SearchAddressList[4].Text;
                    // Index 4 is padded to four characters here, against six in the LP code.
                    var tc98 = text == "" ? "XXXX" : text.PadRight(4);
                    text = SearchAddressList[5].Text;
                    var nta98 = text == "" ? "XXXX" : text.PadRight(4);

                    var tf98 = "98-" + SearchAddressList[0].Text.PadRight(2) + "-" +
                               SearchAddressList[1].Text.PadRight(1) + "-" +
                               SearchAddressList[2].Text.PadRight(2) + "-" +
                               SearchAddressList[3].Text.PadRight(2);
                    // The L98 address is built without a dash between the compartment and subarea
                    // parts of the prefix, so tc98 follows the range part directly; with empty
                    // fields this yields exactly "98-XX-X-XX-XXXXXX-XXXX" only because the padded
                    // range plus "XX" plus four-char tc fills the six-char slot.
                    var address98 = tf98.Replace(' ', 'X') + tc98 + "-" + nta98;
                    // A restore needs the first level's two characters, at positions 3 and 4, to
                    // be set in the remembered code. Example: a remembered 98-01-2-XX-XXXXXX-XXXX
                    // restores 01 at index 0 and 2 at index 1; the other parts start with X and
                    // are skipped.
                    if (_prevSearchAddress98 != null && !_prevSearchAddress98.Equals(patt98) && address98.Equals(patt98) && _prevSearchAddress98.Substring(3, 2) != "XX")
                    {
                        try
                        {
                            // Substring offsets follow the L98 layout: 3-4 first part, 6 second,
                            // 8-9 third, 11-12 fourth, 13-16 tc, 18-21 nta. Any exception here is
                            // swallowed so the previous address is still shown.
                            AdjustAddressElement(_prevSearchAddressList98, _prevSearchAddress98.Substring(3, 2), 0);
                            AdjustAddressElement(_prevSearchAddressList98, _prevSearchAddress98.Substring(6, 1), 1);
                            AdjustAddressElement(_prevSearchAddressList98, _prevSearchAddress98.Substring(8, 2), 2);
                            AdjustAddressElement(_prevSearchAddressList98, _prevSearchAddress98.Substring(11, 2), 3);
                            AdjustAddressElement(_prevSearchAddressList98, _prevSearchAddress98.Substring(13, 4), 4);
                            AdjustAddressElement(_prevSearchAddressList98, _prevSearchAddress98.Substring(18, 4), 5);
                        }
                        catch (Exception)
                        {
                        }

                        SearchAddress = _prevSearchAddress98;
                    }
                    else
                    {
                        // Example: with 01 at index 0, index 1 empty and 05 at index 2, the built
                        // code 98-01-X-05-XXXXXX-XXXX has X-0 at position 6. ResetAddress
                        // therefore blanks from position 8, and 98-01-X-XX-XXXXXX-XXXX is shown
                        // and remembered.
                        address98 = ResetAddress(address98, false);
                        SearchAddress = address98;
                        _prevSearchAddress98 = address98;
                        _prevSearchAddressList98 = SearchAddressList;
                    }

                    break;

                case ForestType.LNP:
                    // The LNP code packs the first four parts (1, 2, 3 and 4 characters) into ten
                    // characters. After a dash comes one segment holding the index 4 part and the
                    // four-character index 5 value, then the four-character index 6 value.
                    var pattLnp = "XXXXXXXXXX-XXXXXX-XXXX";
                    // text is the variable declared in the L98 section; all sections of a switch
                    // share one scope, and it is assigned here before it is read.
                    text = SearchAddressList[5].Text;
                    var tcLnp = text == "" ? "XXXX" : text.PadRight(4);
                    text = SearchAddressList[6].Text;
                    var ntaLnp = text == "" ? "XXXX" : text.PadRight(4);
                    
                    // The first four LNP parts are packed with no separators, which is why
                    // ResetAddress must also look for "X" directly followed by a digit when isLnp
                    // is true.
                    var tfLnp = SearchAddressList[0].Text.PadRight(1) + SearchAddressList[1].Text.PadRight(2) + SearchAddressList[2].Text.PadRight(3) +
                                SearchAddressList[3].Text.PadRight(4) +
                                "-" + SearchAddressList[4].Text.PadRight(2);
                    // Example: 1, 23, 456 and 7890 in the first four levels, with the rest empty,
                    // give 1234567890-XXXXXX-XXXX.
                    var addressLnp = tfLnp.Replace(' ', 'X') + tcLnp + "-" + ntaLnp;
                    // A restore needs the one-character first level to be set in the remembered
                    // code.
                    if (_prevSearchAddressLNP != null && !_prevSearchAddressLNP.Equals(pattLnp) && addressLnp.Equals(pattLnp) && _prevSearchAddressLNP.Substring(0, 1) != "X")
                    {
                        try
                        {
                            // Offsets follow the LNP layout: 0 one char, 1-2, 3-5, 6-9, then a
                            // dash at 10, 11-12, 13-16 tc, dash at 17, 18-21 nta.
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(0, 1), 0);
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(1, 2), 1);
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(3, 3), 2);
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(6, 4), 3);
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(11, 2), 4);
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(13, 4), 5);
                            AdjustAddressElement(_prevSearchAddressListLNP, _prevSearchAddressLNP.Substring(18, 4), 6);
                        }
                        catch (Exception)
                        {
                        }

                        SearchAddress = _prevSearchAddressLNP;
                    }
                    else
                    {
                        addressLnp = ResetAddress(addressLnp, true);
                        SearchAddress = addressLnp;
                        _prevSearchAddressLNP = addressLnp;
                        _prevSearchAddressListLNP = SearchAddressList;
                    }

                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Blanks out every part after the first gap: once an empty (X) part is followed by a
        /// chosen digit, everything from that digit on becomes X. Example: "12-XX-3-45-XXXXXX-XXXX"
        /// matches "X-3" at index 4, so from index 6 on all non-dash chars turn to X, giving
        /// "12-XX-X-XX-XXXXXX-XXXX".
        /// </summary>
        private string ResetAddress(string address, bool isLnp)
        {
            var addressStringBuilder = new StringBuilder(address);
            const string pattern = @"X-[0-9]";
            const string pattern2 = @"X[0-9]";

            if (isLnp)
            {
                // Both patterns are searched over the whole code.
                var match = Regex.Match(address, pattern);
                var match2 = Regex.Match(address, pattern2);
                if (match.Success && match2.Success)
                {
                    // With both patterns present the earlier gap wins; +2 skips the "X-" and +1
                    // skips the "X" so filling starts at the digit.
                    var index = match.Index <= match2.Index ? match.Index + 2 : match2.Index + 1;
                    return FillAddressWithXsFromIndex(address, index);
                }

                if (match.Success)
                    return FillAddressWithXsFromIndex(address, match.Index + 2);

                // Example: 1XX123XXXX-XXXXXX-XXXX has no X-dash-digit but has X1 at position 2, so
                // blanking starts at 3 and gives 1XXXXXXXXX-XXXXXX-XXXX.
                if (match2.Success)
                    return FillAddressWithXsFromIndex(address, match2.Index + 1);
            }
            else
            {
                // LP and L98 codes look only for a gap followed by a dash and a digit.
                var match = Regex.Match(address, pattern);
                if (match.Success)
                    return FillAddressWithXsFromIndex(address, match.Index + 2);
            }

            // No gap is followed by a chosen digit, so the code comes back unchanged.
            return addressStringBuilder.ToString();
        }

        /// <summary>
        /// Dashes are kept so the segment positions used by the Substring restores stay valid.
        /// </summary>
        private string FillAddressWithXsFromIndex(string address, int index)
        {
            var addressStringBuilder = new StringBuilder(address);
            // An index at or past the end leaves the code unchanged.
            for (var i = index; i < address.Length; i++)
            {
                if (address[i] != '-')
                    addressStringBuilder[i] = 'X';
            }

            return addressStringBuilder.ToString();
        }

        /// <summary>
        /// Parts still showing X were never chosen and are left untouched; otherwise the value is
        /// trimmed of padding and the following levels are re-enabled.
        /// </summary>
        private void AdjustAddressElement(ObservableCollection<SearchAddressItemModel> collection, string text, int index)
        {
            if (text.StartsWith("X")) return;
            // The value goes into the given remembered collection, while the cascade below reads
            // SearchAddressList. They are the same object as long as the list has not been
            // replaced since it was remembered.
            collection[index].Text = text.Trim();
            SetEnabledAddressParts(collection[index].Title);
            SetSearchAddressSelectedItem(collection[index]);
        }
        
        /// <summary>
        /// Maps the title of the changed level to the Set* step for the level after it, and the
        /// chain then runs to the end. Titles are matched by name but the Set* steps work by
        /// position, so levels must arrive in chain order. A title that matches nothing in the
        /// current type changes nothing.
        /// </summary>
        private void SetEnabledAddressParts(string addressElementTitle)
        {
            var addressParts = new AddressParts();
            switch (_forestType)
            {
                case ForestType.LP:
                    // Choosing the last level of a chain shows the search button directly, with no
                    // further step.
                    if (addressElementTitle.Equals(addressParts.REGION))
                        SetInspectorate();
                    else if (addressElementTitle.Equals(addressParts.INSP))
                        SetDistrict();
                    else if (addressElementTitle.Equals(addressParts.DISTRICT))
                        SetRange();
                    else if (addressElementTitle.Equals(addressParts.RANGE))
                        SetCompart();
                    else if (addressElementTitle.Equals(addressParts.COMPART))
                        SetSubarea();
                    else if (addressElementTitle.Equals(addressParts.SUBAREA))
                        SearchButtonVisible = true;
                    break;

                case ForestType.L98:
                    // The L98 chain runs from OBJECT98 at index 0 down to SUBAREA98 at index 5.
                    if (addressElementTitle.Equals(addressParts.OBJECT98))
                        SetDistrictMg();
                    else if (addressElementTitle.Equals(addressParts.DISTRICT98))
                        SetRangeMg();
                    else if (addressElementTitle.Equals(addressParts.RANGE98))
                        SetCategMg();
                    else if (addressElementTitle.Equals(addressParts.CATEG98))
                        SetCompartMg();
                    else if (addressElementTitle.Equals(addressParts.COMPART98))
                        SetSubareaMg();
                    else if (addressElementTitle.Equals(addressParts.SUBAREA98))
                        SearchButtonVisible = true;
                    break;

                case ForestType.LNP:
                    // LNP has seven levels, from COUNTY at index 0 down to SUBAREA_LNP at index 6.
                    if (addressElementTitle.Equals(addressParts.COUNTY))
                        SetDistrictOw();
                    else if (addressElementTitle.Equals(addressParts.DISTRICT_LNP))
                        SetMunicip();
                    else if (addressElementTitle.Equals(addressParts.MUNICIP))
                        SetDistrictEw();
                    else if (addressElementTitle.Equals(addressParts.COMMUN))
                        SetCategOw();
                    else if (addressElementTitle.Equals(addressParts.CATEG))
                        SetCompartOw();
                    else if (addressElementTitle.Equals(addressParts.COMPART_LNP))
                        SetSubareaOw();
                    else if (addressElementTitle.Equals(addressParts.SUBAREA_LNP))
                        SearchButtonVisible = true;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Each Set* method enables the next level only when the previous one has a value and
        /// empties it when the previous one is empty or has just changed, then calls the next
        /// method, so one change cascades down to the last level.
        /// </summary>
        private void SetInspectorate()
        {
            var prevSearchAddressElement = SearchAddressList[0];
            var currentSearchAddressElement = SearchAddressList[1];
            // Enabled whenever level 0 has any text.
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            // Example: level 0 goes from 01 to 02 with OldText 01. Level 1 stays enabled but is
            // emptied because its predecessor changed; SetDistrict then sees an empty level 1,
            // disables and empties level 2, and so on to the end.
            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            // The next step always runs, even when nothing changed here, so every later level is
            // re-checked.
            SetDistrict();
        }
        /// <summary>
        /// Index 1 gates index 2, then SetRange continues.
        /// </summary>
        private void SetDistrict()
        {
            var prevSearchAddressElement = SearchAddressList[1];
            var currentSearchAddressElement = SearchAddressList[2];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetRange();
        }
        /// <summary>
        /// Index 2 gates index 3, then SetCompart continues.
        /// </summary>
        private void SetRange()
        {
            var prevSearchAddressElement = SearchAddressList[2];
            var currentSearchAddressElement = SearchAddressList[3];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetCompart();
        }
        /// <summary>
        /// Index 3 gates index 4, then the LP last step runs.
        /// </summary>
        private void SetCompart()
        {
            var prevSearchAddressElement = SearchAddressList[3];
            var currentSearchAddressElement = SearchAddressList[4];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetSubarea();
        }
        /// <summary>
        /// The last level in each chain also decides the search button's visibility.
        /// </summary>
        private void SetSubarea()
        {
            // Index 4 gates index 5, and the same test gives the offline button state.
            var prevSearchAddressElement = SearchAddressList[4];
            var currentSearchAddressElement = SearchAddressList[5];

            var searchButtonVisible = prevSearchAddressElement.Text != "";

            currentSearchAddressElement.IsEnabled = searchButtonVisible;

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            // Offline, search needs the compartment level filled; online, a value in the second
            // level is enough.
            if (_isOffline)
            {
                SearchButtonVisible = searchButtonVisible;
            }
            else
            {
                // Online, the text of level 1 alone decides, whatever the later levels hold.
                var secondSearchAddressElement = SearchAddressList[1];
                SearchButtonVisible = secondSearchAddressElement.Text != "";
            }
        }

        /// <summary>
        /// The L98 chain starts the same way, with index 0 gating index 1.
        /// </summary>
        private void SetDistrictMg()
        {
            var prevSearchAddressElement = SearchAddressList[0];
            var currentSearchAddressElement = SearchAddressList[1];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetRangeMg();
        }
        /// <summary>
        /// Index 1 gates index 2, then SetCategMg continues.
        /// </summary>
        private void SetRangeMg()
        {
            var prevSearchAddressElement = SearchAddressList[1];
            var currentSearchAddressElement = SearchAddressList[2];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetCategMg();
        }
        /// <summary>
        /// Index 2 gates index 3, then SetCompartMg continues.
        /// </summary>
        private void SetCategMg()
        {
            var prevSearchAddressElement = SearchAddressList[2];
            var currentSearchAddressElement = SearchAddressList[3];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetCompartMg();
        }
        /// <summary>
        /// Index 3 gates index 4, then the last L98 step runs.
        /// </summary>
        private void SetCompartMg()
        {
            var prevSearchAddressElement = SearchAddressList[3];
            var currentSearchAddressElement = SearchAddressList[4];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetSubareaMg();
        }
        /// <summary>
        /// In the last L98 step, index 4 gates index 5, and the button follows index 4 whether
        /// offline or not.
        /// </summary>
        private void SetSubareaMg()
        {
            var prevSearchAddressElement = SearchAddressList[4];
            var currentSearchAddressElement = SearchAddressList[5];

            var searchButtonVisible = prevSearchAddressElement.Text != "";

            currentSearchAddressElement.IsEnabled = searchButtonVisible;

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SearchButtonVisible = searchButtonVisible;
        }

        /// <summary>
        /// The LNP chain starts with index 0 gating index 1.
        /// </summary>
        private void SetDistrictOw()
        {
            var prevSearchAddressElement = SearchAddressList[0];
            var currentSearchAddressElement = SearchAddressList[1];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetMunicip();
        }
        /// <summary>
        /// Index 1 gates index 2, then SetDistrictEw continues.
        /// </summary>
        private void SetMunicip()
        {
            var prevSearchAddressElement = SearchAddressList[1];
            var currentSearchAddressElement = SearchAddressList[2];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetDistrictEw();
        }
        /// <summary>
        /// Index 2 gates index 3, then SetCategOw continues.
        /// </summary>
        private void SetDistrictEw()
        {
            var prevSearchAddressElement = SearchAddressList[2];
            var currentSearchAddressElement = SearchAddressList[3];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetCategOw();
        }
        /// <summary>
        /// Index 3 gates index 4, then SetCompartOw continues.
        /// </summary>
        private void SetCategOw()
        {
            var prevSearchAddressElement = SearchAddressList[3];
            var currentSearchAddressElement = SearchAddressList[4];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetCompartOw();
        }
        /// <summary>
        /// Index 4 gates index 5, then the last LNP step runs.
        /// </summary>
        private void SetCompartOw()
        {
            var prevSearchAddressElement = SearchAddressList[4];
            var currentSearchAddressElement = SearchAddressList[5];
            currentSearchAddressElement.IsEnabled = prevSearchAddressElement.Text != "";

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SetSubareaOw();
        }
        /// <summary>
        /// In the last LNP step, index 5 gates index 6 and sets the button from index 5, with no
        /// offline distinction.
        /// </summary>
        private void SetSubareaOw()
        {
            var prevSearchAddressElement = SearchAddressList[5];
            var currentSearchAddressElement = SearchAddressList[6];

            var searchButtonVisible = prevSearchAddressElement.Text != "";

            currentSearchAddressElement.IsEnabled = searchButtonVisible;

            if (!currentSearchAddressElement.IsEnabled || prevSearchAddressElement.Text != prevSearchAddressElement.OldText)
            {
                currentSearchAddressElement.Text = "";
                currentSearchAddressElement.OldText = "";
            }

            SearchButtonVisible = searchButtonVisible;
        }

        /// <summary>
        /// Each L98 lookup filters on the levels above its target: district uses filter level 0,
        /// range 1, category 2 and compartment 3. The string arguments are field names handed to
        /// GetDataForL98; only the category lookup passes a non-empty third one.
        /// </summary>
        private async Task<List<SearchListItemModel>> GetForestDistrict98(List<string> addressList)
        {
            var uriCondition = GetAddressForL98Search(addressList, 0);
            var list = await _searchService.GetDataForL98(uriCondition,"forest_district_cd", "");
            // ToList gives the caller a List it can count and index into.
            return list.ToList();
        }
        private async Task<List<SearchListItemModel>> GetForestRange98(List<string> addressList)
        {
            var uriCondition = GetAddressForL98Search(addressList, 1);
            var list = await _searchService.GetDataForL98(uriCondition, "forest_range_cd", "");
            return list.ToList();
        }
        private async Task<List<SearchListItemModel>> GetCategory98(List<string> addressList)
        {
            var uriCondition = GetAddressForL98Search(addressList, 2);
            var list = await _searchService.GetDataForL98(uriCondition,"owner_cat_nr", "owner_cat_name");
            return list.ToList();
        }
        private async Task<List<SearchListItemModel>> GetCompartment98(List<string> addressList)
        {
            var uriCondition = GetAddressForL98Search(addressList, 3);
            var list = await _searchService.GetDataForL98(uriCondition,"compartment_cd", "");
            return list.ToList();
        }

        /// <summary>
        /// Doubles single quotes so a value cannot end the quoted literal in the filter condition;
        /// null stays null.
        /// </summary>
        internal static string EscapeConditionValue(string value)
        {
            // Example: a'b becomes a''b.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Builds the filter for the level being looked up: level n includes the first n+1 chosen
        /// parts joined with "+and+". Example: level 1 gives
        /// inspectorate_cd='a'+and+forest_district_cd='b'.
        /// </summary>
        internal static string GetAddressForL98Search(List<string> addressList, int level)
        {
            // addressList needs at least level + 1 entries for levels up to 5, and shorter lists
            // throw ArgumentOutOfRangeException. Levels above 5 give the same six-part filter as
            // 5, and negative levels give the one-part filter.
            var uriCondition = "";
            // The first level's text is always compared with inspectorate_cd.
            uriCondition += "inspectorate_cd='" + EscapeConditionValue(addressList[0]) + "'";
            if (level >= 1)
            {
                uriCondition += "+and+forest_district_cd='" + EscapeConditionValue(addressList[1]) + "'";
                if (level >= 2)
                {
                    uriCondition += "+and+forest_range_cd='" + EscapeConditionValue(addressList[2]) + "'";
                    if (level >= 3)
                    {
                        uriCondition += "+and+owner_cat_nr='" + EscapeConditionValue(addressList[3]) + "'";
                        if (level >= 4)
                        {
                            uriCondition += "+and+compartment_cd='" + EscapeConditionValue(addressList[4]) + "'";
                            if (level >= 5)
                            {
                                uriCondition += "+and+subarea_cd='" + EscapeConditionValue(addressList[5]) + "'";
                            }
                        }
                    }
                }
            }

            return uriCondition;
        }

        /// <summary>
        /// In the LNP lookups, community uses filter level 2 (the first three levels), category 3
        /// and compartment 4, so each filters on every level above its target.
        /// </summary>
        private async Task<List<SearchListItemModel>> GetCommunity(List<string> addressList)
        {
            var uriCondition = GetAddressForLNPSearch(addressList, 2);
            var list = await _searchService.GetDataForLNP(uriCondition, "community_cd", "community_name");
            return list.ToList();
        }
        private async Task<List<SearchListItemModel>> GetCategoryLNP(List<string> addressList)
        {
            var uriCondition = GetAddressForLNPSearch(addressList, 3);
            var list = await _searchService.GetDataForLNP(uriCondition, "owner_cat_nr", "owner_cat_name");
            return list.ToList();
        }
        private async Task<List<SearchListItemModel>> GetCompartmentLNP(List<string> addressList)
        {
            var uriCondition = GetAddressForLNPSearch(addressList, 4);
            var list = await _searchService.GetDataForLNP(uriCondition, "compartment_cd", "");
            return list.ToList();
        }

        /// <summary>
        /// The first three LNP parts are always included, so level values below 3 produce the same
        /// three-part condition that GetCommunity relies on.
        /// </summary>
        internal static string GetAddressForLNPSearch(List<string> addressList, int level)
        {
            // addressList needs at least three entries, and level + 1 entries for levels 3 to 6;
            // levels above 6 give the same seven-part filter as 6.
            var uriCondition = "";
            uriCondition += "country_ltr='" + EscapeConditionValue(addressList[0]) + "'";
            uriCondition += "+and+district_cd='" + EscapeConditionValue(addressList[1]) + "'";
            uriCondition += "+and+municipality_cd='" + EscapeConditionValue(addressList[2]) + "'";
            if (level >= 3)
            {
                uriCondition += "+and+community_cd='" + EscapeConditionValue(addressList[3]) + "'";
                if (level >= 4)
                {
                    uriCondition += "+and+owner_cat_nr='" + EscapeConditionValue(addressList[4]) + "'";
                    if (level >= 5)
                    {
                        uriCondition += "+and+compartment_cd='" + EscapeConditionValue(addressList[5]) + "'";
                        if (level >= 6)
                        {
                            uriCondition += "+and+subarea_cd='" + EscapeConditionValue(addressList[6]) + "'";
                        }
                    }
                }
            }

            return uriCondition;
        }
    }
}
