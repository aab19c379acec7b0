using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.About
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        public HelpPage()
        {
            InitializeComponent();
            // InstructionsTapped pushes on the shared view model's Navigation, so it gets this
            // page's.
            App.Locator.Help.Navigation = Navigation;
            BindingContext = App.Locator.Help;
        }
    }
}
