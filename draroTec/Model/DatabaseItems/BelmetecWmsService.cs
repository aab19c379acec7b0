using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SQLite;

namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// WMS service model.
    /// </summary>
    public class BelmetecWmsService : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when the service is connected or disconnected.
        /// </summary>
        public event EventHandler ConnectedChanged;

        private string _name;
        private string _address;
        private bool _connected;
        private IList<BelmetecWmsServiceLayer> _layers = new List<BelmetecWmsServiceLayer>();

        [PrimaryKey, AutoIncrement]
        public int WmsId { get; set; }

        /// <summary>
        /// Service name.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RequiredFilled));
            }
        }

        /// <summary>
        /// Service address, without the WMS request parameters.
        /// </summary>
        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RequiredFilled));
            }
        }

        /// <summary>
        /// Position of the service in the list.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Indicates if the service is shown on the map.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            set
            {
                // ConnectedChanged fires only on a real change, before PropertyChanged.
                if (_connected == value) return;
                _connected = value;
                ConnectedChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if the service is switched as a whole instead of layer by layer.
        /// </summary>
        public bool IgnoreLayers { get; set; }

        /// <summary>
        /// Indicates if the service comes with the app; such a service cannot be edited or deleted.
        /// </summary>
        public bool IsServicePredefined { get; set; }

        /// <summary>
        /// Service layers, stored in their own table. Unless the service ignores its layers, a
        /// layer switched on or off makes the service connected while any layer is, and raises
        /// ConnectedChanged so the choice is saved.
        /// </summary>
        [Ignore]
        public IList<BelmetecWmsServiceLayer> Layers
        {
            get => _layers;
            set
            {
                _layers = value;
                foreach (var layer in value)
                    layer.PropertyChanged += (s, e) =>
                    {
                        if (IgnoreLayers) return;
                        _connected = _layers.Any(x => x.Connected);
                        ConnectedChanged?.Invoke(this, EventArgs.Empty);
                        OnPropertyChanged(nameof(Connected));
                    };
            }
        }

        /// <summary>
        /// WMS version from the capabilities, looked up on the first feature info request.
        /// </summary>
        [Ignore]
        public string Version { get; set; }

        /// <summary>
        /// Feature info formats from the capabilities; empty until they are looked up.
        /// </summary>
        [Ignore]
        public IList<string> FeatureInfoFormats { get; set; } = new List<string>();

        /// <summary>
        /// The address requests go to. No proxy address is known to the app, so it is the service
        /// address itself.
        /// </summary>
        [Ignore]
        public string AddressWithProxyIfNeeded => Address;

        /// <summary>
        /// Indicates if name and address, the required fields, are filled.
        /// </summary>
        [Ignore]
        public bool RequiredFilled => !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Address);

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
