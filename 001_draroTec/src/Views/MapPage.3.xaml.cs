using draroTec.Services;
using Xamarin.Forms;

namespace draroTec.Views
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class MapPage : ContentPage
    {
        /// <summary>
        /// Resolved once per type via DependencyService, so the logging and message services must
        /// be registered before MapPage is first touched.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog("D:\\draroTec\\draroTec\\Views\\MapPage.xaml.cs");
        private static readonly IMessageService MessageService = DependencyService.Get<IMessageService>();
        private static readonly IFontService FontService = DependencyService.Get<IFontService>();
    }

    /// <summary>
    /// Pairs a tutorial slide's background image with its text.
    /// </summary>
    public class TutorialItem
    {
        public string BackgroundImage { get; set; }

        public string TutorialText { get; set; }
    }
}
