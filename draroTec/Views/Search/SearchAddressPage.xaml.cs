/*
 * Page that points a shared search-address view model at its own navigation, fills that model's
 * list for the given forest type and offline flag, binds to it, and hides its search button when
 * leaving.
 */
using draroTec.Model.Search;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Search
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchAddressPage 
    {
        public SearchAddressPage(ForestType forestType, bool isOffline)
        {
            InitializeComponent();
            // The view model comes from App.Locator, so each new page replaces its Navigation with
            // its own.
            App.Locator.SearchAddress.Navigation = Navigation;
            App.Locator.SearchAddress.SetSearchAddressList(forestType, isOffline);
            BindingContext = App.Locator.SearchAddress;
        }

        protected override void OnDisappearing()
        {
            // The flag is cleared on the shared view model itself, so it stays false after this
            // page is gone.
            App.Locator.SearchAddress.SearchButtonVisible = false;
            base.OnDisappearing();
        }
    }
}
