/*
 * Flyout menu page bound to the shared master-menu view model, which, on each appearance, marks
 * the offline menu item according to the map's offline state.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using draroTec.Views;
namespace draroTec.Views.MasterMenu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterMenuPage : FlyoutPage
    {
        public MasterMenuPage()
        {
            InitializeComponent();

            // On iOS the swipe gesture cannot open the flyout.
            if (Device.RuntimePlatform == Device.iOS)
                this.IsGestureEnabled = false;

            // Popover shows the flyout over the detail page instead of beside it.
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
            BindingContext = App.Locator.MasterMenu;
        }

        protected override void OnAppearing()
        {
            App.Locator.MasterMenu.SetOfflineMenuItemSelection(App.Locator.Map.IsOffline);

            base.OnAppearing();
        }
    }
}
