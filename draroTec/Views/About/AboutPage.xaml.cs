/*
 * Shows the about page and fills the version label with the localized "Version" caption followed
 * by the installed version from the platform service.
 */
using draroTec.Interfaces;
using draroTec.Resources.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.About
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            VersionLabel.Text = $"{AppResources.Version} {DependencyService.Get<IAppVersion>().GetInstalledVersion()}";
        }
    }
}
