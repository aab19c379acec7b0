/*
 * Represents a message as a row for SQLite and notifies bindings when its text, its formatted
 * variants or its seen flag change. Id, MessageId, MessageText, MessageTextEn, Date and AppVersion
 * are columns. The four formatted variants and MessageSeen are marked Ignore, so they are never
 * stored and must be set again after each load. Only the properties with backing fields raise
 * PropertyChanged. MessageId, Date and AppVersion change without notifying.
 */
using SQLite;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// Message model.
    /// </summary>
    public class BelmetecMessage : INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// Starts as null, unlike the formatted variants, so a message that was never assigned text
        /// binds as null rather than empty.
        /// </summary>
        private string _messageText;
        private string _messageTextEn;
        private bool _messageSeen;
        /// <summary>
        /// The formatted variants start as empty strings. A row read back from the table therefore
        /// shows empty text for them until code assigns them.
        /// </summary>
        private string _messageTextFormatted1 = string.Empty;
        private string _messageTextFormatted2 = string.Empty;
        private string _messageTextFormatted3 = string.Empty;
        private string _messageTextFormatted4 = string.Empty;

        #endregion

        #region Database Properties

        /// <summary>
        /// SQLite assigns this on insert, and it is separate from MessageId.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Message Id.
        /// </summary>
        public int MessageId { get; set; }

        /// <summary>
        /// Message text.
        /// </summary>
        public string MessageText
        {
            get => _messageText;
            set
            {
                // There is no equality check, so assigning the same text still raises
                // PropertyChanged for "MessageText", whose name comes from CallerMemberName.
                _messageText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Message translated text.
        /// </summary>
        public string MessageTextEn
        {
            get => _messageTextEn;
            set
            {
                _messageTextEn = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Message first variant translated text.
        /// </summary>
        [Ignore]
        public string MessageTextFormatted1
        {
            get => _messageTextFormatted1;
            set
            {
                _messageTextFormatted1 = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Message second variant translated text.
        /// </summary>
        [Ignore]
        public string MessageTextFormatted2
        {
            get => _messageTextFormatted2;
            set
            {
                _messageTextFormatted2 = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Message third variant translated text.
        /// </summary>
        [Ignore]
        public string MessageTextFormatted3
        {
            get => _messageTextFormatted3;
            set
            {
                _messageTextFormatted3 = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Message fourth variant translated text.
        /// </summary>
        [Ignore]
        public string MessageTextFormatted4
        {
            get => _messageTextFormatted4;
            set
            {
                _messageTextFormatted4 = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if message was already seen.
        /// </summary>
        [Ignore]
        public bool MessageSeen
        {
            // This flag is not stored, so every message loaded from the table starts as unseen
            // (false).
            get => _messageSeen;
            set
            {
                _messageSeen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Message timestamp.
        /// </summary>
        public string Date { get; set; }

        /// <summary>
        /// Indicates in which app version message was part.
        /// </summary>
        public string AppVersion { get; set; }

        #endregion

        #region EventHandler

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the null-conditional makes this a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
