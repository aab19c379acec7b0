// Stand-in for Rg.Plugins.Popup: the popup stack that the host shows on top of the current page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    /// <summary>
    /// Keeps the open popups, the last one on top. Changes run on the main thread; pushing raises the page's
    /// Appearing, popping its Disappearing and then Popped. The host shows the pages without animation.
    /// </summary>
    public sealed class PopupNavigation
    {
        private readonly List<PopupPage> _popupStack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public event EventHandler<PopupNavigationEventArgs> Popped;

        /// <summary>
        /// The open popups, bottom first; the host draws them in this order over the page.
        /// </summary>
        public IReadOnlyList<PopupPage> PopupStack => _popupStack.ToArray();

        public Task PushAsync(PopupPage page, bool animate = true) => Device.InvokeOnMainThreadAsync(() =>
        {
            _popupStack.Add(page);
            page.SendAppearing();
        });

        /// <summary>
        /// Closes the topmost popup; throws when none is open.
        /// </summary>
        public Task PopAsync(bool animate = true) => Device.InvokeOnMainThreadAsync(() =>
        {
            if (_popupStack.Count == 0)
                throw new InvalidOperationException("No popup page to pop.");
            var page = _popupStack[_popupStack.Count - 1];
            _popupStack.RemoveAt(_popupStack.Count - 1);
            page.SendDisappearing();
            Popped?.Invoke(this, new PopupNavigationEventArgs(page));
        });
    }
}

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page) => Page = page;

        public PopupPage Page { get; }
    }
}
