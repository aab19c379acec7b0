/*
 * Describes one imported vector file (shapefile, KML or GPX) stored as an SQLite row with its
 * name, file path, visibility, label column and a packed colour string, while layers, selection
 * and colour objects exist only at runtime. The file type is inferred from the name. The colour is
 * persisted as text that the ShpColor getter rebuilds from ShpColorAsColor and the colour-picker
 * positions, and that its setter splits back into them. Visible and ColumnForLabel fire their own
 * events on a real change, and reading FileNotExists can switch a missing shapefile off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.UI.Forms.Extensions;
using draroTec.Resources.Localization;
using draroTec.ViewModel.Shapefile;
using SQLite;

namespace draroTec.Model.Shapefile
{
    public class BelmetecShp : INotifyPropertyChanged
    {
        private bool _visible;
        private bool _selected;
        private string _name;
        private string _columnForLabel;
        private string _shpColor;
        private Color? _shpColorAsColor;

        public event EventHandler VisibleChanged;
        public event EventHandler ColumnForLabelChanged;


        [PrimaryKey, AutoIncrement]
        public int ShpId { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(RequiredFilled));
                OnPropertyChanged(nameof(ShpSwitchDescription));
                OnPropertyChanged(nameof(NameWithExtension));
            }
        }

        /// <summary>
        /// Shapefile names get ".shp" appended; KML and GPX names are returned unchanged.
        /// </summary>
        [Ignore] public string NameWithExtension => FileType == FileTypes.Shp ? Name + ".shp" : Name;

        [Ignore] public FileTypes FileType
        {
            get
            {
                // Matches a substring anywhere in Name, checking KML first and then GPX; anything
                // else counts as a shapefile, so "routes.gpx" is Gpx and "roads" is Shp. Name must
                // not be null here.
                if (Name.Contains(".kml"))
                    return FileTypes.Kml;
                if (Name.Contains(".gpx"))
                    return FileTypes.Gpx;
                return FileTypes.Shp;
            }
            
        }

        [Ignore] public bool RequiredFilled => !string.IsNullOrEmpty(Name);

        public string ColumnForLabel
        {
            get => _columnForLabel;
            set
            {
                // Null and the localized no-label entry both normalize to an empty string before
                // comparing, so switching from an empty value to the no-label entry is no change
                // and returns early.
                var isChanged = _columnForLabel != (value != null && !value.Equals(AppResources.NoLabel) ? value : string.Empty);
                if (!isChanged) return; 
                if (value != null && !value.Equals(AppResources.NoLabel))
                    _columnForLabel = value;
                else
                    _columnForLabel = string.Empty;

                // Fires only after the stored value has actually changed.
                ColumnForLabelChanged?.Invoke(this, EventArgs.Empty);

                OnPropertyChanged(nameof(ColumnForLabel));
            }
        }


        [Ignore] public string ShpSwitchDescription => AppResources.MenuSwitch + " " + Name;

        [Ignore] public ILayer Layer { get; set; }

        [Ignore] public ILayer LabelLayer { get; set; }

        [Ignore] public IList<string> ColumnsForLabels
        {
            get => _columnsForLabels;
            set
            {
                _columnsForLabels = value;
                OnPropertyChanged(nameof(ColumnsForLabels));
            }
        }

        public string ShpColor
        {
            get
            {
                // Rebuilt on every read from the colour and the picker positions, joined as hex
                // colour, X and Y with '|', so the string the setter stored is replaced.
                _shpColor = (ShpColorAsColor != null ? ShpColorAsColor.ToForms().ToHex() : Xamarin.Forms.Color.Red.ToHex())  +
                            "|" + PositionXInColorPicker + "|" + PositionYInColorPicker;
                return _shpColor;
            }
            set
            {
                _shpColor = value;
                if (string.IsNullOrEmpty(_shpColor)) return;
                // For "#FFFF0000|12.5|40" the colour comes from the first part and X 12.5 and Y 40
                // from the others; a bare "#FFFF0000" sets only the colour and leaves the
                // positions as they were.
                var entries = _shpColor.Split('|');
                if (entries.Length < 1) return;
                ShpColorAsColor = Xamarin.Forms.Color.FromHex(entries[0]).ToMapsui();
                if (entries.Length > 2)
                {
                    // Parsed with the current culture; this throws if a part is not a number.
                    PositionXInColorPicker = double.Parse(entries[1]);
                    PositionYInColorPicker = double.Parse(entries[2]);
                }
               
            }
        }

        [Ignore]
        public Color ShpColorAsColor
        {
            // Falls back to red while no colour has been set.
            get => _shpColorAsColor ?? Color.Red;
            set
            {
                _shpColorAsColor = value;
                // Only the Xamarin.Forms form of the colour is announced.
                OnPropertyChanged(nameof(ShpColorAsXamarinFormsColor));
            }
        }

        [Ignore]
        public Xamarin.Forms.Color ShpColorAsXamarinFormsColor => ShpColorAsColor == null
            ? Xamarin.Forms.Color.Red
            : ShpColorAsColor.ToForms();

        [Ignore]
        public double PositionXInColorPicker { get; set; }

        [Ignore]
        public double PositionYInColorPicker { get; set; }

        private IList<string> _columnsForLabels = new List<string>();

        public string Filename { get; set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(Visible));
            }
        }

        [Ignore]
        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }


        [Ignore]
        public bool FileNotExists
        {
            get
            {
                if (FileType != FileTypes.Shp) return false;
                // Only shapefiles are checked on disk; KML and GPX entries always report false.
                var fileNotExists = !File.Exists(Filename);
                // Reading this property has a side effect: a missing file hides the layer, which
                // fires VisibleChanged if the layer was visible.
                if (fileNotExists) Visible = false;
                return fileNotExists;
            }
        }

        [Ignore]
        public bool IsShpFile => FileType == FileTypes.Shp;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
