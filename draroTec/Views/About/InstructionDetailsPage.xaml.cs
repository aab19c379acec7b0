/*
 * Builds the instruction details page from its XAML alone and sets no binding context itself.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.About
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InstructionDetailsPage : ContentPage
    {
        public InstructionDetailsPage()
        {
            InitializeComponent();
        }
    }
}
