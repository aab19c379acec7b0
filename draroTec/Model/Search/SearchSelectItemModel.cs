/*
 * Holds one selectable search entry that pairs display text with a ForestType, notifying bindings
 * when the text or the enabled state changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using draroTec.Resources.Localization;

namespace draroTec.Model.Search
{
    public class SearchSelectItemModel : INotifyPropertyChanged
    {
        private string _text;
        private bool _isEnabled;

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                OnPropertyChanged(nameof(Text));
                // ExpandDescription depends on Text, so it is announced too.
                OnPropertyChanged(nameof(ExpandDescription));
            }
        }
        
        /// <summary>
        /// Plain auto-property, so changing it raises no notification.
        /// </summary>
        public ForestType ForestType { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Notifies on every assignment without comparing against the old value.
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public string ExpandDescription => AppResources.Expand + " " + Text;
        
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
