using draroTec.ViewModel.StandDescription;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StandDescriptionPage 
    {
    }
}
