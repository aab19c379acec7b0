using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using NetTopologySuite.Geometries;
using SQLite;
using Color = Mapsui.Styles.Color;

namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// Route model.
    /// </summary>
    public class BelmetecRoute : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when route visibility changed.
        /// </summary>
        public event EventHandler VisibleChanged;

        /// <summary>
        /// Event raised when route photo selection changed.
        /// </summary>
        public event EventHandler PhotoSelectionChanged;

        #region Private Fields

        private IList<BelmetecRoutePhoto> _photos = new List<BelmetecRoutePhoto>();
        private string _name;
        private bool _visible;
        private bool _selected;
        private Color _routeColorAsColor = Color.Red;

        #endregion

        #region Database Properties

        [PrimaryKey, AutoIncrement]
        public int RouteId { get; set; }

        /// <summary>
        /// Route name.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RequiredFilled));
                OnPropertyChanged(nameof(RouteSwitchDescription));
            }
        }

        /// <summary>
        /// Route description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Route timestamp, "dd-MM-yyyy HH:mm".
        /// </summary>
        public string TimeStamp { get; set; }

        /// <summary>
        /// Recording time, "HH:mm:ss".
        /// </summary>
        public string Duration { get; set; }

        /// <summary>
        /// Indicates if route is visible.
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                // As for points: only a real change is announced, VisibleChanged before
                // PropertyChanged.
                if (_visible != value)
                {
                    _visible = value;
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stored form of LinePoints: "x y" pairs joined with ';', in invariant culture.
        /// </summary>
        public string LinePointsText
        {
            // A copy is read, so a point added while a save reads this does not break it.
            get => string.Join(";", LinePoints.ToArray().Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.X, p.Y)));
            set => LinePoints = (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(' ')).Select(p => new Coordinate(
                    double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture))).ToList();
        }

        /// <summary>
        /// Stored form of the colour, as BelmetecShp.ShpColor: hex, then picker X and Y, separated
        /// by '|', e.g. "#FFFF0000|120|45". The positions are written in invariant culture.
        /// </summary>
        public string RouteColor
        {
            get => RouteColorAsXamarinFormsColor.ToHex() + "|" +
                   string.Format(CultureInfo.InvariantCulture, "{0}|{1}", PositionXInColorPicker, PositionYInColorPicker);
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                var entries = value.Split('|');
                var color = Xamarin.Forms.Color.FromHex(entries[0]);
                RouteColorAsColor = new Color(ToByte(color.R), ToByte(color.G), ToByte(color.B), ToByte(color.A));
                if (entries.Length > 2)
                {
                    PositionXInColorPicker = double.Parse(entries[1], CultureInfo.InvariantCulture);
                    PositionYInColorPicker = double.Parse(entries[2], CultureInfo.InvariantCulture);
                }
            }
        }

        #endregion

        #region Other Properties

        /// <summary>
        /// Route vertices in EPSG:3857 metres.
        /// </summary>
        [Ignore]
        public List<Coordinate> LinePoints { get; set; } = new List<Coordinate>();

        /// <summary>
        /// Route length, e.g. "457 m" below 1 km, "1.23 km" from 1 km up.
        /// </summary>
        [Ignore]
        public string Length
        {
            get
            {
                var km = App.Locator.Map.MapMeasureViewModel.CalculateDistance(LinePoints);
                return km < 1 ? Math.Round(km * 1000) + " m" : Math.Round(km, 2) + " km";
            }
        }

        /// <summary>
        /// Route colour on the map; red until one is chosen.
        /// </summary>
        [Ignore]
        public Color RouteColorAsColor
        {
            get => _routeColorAsColor;
            set
            {
                _routeColorAsColor = value;
                OnPropertyChanged(nameof(RouteColorAsXamarinFormsColor));
            }
        }

        [Ignore]
        public Xamarin.Forms.Color RouteColorAsXamarinFormsColor =>
            Xamarin.Forms.Color.FromRgba(RouteColorAsColor.R, RouteColorAsColor.G, RouteColorAsColor.B, RouteColorAsColor.A);

        /// <summary>
        /// Not a column of its own; it is persisted inside RouteColor.
        /// </summary>
        [Ignore]
        public double PositionXInColorPicker { get; set; }

        [Ignore]
        public double PositionYInColorPicker { get; set; }

        /// <summary>
        /// Route photos.
        /// </summary>
        [Ignore]
        public IList<BelmetecRoutePhoto> Photos
        {
            get => _photos;
            set
            {
                _photos = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasPhotos));
            }
        }

        [Ignore]
        public bool HasPhotos => Photos.Count > 0;

        [Ignore]
        public bool IsAnyPhotoSelected => Photos.Any(x => x.Selected);

        [Ignore]
        public bool IsDescriptionVisible => !string.IsNullOrEmpty(Description);

        [Ignore]
        public string RouteSwitchDescription => Resources.Localization.AppResources.MenuSwitch + " " + Name;

        /// <summary>
        /// Indicates if route is selected.
        /// </summary>
        [Ignore]
        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Indicates if route is having required fields. Currently name is only required field.
        /// </summary>
        [Ignore] public bool RequiredFilled => !string.IsNullOrEmpty(Name);

        #endregion

        #region EventHandler

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Triggers state (selected/unselected) change event for the route's photos.
        /// </summary>
        public void OnPhotoSelectionChanged()
        {
            PhotoSelectionChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(IsAnyPhotoSelected));
        }

        private static int ToByte(double channel) => (int)Math.Round(channel * 255);
    }
}
