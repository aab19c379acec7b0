/*
 * Shows a XAML-compiled page whose bindings read from the view model in App.Locator.SearchInitial,
 * set after building its controls.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Search
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressObjectsPage : ContentPage
    {
        public AddressObjectsPage()
        {
            InitializeComponent();
            BindingContext = App.Locator.SearchInitial;
        }
    }
}
