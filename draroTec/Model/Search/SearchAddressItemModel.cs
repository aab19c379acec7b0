/*
 * Holds one entry of the address search list, with a title, text, enabled flag and a page to open,
 * and raises PropertyChanged so bindings refresh when these change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using draroTec.Resources.Localization;
using Xamarin.Forms;

namespace draroTec.Model.Search
{
    public class SearchAddressItemModel : INotifyPropertyChanged
    {
        private string _title;
        private string _text;
        private bool _isEnabled;

        public string Title
        {
            get => _title;
            set
            {
                // These setters notify on every assignment, even when the value is unchanged.
                _title = value;
                OnPropertyChanged(nameof(Title));
                // ExpandDescription is built from Title, so it is re-announced whenever Title
                // changes.
                OnPropertyChanged(nameof(ExpandDescription));
            }
        }

        /// <summary>
        /// Plain auto-property: changing it raises no notification.
        /// </summary>
        public string OldText { get; set; }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public string ExpandDescription => AppResources.Expand + " " + Title;
        /// <summary>
        /// Plain auto-property; assigning a page raises no notification.
        /// </summary>
        public Page NavigationPage { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
