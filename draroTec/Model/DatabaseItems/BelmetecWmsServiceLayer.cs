using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using draroTec.Resources.Localization;
using SQLite;
using Xamarin.Forms;

namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// WMS service layer model.
    /// </summary>
    public class BelmetecWmsServiceLayer : INotifyPropertyChanged
    {
        private bool _connected;

        [PrimaryKey, AutoIncrement]
        public int LayerId { get; set; }

        /// <summary>
        /// The owning service.
        /// </summary>
        public int WmsId { get; set; }

        /// <summary>
        /// Layer title shown in the list.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Layer name sent in the WMS requests.
        /// </summary>
        public string InnerName { get; set; }

        /// <summary>
        /// Legend image address from the capabilities; may be empty.
        /// </summary>
        public string LegendUrl { get; set; }

        /// <summary>
        /// Indicates if the layer is shown on the map.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            set
            {
                if (_connected == value) return;
                _connected = value;
                OnPropertyChanged();
            }
        }

        [Ignore]
        public ImageSource LegendImageSource => string.IsNullOrEmpty(LegendUrl) ? null : ImageSource.FromUri(Services.ServerSetting.Redirect(new Uri(LegendUrl)));

        [Ignore]
        public string LegendImageDescription => Name;

        [Ignore]
        public string WmsSwitchDescription => AppResources.MenuSwitch + " " + Name;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
