/*
 * Lists the instructions, bound to the help view model shared through App.Locator, as HelpPage is.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.About
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InstructionsPage : ContentPage
    {
        public InstructionsPage()
        {
            InitializeComponent();
            BindingContext = App.Locator.Help;
        }
    }
}
