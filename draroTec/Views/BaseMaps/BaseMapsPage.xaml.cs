using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.BaseMaps
{
    /// <summary>
    /// The list of base maps; picking one sets it on the map (BaseMapsViewModel.ListViewItemSelected).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseMapsPage : ContentPage
    {
        public BaseMapsPage()
        {
            InitializeComponent();
            BindingContext = App.Locator.BaseMaps;
        }
    }
}
