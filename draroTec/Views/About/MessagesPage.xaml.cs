using System;
using System.Linq;
using draroTec.Resources.Localization;
using draroTec.Services;
using draroTec.Views.Popups;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.About
{
    /// <summary>
    /// The server's messages, with their links, which open in the browser.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagesPage : ContentPage
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        public MessagesPage()
        {
            InitializeComponent();
            BindingContext = App.Locator.Help;
            var culture = AppResources.Culture.TwoLetterISOLanguageName;
            MessagesView.ItemsSource = App.Locator.Map.Messages.Select(x => PopupMessagesPage.FormatMessage(x, culture)).ToList();
        }

        /// <summary>
        /// The listed messages count as seen, as the popup counts each one shown.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                foreach (var message in App.Locator.Map.Messages.Where(x => !x.MessageSeen))
                {
                    message.MessageSeen = true;
                    await App.Database.SaveMessageAsync(message);
                }
                App.Locator.Map.ChangeMessagesCountProperty();
            }
            catch (Exception e)
            {
                await Logger.Error(e);
            }
        }
    }
}
