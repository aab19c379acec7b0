// Stand-in for Rg.Plugins.Popup: a page shown over the current page while it is on PopupNavigation's stack.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>
    /// A ContentPage that PopupNavigation shows over the app's pages.
    /// </summary>
    public class PopupPage : ContentPage
    {
        /// <summary>
        /// Whether a tap outside the popup's content closes it; the host has no such tap.
        /// </summary>
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    /// <summary>
    /// The app imports this namespace but calls none of its navigation extensions.
    /// </summary>
    internal static class NavigationExtensions
    {
    }
}
