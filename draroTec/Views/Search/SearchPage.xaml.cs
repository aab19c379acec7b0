/*
 * Page whose constructor hands its navigation and search inputs to the shared search view model in
 * App.Locator, then binds to that same view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Search
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : ContentPage
    {
        public SearchPage(
                bool isOffline,
                System.Collections.Generic.List<string> addressList,
                Model.Search.ForestType forestType,
                string searchAddressTitleSelectedItem
                )
        {
            InitializeComponent();
            App.Locator.Search.Navigation = Navigation;
            App.Locator.Search.SetSearchedArodesList(isOffline, addressList, forestType, searchAddressTitleSelectedItem);
            // Set last, so bindings first read the view model after its list is already prepared.
            BindingContext = App.Locator.Search;
        }
    }
}
