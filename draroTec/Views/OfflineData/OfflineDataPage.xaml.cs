using System;
using System.Threading.Tasks;
using draroTec.Resources.Localization;
using draroTec.Services;
using Mapsui;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.OfflineData
{
    /// <summary>
    /// The downloaded extents and inspectorate packages: shown on the map or not, their download
    /// progress, update, rename, delete and cancel, and adding new ones.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfflineDataPage : ContentPage
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        public OfflineDataPage()
        {
            InitializeComponent();
            BindingContext = App.Locator.OfflineData;
        }

        /// <summary>
        /// The extent the user framed on the map, under the name given to it.
        /// </summary>
        public Task DownloadExtent(MRect extent, string name)
        {
            App.Locator.OfflineData.DownloadExtent(extent, name);
            return Task.CompletedTask;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                await App.Locator.OfflineData.CheckForUpdates();
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert(AppResources.Question, AppResources.DeleteDataQuestion, AppResources.Yes, AppResources.No))
                App.Locator.OfflineData.DeleteData.Execute(((BindableObject) sender).BindingContext);
        }
    }
}
