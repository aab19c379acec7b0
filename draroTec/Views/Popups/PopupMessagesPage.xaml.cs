/*
 * Shows a list of messages in a swipeable popup, with each message's text prepared for the current
 * culture before it is bound. The constructor runs FormatMessage on every message, which fills the
 * formatted fields on the same object and returns it. It then binds the list and hides swiping and
 * the indicator when there is only one message. When the shown item changes, that message is
 * marked seen and saved to the app database, and the map's message count is refreshed. Any
 * exception during formatting or binding shows the error label instead.
 */
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;
using draroTec.ViewModel;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupMessagesPage : PopupPage
    {
        public PopupMessagesPage(List<BelmetecMessage> messages, string currentCulture)
        {
            InitializeComponent();
            var messagesFormatted = new List<BelmetecMessage>();
            try
            {
                foreach (var m in messages)
                    messagesFormatted.Add(FormatMessage(m, currentCulture));
                MessagesView.ItemsSource = messagesFormatted;
                MessagesView.CurrentItemChanged += MessagesView_CurrentItemChanged;

                // Each message yields one entry, so this count matches the bound list; an empty
                // list falls through to the swipe-enabled branch.
                if (messages.Count == 1)
                {
                    MessagesView.IsSwipeEnabled = false;
                    IndicatorView.IsVisible = false;
                }
                else
                {
                    MessagesView.IsSwipeEnabled = true;
                    IndicatorView.IsVisible = true;
                }
            }
            catch (Exception)
            {
                // Reached, for example, when the culture's text field is null and Contains throws,
                // or when messages itself is null.
                ErrorLabel.IsVisible = true;
            }
        }

        /// <summary>
        /// Splits the message's text in the culture's language around its link into the parts the
        /// templates show: text before, link text, link address and text after; a message without
        /// a link keeps its whole text in the first part.
        /// </summary>
        public static BelmetecMessage FormatMessage(BelmetecMessage m, string currentCulture)
        {
            // Only the exact string "en" picks the English text; any other value, "en-US"
            // included, uses MessageText.
            var message = currentCulture == "en" ? m.MessageTextEn : m.MessageText;
            if (message.Contains("<a"))
            {
                var htmlMatches = Regex.Matches(message, "(<a.*?>.*?</a>)", RegexOptions.Singleline);
                var endIndex = 0;
                var htmlStartText = string.Empty;
                var htmlText = string.Empty;
                var htmlLink = string.Empty;

                foreach (Match match in htmlMatches)
                {
                    // All text before the last link, earlier links as their text, is kept.
                    htmlStartText = Regex.Replace(message.Substring(0, match.Index), "<.*?>", string.Empty);
                    endIndex = match.Index + match.Length;
                    // Takes the non-whitespace run after href=" up to a closing quote; with no
                    // href the link is an empty string.
                    htmlLink = Regex.Match(match.Value, "(?<=href=\\\")[\\S]+(?=\\\")").Value;
                    htmlText = Regex.Replace(match.Value, "<.*?>", string.Empty);
                }
                // Example: "Hi <a href="u">here</a> now" has its match at index 3 with length 20,
                // so the end text is " now" and the other parts are "Hi ", "here" and "u". If "<a"
                // appears but nothing matches, endIndex stays 0 and the whole message lands here.
                var htmlEndText = message.Substring(endIndex);

                m.MessageTextFormatted1 = htmlStartText;
                m.MessageTextFormatted2 = htmlText;
                m.MessageTextFormatted3 = htmlLink;
                m.MessageTextFormatted4 = htmlEndText;
            }
            else
            {
                m.MessageTextFormatted1 = message;
            }
            return m;
        }

        private async void MessagesView_CurrentItemChanged(object sender, CurrentItemChangedEventArgs e)
        {
            if (e.CurrentItem is BelmetecMessage currentMessage)
            {
                // The flag is set before saving so the stored row keeps it, and the count refresh
                // runs only after the save completes.
                currentMessage.MessageSeen = true;
                await App.Database.SaveMessageAsync(currentMessage);
                App.Locator.Map.ChangeMessagesCountProperty();
            }
        }
    }
}
