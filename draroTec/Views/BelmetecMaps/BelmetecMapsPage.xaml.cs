/*
 * Loads the page's XAML, gives the locator's BelmetecMaps view model this page's navigation, then
 * binds the page to that view model.
 */
using draroTec.Behaviors;
using draroTec.Helpers;
using draroTec.Model.BelmetecMaps;
using draroTec.Resources.Localization;
using draroTec.Services.BelmetecMaps;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.BelmetecMaps
{
#pragma warning disable IDE0044 // Add readonly modifier
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BelmetecMapsPage : ContentPage
    {
        public BelmetecMapsPage()
        {
            InitializeComponent();
            // Passes this page's Navigation to the view model, so navigation it performs acts on
            // this page's stack.
            App.Locator.BelmetecMaps.Navigation = Navigation;
            // Bindings declared in the XAML resolve against this view model.
            BindingContext = App.Locator.BelmetecMaps;
        }
    }
#pragma warning restore IDE0044 // Add readonly modifier
}
