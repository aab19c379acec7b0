/*
 * Holds the bindable state of the map screen: tool toggles and their button images, overlay
 * positions, measurement and route labels, and unread messages. It also builds the commands the
 * buttons invoke, and most of them forward to one of thirteen sub-view-models created in the
 * constructor. Tool commands first await HideToolsPanel, which clears pending measurements and
 * switches every tool off, so a successful tool command leaves only its own tool on. GPS fixes
 * arrive through GpsServicePositionChanged, are filtered by accuracy and throttled per second, and
 * then feed the location layer, route recording and navigation according to IsLocation,
 * IsRouteRegistering and IsNavigating; the same three flags decide when GPS may be paused or
 * stopped. MapControl is not set by the constructor and must be assigned before any member that
 * touches map layers or the navigator runs.
 */
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Forms;
using draroTec.Services;
using draroTec.Services.BaseMaps;
using draroTec.Services.BelmetecMaps;
using draroTec.Services.Gps;
using draroTec.Services.SensorService;
using draroTec.Services.Wms;
using draroTec.Views.Popups;
using NetTopologySuite.Geometries;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using draroTec.Model;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using draroTec.Views.BelmetecMaps;
using draroTec.Views.PointsAndRoutes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Rectangle = Xamarin.Forms.Rectangle;

namespace draroTec.ViewModel.Map
{
    public class MapViewModel : BaseViewModel
    {
        #region DependencyInjection

        /// <summary>
        /// Resolved from DependencyService in the constructor rather than passed in; used only to
        /// show and cancel the route-registering notification under one fixed id.
        /// </summary>
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Set from the constructor argument; its PositionChanged event drives
        /// GpsServicePositionChanged, and GpsServiceStopListening, GpsPause and GpsResume control
        /// it.
        /// </summary>
        private readonly IGpsService _gpsService;

        #endregion DependencyInjection

        #region SubViewModels

        /// <summary>
        /// Each sub-view-model is created once in the constructor and exposed read-only; commands
        /// below reach most of their behaviour through these properties.
        /// </summary>
        public MapShpViewModel MapShpViewModel { get; }
        public MapNavigationViewModel MapNavigationViewModel { get; }
        public MapRouteViewModel MapRouteViewModel { get; }
        public MapWmsViewModel MapWmsViewModel { get; }
        public MapPointViewModel MapPointViewModel { get; }
        public MapOfflineViewModel MapOfflineViewModel { get; }
        public MapSearchViewModel MapSearchViewModel { get; }
        public MapMeasureViewModel MapMeasureViewModel { get; }
        public MapLocationViewModel MapLocationViewModel { get; }
        public MapStateViewModel MapStateViewModel { get; }
        public MapIdentifyShowCoordinatesViewModel MapIdentifyShowCoordinatesViewModel { get; }
        public MapCompassViewModel MapCompassViewModel { get; }
        public MapActivityIndicatorViewModel MapActivityIndicatorViewModel { get; }

        #endregion SubViewModels

        #region MapControl

        public INavigation Navigation;
        /// <summary>
        /// Names that IsLayerOnMap can match against to find the shapefile layer and its label
        /// layer.
        /// </summary>
        public const string ShpLayerName = "shp";
        public const string ShpLabelLayerName = "shplabel";
        /// <summary>
        /// Not assigned by the constructor. CurrentBasemap, CurrentBelmetecMap, AddLayerToMap,
        /// IsLayerOnMap, GetClosestResolutionLessThanCurrent and the GoNorthLongPress command all
        /// dereference it, so it must be set before any of them runs.
        /// </summary>
        public MapView MapControl;

        #endregion MapControl

        #region Buttons

        #region ToolsButton
        /// <summary>
        /// Static, so they are resolved once when the type is initialised and shared by every
        /// instance.
        /// </summary>
        private static readonly IMessageService MessageService = DependencyService.Get<IMessageService>();
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        /// <summary>
        /// Mirrors whichever tool was switched on last: each tool setter writes its own icon here
        /// on activation, and ResetToolsButtonImage restores the default or the navigation arrow on
        /// deactivation.
        /// </summary>
        private string _toolsButtonImage = "stand_description_off.png";
        public string ToolsButtonImage
        {
            get => _toolsButtonImage;
            set
            {
                _toolsButtonImage = value;
                OnPropertyChanged(nameof(ToolsButtonImage));
            }
        }
        #endregion

        #region StandDescriptionButton

        private string _standDescriptionButtonImage = "stand_description_off.png";
        public string StandDescriptionButtonImage
        {
            get => _standDescriptionButtonImage;
            set
            {
                _standDescriptionButtonImage = value;
                OnPropertyChanged(nameof(StandDescriptionButtonImage));
            }
        }

        /// <summary>
        /// Switching the tool off calls ResetToolsButtonImage rather than writing the default icon,
        /// so while navigation runs the tools button keeps showing the arrow.
        /// </summary>
        private bool _standDescriptionActive;
        public bool StandDescriptionActive
        {
            get => _standDescriptionActive;
            set
            {
                _standDescriptionActive = value;
                StandDescriptionButtonImage = _standDescriptionActive ? "stand_description.png" : "stand_description_off.png";
                if(_standDescriptionActive)
                    ToolsButtonImage = "stand_description.png";
                else
                    ResetToolsButtonImage();
                OnPropertyChanged(nameof(StandDescriptionActive));
            }
        }

        #endregion

        #region IdentifyButton

        private string _identifyButtonImage = "identify_off.png";
        public string IdentifyButtonImage
        {
            get => _identifyButtonImage;
            set
            {
                _identifyButtonImage = value;
                OnPropertyChanged(nameof(IdentifyButtonImage));
            }
        }
        /// <summary>
        /// Static like the services above; tool commands call SaveUsedTool on it each time they
        /// switch a tool on.
        /// </summary>
        private static readonly ISoapService SoapService = DependencyService.Get<ISoapService>();

        private bool _identifyActive;
        public bool IdentifyActive
        {
            get => _identifyActive;
            set
            {
                // Turning identify off replaces the identify layer's features with a new empty
                // list so earlier markers disappear; the null check covers the time before that
                // layer exists.
                _identifyActive = value;
                IdentifyButtonImage = _identifyActive ? "identify.png" : "identify_off.png";
                if (_identifyActive)
                    ToolsButtonImage = "identify.png";
                else
                {
                    if (MapIdentifyShowCoordinatesViewModel.IdentifyLayer != null)
                    {
                        MapIdentifyShowCoordinatesViewModel.IdentifyLayer.Features = new List<PointFeature>();
                    }
                    ResetToolsButtonImage();
                }
                OnPropertyChanged(nameof(IdentifyActive));
            }
        }
        #endregion

        #region SavePointButton

        private string _showCoordinatesButtonImage = "save_point_off.png";
        public string ShowCoordinatesButtonImage
        {
            get => _showCoordinatesButtonImage;
            set
            {
                _showCoordinatesButtonImage = value;
                OnPropertyChanged(nameof(ShowCoordinatesButtonImage));
            }
        }

        /// <summary>
        /// Turning this tool off hides the save-point button, blanks both coordinate strings and
        /// empties the show-coordinates layer before resetting the tools icon, so the next
        /// activation starts with no point shown.
        /// </summary>
        private bool _showCoordinatesActive;
        public bool ShowCoordinatesActive
        {
            get => _showCoordinatesActive;
            set
            {
                _showCoordinatesActive = value;
                ShowCoordinatesButtonImage = _showCoordinatesActive ? "save_point.png" : "save_point_off.png";
                if (_showCoordinatesActive)
                    ToolsButtonImage = "save_point.png";
                else
                {
                    SavePointVisible = false;
                    CoordinateX = string.Empty;
                    CoordinateY = string.Empty;
                    if (MapIdentifyShowCoordinatesViewModel.ShowCoordinatesLayer != null)
                    {
                        MapIdentifyShowCoordinatesViewModel.ShowCoordinatesLayer.Features = new List<PointFeature>();
                    }
                    ResetToolsButtonImage();
                }
                OnPropertyChanged(nameof(ShowCoordinatesActive));
            }
        }

        private bool _savePointVisible;
        public bool SavePointVisible
        {
            get => _savePointVisible;
            set
            {
                _savePointVisible = value;
                OnPropertyChanged(nameof(SavePointVisible));
            }
        }

        /// <summary>
        /// Displayed coordinate strings; CopyCoordinates joins them as Y, a space, then X.
        /// </summary>
        private string _coordinateX = string.Empty;
        private string _coordinateY = string.Empty;

        private MPoint _showCoordinatesPoint;
        /// <summary>
        /// Setting a point reveals the save-point button, but the setter raises no change
        /// notification for the point itself. ActivateSavePoint passes this value on as it stands,
        /// which is null until a point has been set.
        /// </summary>
        public MPoint ShowCoordinatesPoint
        {
            get => _showCoordinatesPoint;
            set
            {
                _showCoordinatesPoint = value;
                SavePointVisible = true;
            }
        }

        public string CoordinateX
        {
            get => _coordinateX;

            set
            {
                _coordinateX = value;
                OnPropertyChanged(nameof(CoordinateX));
            }
        }

        public string CoordinateY
        {
            get => _coordinateY;

            set
            {
                _coordinateY = value;
                OnPropertyChanged(nameof(CoordinateY));
            }
        }

        #endregion

        #region NavigateButton

        private string _navigateToButtonImage = "strzalka_nawigacja_mini_off.png";
        public string NavigateToButtonImage
        {
            get => _navigateToButtonImage;
            set
            {
                _navigateToButtonImage = value;
                OnPropertyChanged(nameof(NavigateToButtonImage));
            }
        }

        private bool _navigateToActive;
        public bool NavigationActive
        {
            get => _navigateToActive;
            set
            {
                _navigateToActive = value;
                // The icon tests both flags, so while IsNavigating is true the arrow stays lit
                // even after this tool is toggled off.
                NavigateToButtonImage = _navigateToActive || IsNavigating ? "strzalka_nawigacja_mini.png" : "strzalka_nawigacja_mini_off.png";
                if (_navigateToActive)
                    ToolsButtonImage = "strzalka_nawigacja_mini.png";
                else
                    ResetToolsButtonImage();
                OnPropertyChanged(nameof(NavigationActive));
            }
        }

        #endregion

        #region MeasureDistanceButton

        private string _measureDistanceButtonImage = "measure_distance_off.png";
        public string MeasureDistanceButtonImage
        {
            get => _measureDistanceButtonImage;
            set
            {
                _measureDistanceButtonImage = value;
                OnPropertyChanged(nameof(MeasureDistanceButtonImage));
            }
        }

        private bool _measureDistanceActive;
        public bool MeasureDistanceActive
        {
            get => _measureDistanceActive;
            set
            {
                _measureDistanceActive = value;
                MeasureDistanceButtonImage = _measureDistanceActive ? "measure_distance.png" : "measure_distance_off.png";
                if (_measureDistanceActive)
                    ToolsButtonImage = "measure_distance.png";
                else
                {
                    ResetToolsButtonImage();
                }
                OnPropertyChanged(nameof(MeasureDistanceActive));
            }
        }
        #endregion 

        #region MeasureAreaButton

        private string _measureAreaButtonImage = "measure_area_off.png";
        public string MeasureAreaButtonImage
        {
            get => _measureAreaButtonImage;
            set
            {
                _measureAreaButtonImage = value;
                OnPropertyChanged(nameof(MeasureAreaButtonImage));
            }
        }

        private bool _measureAreaActive;
        public bool MeasureAreaActive
        {
            get => _measureAreaActive;
            set
            {
                _measureAreaActive = value;
                MeasureAreaButtonImage = _measureAreaActive ? "measure_area.png" : "measure_area_off.png";
                if (_measureAreaActive)
                    ToolsButtonImage = "measure_area.png";
                else
                {
                    ResetToolsButtonImage();
                }
                OnPropertyChanged(nameof(MeasureAreaActive));
            }
        }
        #endregion

        #region MessageLabels

        /// <summary>
        /// Start values shown before any measurement; MeasureArea holds HTML markup for the squared
        /// unit.
        /// </summary>
        private string _measureDistance = "0 km";
        public string MeasureDistance
        {
            get => _measureDistance;
            set
            {
                _measureDistance = value;
                OnPropertyChanged(nameof(MeasureDistance));
            }
        }

        private string _measureArea = "0 m<sup><small>2</small></sup>";
        public string MeasureArea
        {
            get => _measureArea;
            set
            {
                _measureArea = value;
                OnPropertyChanged(nameof(MeasureArea));
            }
        }

        private Thickness _measureAreaLabelMargin;
        public Thickness MeasureAreaLabelMargin
        {
            get => _measureAreaLabelMargin;
            set
            {
                _measureAreaLabelMargin = value;
                OnPropertyChanged(nameof(MeasureAreaLabelMargin));
            }
        }

        private bool _noInternetMessageVisible;

        public bool NoInternetMessageVisible
        {
            get => _noInternetMessageVisible;
            set
            {
                _noInternetMessageVisible = value;
                OnPropertyChanged(nameof(NoInternetMessageVisible));
                // Moves the north button from y 0.05 down to 0.1 while the message shows.
                // NotificationMessage writes the same bounds, so whichever setter ran last decides
                // the position.
                GoNorthLayoutBounds = !value ? new Rectangle(0.95, 0.05, -1, -1) : new Rectangle(0.95, 0.1, -1, -1);
            }
        }

        private bool _blockNavigationPoint;
        public bool BlockNavigationPoint
        {
            get => _blockNavigationPoint;
            set
            {
                // Acts only on a real change, so assigning the current value shows no alert and
                // raises no notification.
                if (_blockNavigationPoint != value)
                {
                    _blockNavigationPoint = value;
                    MessageService.ShortAlert(value ? AppResources.BlockingIsOn : AppResources.BlockingIsOff);
                    OnPropertyChanged(nameof(BlockNavigationPoint));
                }
            }
        }
        /// <summary>
        /// Shares the backing field with BlockNavigationPoint but skips the alert, and it raises
        /// the change under the BlockNavigationPoint name. ActivateNavigation uses it to clear the
        /// block quietly.
        /// </summary>
        public bool BlockNavigationPointWithoutMessage
        {
            get => _blockNavigationPoint;
            set
            {
                if (_blockNavigationPoint != value)
                {
                    _blockNavigationPoint = value;
                    OnPropertyChanged(nameof(BlockNavigationPoint));
                }
            }
        }
        #endregion

        #region NotificationAndroid
        /// <summary>
        /// One fixed id, so Cancel closes exactly the notification that Show opened.
        /// </summary>
        private int _routeRegisteringNotifcationId = 100;
        public void CloseRouteRegisteringNotification()
        {
            _notificationService.Cancel(_routeRegisteringNotifcationId);
        }
        public void ShowRouteRegisteringNotification()
        {
            _notificationService.Show("Rejestrowanie trasy", "Trwa rejestrowanie trasy...",_routeRegisteringNotifcationId);
        }
        public bool IsRouteRegistering
        {
            get => _isRouteRegistering;
            set
            {
                _isRouteRegistering = value;
                // The notification is shown or closed only when the runtime platform is not
                // Android; on Android the flag is just stored. No change notification is raised
                // for this property.
                if (Device.RuntimePlatform != Device.Android)
                {
                    if (_isRouteRegistering)
                        ShowRouteRegisteringNotification();
                    else
                        CloseRouteRegisteringNotification();
                }
            }
        }
        #endregion

        #endregion Buttons

        #region Location

        /// <summary>
        /// Whether the location layer is in use. It gates the location-layer refresh in
        /// GpsServicePositionChanged and is one of the conditions in the Gps methods.
        /// </summary>
        public bool IsLocation { get; set; }
        /// <summary>
        /// Picks the branch in OfflineModeOnOrOff and ShowLegend; this class reads it but never
        /// changes it.
        /// </summary>
        public bool IsOffline = false;

        private bool _isRouteRegistering;
        private bool _standDescriptionRunning;
        private bool _identifyRunning;
        private LocationState _locationState = LocationState.Off;
        public LocationState LocationState
        {
            get => _locationState;
            set
            {
                _locationState = value;
                // Only Locked and Off touch TrackLocation: Locked turns map following on, Off
                // turns it off, and On and Wait leave it as it was. No notification is raised for
                // LocationState itself; views see the change through ImageForLocationButton.
                switch (_locationState)
                {
                    case LocationState.On:
                        ImageForLocationButton = "menu_mylocalization.png";
                        break;

                    case LocationState.Locked:
                        ImageForLocationButton = "menu_mylocalization_locked.png";
                        TrackLocation = true;
                        break;

                    case LocationState.Off:
                        ImageForLocationButton = "menu_mylocalization_off.png";
                        TrackLocation = false;
                        break;

                    case LocationState.Wait:
                        ImageForLocationButton = "menu_mylocalization_wait.png";
                        break;
                }
            }
        }
        /// <summary>
        /// Static, so every instance shares them. While IsLocation holds, FirstLocationPoint makes
        /// the next fix centre the map once unless navigating, and TrackLocation makes every fix
        /// re-centre it.
        /// </summary>
        public static bool FirstLocationPoint = false;
        public static bool TrackLocation = false;

        /// <summary>
        /// Bindable busy flags; this class only stores them and raises notifications.
        /// </summary>
        public bool StandDescriptionRunning
        {
            get => _standDescriptionRunning;
            set
            {
                _standDescriptionRunning = value;
                OnPropertyChanged(nameof(StandDescriptionRunning));
            }
        }
        public bool IdentifyRunning
        {
            get => _identifyRunning;
            set
            {
                _identifyRunning = value;
                OnPropertyChanged(nameof(IdentifyRunning));
            }
        }

        private string _imageForLocationButton = "menu_mylocalization_off.png";

        public string ImageForLocationButton
        {
            get => _imageForLocationButton;
            set
            {
                _imageForLocationButton = value; OnPropertyChanged(nameof(ImageForLocationButton));
            }
        }

        #endregion Location

        #region Downloading

        /// <summary>
        /// Bindable visibility flag for the download button, set from outside this class.
        /// </summary>
        private bool _downloadButtonVisible;

        public bool DownloadButtonVisible
        {
            get => _downloadButtonVisible;
            set
            {
                _downloadButtonVisible = value;
                OnPropertyChanged(nameof(DownloadButtonVisible));
            }
        }

        #endregion Downloading

        #region Navigating

        private bool _isNavigating;

        /// <summary>
        /// Keeps NavigationActive and the mini arrow in step with navigation. Because it writes
        /// IsNavigating first, the NavigationActive setter then sees the new value when it picks
        /// the navigate icon.
        /// </summary>
        public bool IsNavigating
        {
            get => _isNavigating;
            set
            {
                _isNavigating = value;

                NavigationActive = IsNavigating;

                IsArrowVisibleMini = _isNavigating;

                OnPropertyChanged(nameof(IsNavigating));
            }
        }

        #endregion

        #region RotationLock

        /// <summary>
        /// Mirrors Navigator.RotationLock after GoNorthLongPress toggles it; while true,
        /// SetGoNorthButtonImage leaves the north icon unchanged.
        /// </summary>
        private bool _lockVisible;

        public bool LockVisible
        {
            get => _lockVisible;
            set
            {
                _lockVisible = value; OnPropertyChanged(nameof(LockVisible));
            }
        }

        #endregion RotationLock

        #region NorthButton

        /// <summary>
        /// Plain stored values with no change notification.
        /// </summary>
        public double MapRotation { get; set; }

        private string _goNorthButtonImage = "north.png";
        public double OrientationAngle = 0;

        public string GoNorthButtonImage
        {
            get => _goNorthButtonImage;
            set { _goNorthButtonImage = value; OnPropertyChanged(nameof(GoNorthButtonImage)); }
        }

        #endregion NorthButton

        #region CompassViewModel

        /// <summary>
        /// Raises a notification on every write so compass bindings redraw.
        /// </summary>
        private double _azimuth;
        public double Azimuth
        {
            get => _azimuth;
            set { _azimuth = value; OnPropertyChanged(nameof(Azimuth)); }
        }

        #endregion CompassViewModel

        #region NavigateViewModel

        private string _distance;

        /// <summary>
        /// Bindable text for the navigation distance label; this class only stores it.
        /// </summary>
        public string Distance
        {
            get => _distance;
            set
            {
                _distance = value;
                OnPropertyChanged(nameof(Distance));
            }
        }

        #endregion NavigateViewModel

        #region RouteRegisteringPanel

        private bool _routeRegisteringPanelVisible;

        /// <summary>
        /// Visibility and text of the route-registering panel; this class only stores them and
        /// raises notifications.
        /// </summary>
        public bool RouteRegisteringPanelVisible
        {
            get => _routeRegisteringPanelVisible;
            set
            {
                _routeRegisteringPanelVisible = value;
                OnPropertyChanged(nameof(RouteRegisteringPanelVisible));
            }
        }

        private string _routeLength;

        public string RouteLength
        {
            get => _routeLength;
            set
            {
                _routeLength = value;
                OnPropertyChanged(nameof(RouteLength));
            }
        }

        private string _routeDuration;

        public string RouteDuration
        {
            get => _routeDuration;
            set
            {
                _routeDuration = value;
                OnPropertyChanged(nameof(RouteDuration));
            }
        }

        #endregion RouteRegisteringPanel

        #region LayoutStuff

        /// <summary>
        /// Bounds in AbsoluteLayout form: a width and height of -1 equal AbsoluteLayout.AutoSize,
        /// so only the position is fixed and the element sizes itself.
        /// </summary>
        private Rectangle _zoomIconRectangle = new Rectangle(0.95, 0.7, -1, -1);

        public Rectangle ZoomIconRectangle
        {
            get => _zoomIconRectangle;
            set
            {
                _zoomIconRectangle = value;
                OnPropertyChanged(nameof(ZoomIconRectangle));
            }
        }

        /// <summary>
        /// Default bounds of the tools panel; ShowOrHideToolsPanel recomputes the Y value from the
        /// sender's position.
        /// </summary>
        private Rectangle _toolsPanelRectangle = new Rectangle(0.3, 0.8, -1, -1);
        public Rectangle ToolsPanelRectangle
        {
            get => _toolsPanelRectangle;
            set
            {
                _toolsPanelRectangle = value;
                OnPropertyChanged(nameof(ToolsPanelRectangle));
            }
        }

        private bool _isProhibitionVisible;

        public bool IsProhibitionVisible
        {
            get => _isProhibitionVisible;
            set
            {
                _isProhibitionVisible = value;
                OnPropertyChanged(nameof(IsProhibitionVisible));
            }
        }
        private bool _isToolsPanelVisible;
        public bool IsToolsPanelVisible
        {
            get => _isToolsPanelVisible;
            set
            {
                _isToolsPanelVisible = value;
                OnPropertyChanged(nameof(IsToolsPanelVisible));
            }
        }
        private string _notificationMessage;

        public string NotificationMessage
        {
            get => _notificationMessage;
            set
            {
                _notificationMessage = value;
                // NotificationMessageVisible derives from this value, so its notification is
                // raised as well. Null and empty both count as hidden and put the north button
                // back at y 0.05, while any text moves it to 0.13.
                OnPropertyChanged(nameof(NotificationMessageVisible));
                OnPropertyChanged(nameof(NotificationMessage));
                GoNorthLayoutBounds = string.IsNullOrEmpty(value) ? new Rectangle(0.95, 0.05, -1, -1) : new Rectangle(0.95, 0.13, -1, -1);
            }
        }

        public bool NotificationMessageVisible => !string.IsNullOrEmpty(NotificationMessage);

        /// <summary>
        /// Recounted on every read. For example, with three messages of which one is seen, it
        /// returns 2 and MessagesVisible is true.
        /// </summary>
        public int MessagesCount => Messages.Where(x => !x.MessageSeen).ToList().Count;
        public bool MessagesVisible => MessagesCount > 0;

        private List<BelmetecMessage> _messages = new List<BelmetecMessage>();
        public List<BelmetecMessage> Messages
        {
            get => _messages;
            set
            {
                var messages = value;
                // A non-empty list is filtered through App.Database.GetMessagesToShow before it is
                // stored, while an empty list is stored as given. A null list throws at Count.
                // Count and visibility are raised too because both derive from the list.
                if (value.Count > 0)
                    messages = App.Database.GetMessagesToShow(value);
                _messages = messages;
                OnPropertyChanged(nameof(Messages));
                OnPropertyChanged(nameof(MessagesCount));
                OnPropertyChanged(nameof(MessagesVisible));
            }
        }

        private string _addGpsPointButtonImage = "add_gps_point.png";
        public string AddGpsPointButtonImage
        {
            get => _addGpsPointButtonImage;
            set
            {
                _addGpsPointButtonImage = value;
                OnPropertyChanged(nameof(AddGpsPointButtonImage));
            }
        }

        /// <summary>
        /// Call this after flipping MessageSeen on items in place, because the Messages setter is
        /// not involved then and the derived count would not refresh.
        /// </summary>
        public void ChangeMessagesCountProperty()
        {
            OnPropertyChanged(nameof(MessagesCount));
            OnPropertyChanged(nameof(MessagesVisible));
        }


        #endregion

        #region Commands

        #region AddGpsPointCommands

        /// <summary>
        /// Every command is assigned once by InitCommands during construction; the public setters
        /// allow replacement, but this class never does it.
        /// </summary>
        public Command AddCurrentLocationPoint { get; set; }

        #endregion

        #region MessagesCommands
        public Command ShowUnreadMessages { get; set; }

        #endregion
        #region ShareMeasurementCommands
        public Command ShareMeasurement { get; set; }
        #endregion 
        #region NavigationCommands

        public Command ActivateNavigation { get; set; }
        public Command EndNavigation { get; set; }

        #endregion NavigationCommands

        #region NorthCommands

        public Command GoNorth { get; set; }
        public Command ShowOrHideLocation { get; set; }
        public Command ShowOrHideLocationLongPress { get; set; }
        #endregion NorthCommands

        #region RotationLock

        public Command GoNorthLongPress { get; set; }

        #endregion RotationLock

        #region OfflineCommands

        public Command DownloadExtent { get; set; }
        public Command CancelDownloadingExtent { get; set; }

        #endregion OfflineCommands

        #region SearchCommands

        public Command SearchClicked { get; set; }

        #endregion SearchCommands

        #region StandDescriptionCommands

        public Command StandDescription { get; set; }

        #endregion StandDescriptionCommands

        #region ZoomCommands

        public Command ZoomIn { get; set; }
        public Command ZoomOut { get; set; }

        #endregion ZoomCommands

        #region OfflineModeCommands

        public Command OfflineModeOnOrOff { get; set; }

        #endregion OfflineModeCommands

        #region ShowIdentifyMessageCommands

        public Command ShowProhibitionMessage { get; set; }

        #endregion ShowIdentifyMessageCommands

        #region RouteRegisteringCommands

        public Command StartRegisteringRouteCommand { get; set; }
        public Command StopRegisteringRouteCommand { get; set; }

        #endregion RouteRegisteringCommands

        #region ShowOrHideToolsCommands

        public Command ShowOrHideToolsPanel { get; set; }

        #endregion ShowOrHideToolsCommands

        #region ActivateToolsCommands

        public Command ActivateIdentify { get; set; }
        public Command ActivateSavePoint { get; set; }
        public Command DeactivateAllTools { get; set; }
        public Command ActivateShowCoordinates { get; set; }
        public Command ActivateMeasureDistance { get; set; }
        public Command ActivateMeasureArea { get; set; }

        #endregion ActivateToolsCommands

        #region PopupNoInternetCommands

        public Command HideNoInternetInfo { get; set; }
        public Command HideNotificationMessage { get; set; }

        #endregion PopupNoInternetCommands

        #region DeleteMeasurementsCommands

        public Command DeleteMeasureDistance { get; set; }
        public Command DeleteMeasureArea { get; set; }

        #endregion DeleteMeasurementsCommands

        #region CopyCoordinatesCommands

        public Command CopyCoordinates { get; set; }

        #endregion CopyCoordinatesCommands

        #region ShowLegendCommands

        public Command ShowLegend { get; set; }

        #endregion ShowLegendCommands

        #endregion Commands

        #region Init

        public bool CanTrack { get; set; }

        /// <summary>
        /// Wires the GPS handler, builds each sub-view-model with the services it needs, then
        /// creates the commands. MapControl and Navigation are left unset for the view to assign.
        /// </summary>
        public MapViewModel(IWmsService wmsService, IGpsService gpsService, IBelmetecMapsService belmetecMapsService, ISensorService sensorService, IBaseMapsService baseMapsService)
        {
            _gpsService = gpsService;
            _gpsService.PositionChanged += GpsServicePositionChanged;

            // Resolved here rather than injected like the other services.
            _notificationService = DependencyService.Get<INotificationService>();

            MapShpViewModel = new MapShpViewModel();
            MapNavigationViewModel = new MapNavigationViewModel(sensorService);
            MapRouteViewModel = new MapRouteViewModel(gpsService);
            MapWmsViewModel = new MapWmsViewModel(wmsService);
            MapPointViewModel = new MapPointViewModel(gpsService);
            MapOfflineViewModel = new MapOfflineViewModel();
            MapSearchViewModel = new MapSearchViewModel();
            MapMeasureViewModel = new MapMeasureViewModel();
            MapLocationViewModel = new MapLocationViewModel(gpsService);
            MapStateViewModel = new MapStateViewModel(belmetecMapsService, baseMapsService);
            MapIdentifyShowCoordinatesViewModel = new MapIdentifyShowCoordinatesViewModel();
            MapCompassViewModel = new MapCompassViewModel();
            MapActivityIndicatorViewModel = new MapActivityIndicatorViewModel();

            InitCommands();
        }

        #endregion Init

        #region Notifications

        /// <summary>
        /// Written by both NoInternetMessageVisible and NotificationMessage, with 0.05, 0.1 or 0.13
        /// as the Y position depending on which message was set last.
        /// </summary>
        private Rectangle _goNorthLayoutBounds = new Rectangle(0.95, 0.05, -1, -1);
        public Rectangle GoNorthLayoutBounds
        {
            get => _goNorthLayoutBounds;
            set
            {
                _goNorthLayoutBounds = value;
                OnPropertyChanged(nameof(GoNorthLayoutBounds));
            }
        }

        private Rectangle _prohibitionStackLayoutBounds = new Rectangle(0.05, 0.05, -1, -1);
        public Rectangle ProhibitionStackLayoutBounds
        {
            get => _prohibitionStackLayoutBounds;
            set
            {
                _prohibitionStackLayoutBounds = value;
                OnPropertyChanged(nameof(ProhibitionStackLayoutBounds));
            }
        }

        private Rectangle _routeRegisteringPanelLayoutBounds = new Rectangle(0.5, 0.01, -1, -1);
        public Rectangle RouteRegisteringPanelLayoutBounds
        {
            get => _routeRegisteringPanelLayoutBounds;
            set
            {
                _routeRegisteringPanelLayoutBounds = value;
                OnPropertyChanged(nameof(RouteRegisteringPanelLayoutBounds));
            }
        }

        private StackOrientation _routeRegisteringPanelOrientation = StackOrientation.Horizontal;
        public StackOrientation RouteRegisteringPanelOrientation
        {
            get => _routeRegisteringPanelOrientation;
            set
            {
                _routeRegisteringPanelOrientation = value;
                OnPropertyChanged(nameof(RouteRegisteringPanelOrientation));
            }
        }

        private bool _isArrowVisibleMini;
        public bool IsArrowVisibleMini
        {
            get => _isArrowVisibleMini;
            set
            {
                _isArrowVisibleMini = value;
                // While the mini arrow shows, the prohibition stack drops to y 0.4 and the route
                // panel moves to the right edge at y 0.2, stacked vertically. The else branch
                // restores the same values as the field initialisers.
                if (_isArrowVisibleMini)
                {
                    ProhibitionStackLayoutBounds = new Rectangle(0.05, 0.4, -1, -1);
                    RouteRegisteringPanelLayoutBounds = new Rectangle(1, 0.2, -1, -1);
                    RouteRegisteringPanelOrientation = StackOrientation.Vertical;
                }
                else
                {
                    ProhibitionStackLayoutBounds = new Rectangle(0.05, 0.05, -1, -1);
                    RouteRegisteringPanelLayoutBounds = new Rectangle(0.5, 0.01, -1, -1);
                    RouteRegisteringPanelOrientation = StackOrientation.Horizontal;
                }
                OnPropertyChanged(nameof(IsArrowVisibleMini));
            }
        }

        /// <summary>
        /// Bindable enable flag for the share button; this class only stores it.
        /// </summary>
        private bool _shareMeasurementEnabled = false;
        public bool ShareMeasurementEnabled
        {
            get => _shareMeasurementEnabled;
            set
            {
                _shareMeasurementEnabled = value;
                OnPropertyChanged(nameof(ShareMeasurementEnabled));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Builds every command. Any exception is logged and rethrown, so construction fails
        /// instead of leaving commands null.
        /// </summary>
        private void InitCommands()
        {
            try
            {

            GoNorth = new Command(sender =>
            {
                // The icon is set before rotating back to 0 degrees; SetGoNorthButtonImage skips
                // the change while the rotation lock is visible.
                SetGoNorthButtonImage(true);
                MapStateViewModel.RotateToAngle(0);
            });

            GoNorthLongPress =new Command(sender =>
                {
                    // Flips the navigator's rotation lock and mirrors it into LockVisible, which
                    // also freezes the north icon.
                    MapControl.Map.Navigator.RotationLock = !MapControl.Map.Navigator.RotationLock;
                    LockVisible = MapControl.Map.Navigator.RotationLock;
                });

            ShowOrHideLocation = new Command(async sender =>
            {
                // Off moves to Wait before awaiting ShowLocation(true), so the wait icon shows
                // while the location loads. On zooms to the location and locks it. Wait and Locked
                // do nothing on a tap.
                if (_locationState == LocationState.Off)
                {
                    LocationState = LocationState.Wait;
                    await MapLocationViewModel.ShowLocation(true);
                }
                else if (_locationState == LocationState.On)
                {
                    MapLocationViewModel.ZoomToLocation();
                    LocationState = LocationState.Locked;
                }
               
            });

            ShowOrHideLocationLongPress = new Command(async sender => {
                // A long press hides the location only from Locked or Off, and only while neither
                // navigation nor route recording depends on GPS.
                if ((_locationState == LocationState.Locked ||_locationState == LocationState.Off) && !IsNavigating && !IsRouteRegistering)
                {
                    await MapLocationViewModel.ShowLocation(false);
                }      
            });

            DownloadExtent =
               new Command(sender =>
               {
                   // The download and cancel commands only forward to the offline sub-view-model's
                   // commands, passing null.
                   MapOfflineViewModel.DownloadExtent.Execute(null);
               });

            CancelDownloadingExtent =
                new Command(sender => { MapOfflineViewModel.CancelDownloadingExtent.Execute(null); });

            SearchClicked = new Command(sender => { MapSearchViewModel.ShowSearchView(); });


            ShowOrHideToolsPanel = new Command(
                sender =>
                {
                    var panel = sender as StackLayout;
                    // The panel is placed 140 above the sender, so a StackLayout at Y 600 gives
                    // 460. Any other sender gives a fixed 140. Visibility is toggled after
                    // repositioning.
                    ToolsPanelRectangle = new Rectangle(0.3, panel != null ? panel.Y -140 : 140, -1, -1);
                    IsToolsPanelVisible = !IsToolsPanelVisible;
                });

            StandDescription = new Command(async sender =>
            {
                // HideToolsPanel returns false when a pending measurement is not cleared; the
                // command then stops with every tool left as it was.
                bool toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                // HideToolsPanel has already set this flag to false, so the negation turns the
                // tool on, and usage logging and the alert run on each successful call. The
                // commands below follow the same pattern.
                StandDescriptionActive = !StandDescriptionActive;
                if(StandDescriptionActive)
                {
                    SoapService.SaveUsedTool((int)MenuNames.StandDescription, "");
                    MessageService.ShortAlert(AppResources.StandDescriptionIsOn);
                }                
            });

            ActivateIdentify = new Command(async sender =>
            {
                bool toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                IdentifyActive = !IdentifyActive;
                if(IdentifyActive)
                {
                    SoapService.SaveUsedTool((int)MenuNames.Identify, "");
                    MessageService.ShortAlert(AppResources.IdentifyIsOn);
                }
            });

            ActivateSavePoint = new Command(async sender =>
            {
                // Saves whatever ShowCoordinatesPoint holds, without checking it.
                await MapPointViewModel.SavePoint(ShowCoordinatesPoint);
            });

            ActivateNavigation = new Command(async sender =>
            {
                var toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                NavigationActive = !NavigationActive;
                if(NavigationActive)
                {
                    // Activation clears any navigation-point block quietly through the
                    // non-alerting property. The calibration page opens on every call that gets
                    // past HideToolsPanel.
                    BlockNavigationPointWithoutMessage = false;
                    SoapService.SaveUsedTool((int)MenuNames.Navigation, "");
                    MessageService.ShortAlert(AppResources.NavigationIsOn);
                }
                await MapNavigationViewModel.ShowCalibrationPage();
            });

            ActivateShowCoordinates = new Command(async sender =>
            {
                bool toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                ShowCoordinatesActive = !ShowCoordinatesActive;
                if (ShowCoordinatesActive)
                {
                    SoapService.SaveUsedTool((int)MenuNames.ShowCoordinates, "");
                    MessageService.ShortAlert(AppResources.ShowCoordinatesIsOn);
                }
            });

            ActivateMeasureDistance = new Command(async sender =>
            {
                bool toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                MeasureDistanceActive = !MeasureDistanceActive;
                if(MeasureDistanceActive)
                {
                    // The second argument tags the usage record so distance measuring is logged
                    // apart from area measuring under the same menu entry.
                    SoapService.SaveUsedTool((int)MenuNames.Measure, "odległość");
                    MessageService.ShortAlert(AppResources.MeasureDistanceIsOn);
                }
            });

            
            ActivateMeasureArea = new Command(async sender =>
            {
                bool toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                MeasureAreaActive = !MeasureAreaActive;
                if(MeasureAreaActive)
                {
                    SoapService.SaveUsedTool((int)MenuNames.Measure, "powierzchnia");
                    MessageService.ShortAlert(AppResources.MeasureAreaIsOn);
                }
            });

            DeactivateAllTools = new Command(async sender =>
            {
                bool toolsHidden = await HideToolsPanel();
                if (!toolsHidden)
                    return;

                // HideToolsPanel has already switched every tool off; this call sets the tools
                // icon once more from the current navigation state.
                ResetToolsButtonImage();
            });

            EndNavigation = new Command(
                sender => { MapNavigationViewModel.EndNavigating(); });

            OfflineModeOnOrOff = new Command(
                sender =>
                {
                    // Starts offline mode when IsOffline is false and ends it otherwise.
                    if (!IsOffline)
                        MapOfflineViewModel.StartOfflineMode();
                    else
                        MapOfflineViewModel.EndOfflineMode();
                });

            ZoomIn = new Command(
                sender => { MapStateViewModel.ZoomIn.Execute(null); });

            ZoomOut = new Command(
                sender => { MapStateViewModel.ZoomOut.Execute(null); });


            ShowProhibitionMessage = new Command(
                async sender =>
                {
                    // Fills the localised prohibition template with the inspectorate name, forest
                    // range name and prohibition type. CurrentInspectorateProhibition must be
                    // non-null when the command runs.
                    var prohibitionMessage = string.Format(AppResources.ForestProhibition,
                        MapLocationViewModel.CurrentInspectorateProhibition.InspectorateName,
                        MapLocationViewModel.CurrentInspectorateProhibition.ForestRangeName,
                        MapLocationViewModel.CurrentInspectorateProhibition.Type);
                    await App.Current.MainPage.DisplayAlert(AppResources.Warning, prohibitionMessage, "OK");
                });

            StartRegisteringRouteCommand =
                new Command(sender => { MapRouteViewModel.StartRegisteringRouteCommand.Execute(null); });

            // The start command forwards null, while the stop command passes its own sender on.
            StopRegisteringRouteCommand =
                new Command(sender => { MapRouteViewModel.StopRegisteringRouteCommand.Execute(sender); });



            HideNoInternetInfo = new Command(sender => { NoInternetMessageVisible = false; });

            HideNotificationMessage = new Command(sender => { NotificationMessage = string.Empty; });

            // Both delete commands await the sub-view-model and ignore the boolean result.
            DeleteMeasureDistance = new Command(
                async sender => { await MapMeasureViewModel.ClearLastMeasure(); });



            DeleteMeasureArea = new Command(
                async sender => { await MapMeasureViewModel.ClearLastAreaMeasure(); });

            CopyCoordinates = new Command(async sender =>
            {
                // Y comes first, then a space, then X.
                string textToCopy = CoordinateY + " " + CoordinateX;
                await Clipboard.SetTextAsync(textToCopy);
                // Reads the clipboard back and shows the confirmation only if it holds exactly the
                // text written.
                var textCopied = await Clipboard.GetTextAsync();
                if (textCopied.Equals(textToCopy))
                    MessageService.ShortAlert(AppResources.CoordinatesCopied);
            });

            ShowLegend = new Command(
                async sender =>
                {
                    if (IsOffline)
                    {
                        // Offline, the legend page is built fresh from the selected map's static
                        // legend path and list text on each call.
                        LegendPage legendPage = new LegendPage(
                            App.Locator.BelmetecMaps.SelectedBelmetecMapItem.PathToStaticLegend, 
                        App.Locator.BelmetecMaps.SelectedBelmetecMapItem.ListViewText);
                        if (Application.Current.MainPage is FlyoutPage mainPage)
                            await mainPage.Detail.Navigation.PushAsync(legendPage);
                    }
                    else
                    {
                        if (IsOnline())
                        {
                            var item = App.Locator.BelmetecMaps.SelectedBelmetecMapItem;
                            // Online, one FullLegendPage is created per map item and cached on
                            // that item, so later calls push the same page.
                            if (item.LegendPage == null)
                                item.LegendPage = new FullLegendPage(item);

                            if (Application.Current.MainPage is FlyoutPage mainPage)
                                await mainPage.Detail.Navigation.PushAsync(item.LegendPage);
                        }
                        else
                        {
                            // With no internet and not offline, only an information alert is
                            // shown. In every branch nothing happens unless MainPage is a
                            // FlyoutPage.
                            if (Application.Current.MainPage is FlyoutPage mainPage)
                                await mainPage.DisplayAlert(AppResources.Information,
                                    AppResources.NoInternetForLegend, "OK");
                        }
                    }

                });

            AddCurrentLocationPoint =
                new Command(sender =>
                {
                    MapLocationViewModel.AddCurrentLocationPoint.Execute(sender);
                });



            ShowUnreadMessages =
                new Command(async () =>
                {
                    // Only unseen messages go to the popup, and nothing is shown when there are
                    // none.
                    var messagesNotSeen = Messages.Where(x => !x.MessageSeen).ToList();
                    if (messagesNotSeen.Count > 0)
                    {
                        var culture = AppResources.Culture;
                        // The popup receives the two-letter code of the current resource culture
                        // alongside the messages.
                        var popupMessages = new PopupMessagesPage(messagesNotSeen, culture.TwoLetterISOLanguageName);
                        await PopupNavigation.Instance.PushAsync(popupMessages);
                        // Raises the count notifications after the popup push completes so the
                        // badge re-reads the unseen count.
                        ChangeMessagesCountProperty();
                    }
                });

            ShareMeasurement =
                new Command(async (sender) =>
                {
                    var filenameInputPage = new FilenameInputPage(AppResources.Measurement);
                    // The handler is attached before the page is pushed. Distance sharing wins
                    // when both flags are set, nothing is shared when neither is, and the oneFile
                    // and exportPhotos values are ignored.
                    filenameInputPage.FilenameEntered += async (oneFile, fileName, fileType, exportPhotos) =>
                    {
                        if(MeasureDistanceActive)
                            await MapMeasureViewModel.ShareCurrentDistanceMeasurement(fileName, fileType);
                        else if(MeasureAreaActive)
                            await MapMeasureViewModel.ShareCurrentAreaMeasurement(fileName, fileType);
                    };
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                    {
                        // Pushed modally, and only when MainPage is a FlyoutPage.
                        await mainPage.Detail.Navigation.PushModalAsync(filenameInputPage);
                    }
                });
        }

            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }

        }
        #endregion

        #region RoundButtonsImageChanger

        // North
        public void SetGoNorthButtonImage(bool pointNorth)
        {
            // While the rotation lock indicator shows, the icon is left as it is.
            if (!LockVisible)
                GoNorthButtonImage = pointNorth ? "north.png" : "north_off.png";
        }

        #endregion RoundButtonsImageChanger

        #region Cultures

        /// <summary>
        /// A current culture of "pl" switches to English; any other two-letter code switches to
        /// Polish.
        /// </summary>
        public void ChangeCultureClicked()
        {
            var culture = AppResources.Culture;
            SetCultureInfo(culture.TwoLetterISOLanguageName == Pl ? En : Pl);
        }

        public const string Pl = "pl";
        public const string En = "en";
        /// <summary>
        /// Preferences key under which SaveCurrentCultureSetting stores "pl" or "en".
        /// </summary>
        private const string LanguageSettingName = "culture";
        /// <summary>
        /// Raised only for an explicit "pl" or "en" in SetCultureInfo, with the language code as
        /// the sender; the fallback branch does not raise it.
        /// </summary>
        public event EventHandler LanguageChanged;

        public void SetCultureFromSettings()
        {
            var culture = Preferences.Get(LanguageSettingName, string.Empty);
            var systemCulture = CultureInfo.CurrentUICulture;

            // A saved language equal to the system language is treated as unset. For example, a
            // saved "en" on a German system is applied as English, while a saved "pl" on a Polish
            // system becomes empty and goes through the fallback branch.
            if (string.IsNullOrEmpty(culture) || culture.Equals(systemCulture.TwoLetterISOLanguageName))
                culture = string.Empty;
            SetCultureInfo(culture);
        }

        public void SaveCurrentCultureSetting()
        {
            var culture = AppResources.Culture;
    	    // Any culture other than Polish is stored as "en", and nothing is stored when no
    	    // resource culture is set.
    	    if (culture != null)
                Preferences.Set(LanguageSettingName, culture.TwoLetterISOLanguageName == Pl ? Pl : En);
        }

        /// <summary>
        /// Each branch sets CultureInfo.CurrentUICulture, AppResources.Culture and the thread's UI
        /// culture together, then saves the choice. The menu icon always shows the other language
        /// as the one to switch to.
        /// </summary>
        private void SetCultureInfo(string culture)
        {
            var cultureEn = new CultureInfo("en-US");
            var culturePl = new CultureInfo("pl-PL");
            if (culture == En)
            {
                CultureInfo.CurrentUICulture = cultureEn;
                AppResources.Culture = cultureEn;
                Thread.CurrentThread.CurrentUICulture = cultureEn;
                App.Locator.MasterMenu.CultureIconSource = "pl.png";
                SaveCurrentCultureSetting();
                LanguageChanged?.Invoke(En, EventArgs.Empty);
            }
            else if (culture == Pl)
            {
                CultureInfo.CurrentUICulture = culturePl;
                AppResources.Culture = culturePl;
                Thread.CurrentThread.CurrentUICulture = culturePl;
                App.Locator.MasterMenu.CultureIconSource = "en.png";
                SaveCurrentCultureSetting();
                LanguageChanged?.Invoke(Pl, EventArgs.Empty);
            }
            else // check last settings or system settings
            {
                // The fallback reads the current UI culture: English stays English, and every
                // other language, not just Polish, becomes Polish.
                var currentLanguage = CultureInfo.CurrentUICulture;
                if (currentLanguage.TwoLetterISOLanguageName == En)
                {
                    CultureInfo.CurrentUICulture = cultureEn;
                    AppResources.Culture = cultureEn;
                    Thread.CurrentThread.CurrentUICulture = cultureEn;
                    App.Locator.MasterMenu.CultureIconSource = "pl.png";
                    SaveCurrentCultureSetting();   
                }
                else
                {
                    CultureInfo.CurrentUICulture = culturePl;
                    AppResources.Culture = culturePl;
                    Thread.CurrentThread.CurrentUICulture = culturePl;
                    App.Locator.MasterMenu.CultureIconSource = "en.png";
                    SaveCurrentCultureSetting();   
                }
            }
        }

        #endregion Cultures

        #region StateViewModel

        /// <summary>
        /// References to the layers currently placed by CurrentBelmetecMap and CurrentBasemap, kept
        /// so the setters can find and remove them.
        /// </summary>
        private ILayer _currentBelmetecMap;
        private ILayer _currentBaseMap;

        public ILayer CurrentBasemap

        {
            get => _currentBaseMap;
            set
            {
                // The old base map is removed only if it is still in the collection. The new one
                // goes in at index 0 so it is drawn beneath all other layers. Assigning null just
                // removes the old one.
                int index = MapControl.Map.Layers.IndexOf(_currentBaseMap);
                if (_currentBaseMap != null && index >= 0)
                    MapControl.Map.Layers.Remove(_currentBaseMap);

                if (value != null) MapControl.Map.Layers.Insert(0, value);

                _currentBaseMap = value;
            }
        }

        public ILayer CurrentBelmetecMap
        {
            get => _currentBelmetecMap;
            set
            {
                // Null is ignored, so the current map cannot be cleared through this setter.
                if (value == null)
                    return;
                var index = MapControl.Map.Layers.IndexOf(_currentBelmetecMap);
                if (_currentBelmetecMap != null)
                    MapControl.Map.Layers.Remove(_currentBelmetecMap);

                // A found old layer keeps its slot because the new one goes in at the same index.
                // If the old layer was not found, the new one goes to index 1, just above the base
                // map, or to 0 on an empty map.
                var newIndex = index;
                if (index == -1 && MapControl.Map.Layers.Count > 0)
                    newIndex = 1;
                else if (index == -1 && MapControl.Map.Layers.Count == 0)
                    newIndex = 0;

                MapControl.Map.Layers.Insert(newIndex, value);

                _currentBelmetecMap = value;
            }
        }

        public bool IsOnline()
        {
            var current = Connectivity.NetworkAccess;
            // Only full Internet access counts; ConstrainedInternet or Local access returns false.
            return current == NetworkAccess.Internet;
        }

        public bool IsLayerOnMap(string layerName)
        {
            // Matches layers by exact name; with no match the result is false.
            var layers = MapControl.Map.Layers.Where(x => x.Name.Equals(layerName)).ToList();

            return layers.Any();
        }

        #endregion StateViewModel

        #region Handlers

        /// <summary>
        /// PointFromGps holds the last fix that passed the accuracy check, in map coordinates.
        /// PointNavigateTo is the target handed to RefreshNavigating on each fix.
        /// </summary>
        public MPoint PointFromGps { get; set; }
        public MPoint PointNavigateTo { get; set; }
        /// <summary>
        /// Starts at DateTime.MinValue, so the first fix always passes the one-second check during
        /// route recording.
        /// </summary>
        public DateTime _prevTime = DateTime.MinValue;
        public void GpsServicePositionChanged(object sender, EventArgs e)
        {
            // Event args that are not PositionEventArgs are ignored.
            var positionChanged = e as PositionEventArgs;
            try
            {
                if (positionChanged != null)
                {
                    // A fix whose reported accuracy exceeds 15 is dropped before any state
                    // changes.
                    if(positionChanged.Position.Accuracy > 15)
                        return;

                    // Truncates the fix time to whole seconds, so 12:00:05.730 becomes 12:00:05.
                    var now = positionChanged.Position.Timestamp.UtcDateTime.AddTicks(
                             -(positionChanged.Position.Timestamp.UtcDateTime.Ticks % TimeSpan.TicksPerSecond));

                    // Converts longitude and latitude degrees to spherical Mercator coordinates,
                    // the system the map layers use.
                    var currentLocation = SphericalMercator.FromLonLat(positionChanged.Position.Longitude,
                            positionChanged.Position.Latitude).ToMPoint();

                    PointFromGps = currentLocation;

                    if (IsLocation)
                    {
                        // The location layer takes the raw latitude and longitude rather than the
                        // projected point.
                        MapLocationViewModel.RefreshLocationLayer(new Mapsui.UI.Forms.Position(positionChanged.Position.Latitude, positionChanged.Position.Longitude));
                        
                        if (FirstLocationPoint && !IsNavigating)
                        {
                            MapStateViewModel.NavigateToPoint(currentLocation, 3);
                            FirstLocationPoint = false;
                        }
                        if (TrackLocation)
                        {
                            MapStateViewModel.NavigateToLocation();
                        }
                    }

                    if (IsRouteRegistering)
                    {
                        // With _prevTime at 12:00:05, a fix at 12:00:05.9 truncates to 12:00:05,
                        // differs by zero and is dropped, while one at 12:00:06.1 differs by
                        // exactly one second and passes. Both this return and the zero-speed
                        // return also skip the navigation refresh and leave _prevTime unchanged.
                        if ((now - _prevTime) < TimeSpan.FromSeconds(1))
                            return;
                        if (IsRouteRegistering && positionChanged.Position.Speed == 0)
                            return;
                        MapRouteViewModel.RefreshCurrentRoute(currentLocation);
                    }

                    if (IsNavigating)
                    {
                        MapNavigationViewModel.RefreshNavigating(currentLocation, PointNavigateTo);
                    }
                    // Updated only for fixes that reach this point, so the throttle measures from
                    // the last fix that was passed on.
                    _prevTime = now;
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so the GPS event source never sees them.
                Logger.Error(exception);
            }
        }

        #endregion Handlers

        #region Gps

        public void GpsServiceStopListening()
        {
            // GPS stops only when no location display, route recording or navigation still needs
            // it, and the location button then shows Off.
            if (!IsLocation && !IsRouteRegistering && !IsNavigating)
            {
                _gpsService.StopListening();
                LocationState = LocationState.Off;
            }
        }

        public void GpsPause()
        {
            // Pause and resume act only while the location is shown and neither route recording
            // nor navigation is running, because those keep GPS active.
            if (!IsLocation)
                return;
            if (!IsRouteRegistering && !IsNavigating)
            {
                _gpsService.PauseGpsListening();
            }
        }

        public void GpsResume()
        {
            if (!IsLocation)
                return;
            if (!IsRouteRegistering && !IsNavigating)
            {
                _gpsService.ResumeGpsListening();
            }
        }

        #endregion Gps

        #region Layers

        public void AddLayerToMap(ILayer layer, int index = -1)
        {
            // Null is ignored. An index of -1 appends the layer on top; any other value inserts it
            // at that position.
            if (layer != null)
            {
                if (index == -1)
                    MapControl.Map.Layers.Add(layer);
                else
                    MapControl.Map.Layers.Insert(index, layer);
            }
        }

        #endregion Layers

        #region ZOOM

        public double GetClosestResolutionLessThanCurrent()
        {
            // Get current resolution
            var resolutions = MapControl.Map.Navigator.Resolutions;
            double currentResolution = MapControl.Map.Navigator.Viewport.Resolution;
            // Takes the first resolution in list order that is below the current one. With
            // resolutions 156543, 78271 and 39135 and a current 50000, that gives 39135. When none
            // is lower, FirstOrDefault yields 0, which fails the check, so the current resolution
            // is returned.
            var result = resolutions.FirstOrDefault(x => x < currentResolution);
            if (result > 0)
                currentResolution = result;

            return currentResolution;
        }

        #endregion ZOOM

        #region Methods

        /// <summary>
        /// Lets other classes raise a change notification for any property name of this view model.
        /// </summary>
        public void ChangeProperty(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        private void ResetToolsButtonImage()
        {
            // With navigation running, the tools button shows the navigation arrow instead of the
            // default icon.
            if (IsNavigating)
                ToolsButtonImage = "strzalka_nawigacja_mini.png";
            else
                ToolsButtonImage = "stand_description_off.png";
        }
        /// <summary>
        /// Pending measurements are cleared first; if clearing reports false, the method returns
        /// false with every tool and layer left untouched. Only after both clears succeed does it
        /// empty the search and identify layers and set every tool flag to false. Those setters
        /// also run their own cleanup, such as blanking coordinates, before the panel is hidden and
        /// true is returned.
        /// </summary>
        public async Task<bool> HideToolsPanel()
        {
            if (MapMeasureViewModel.MeasurePoints.Count > 0)
            {
                var result = await MapMeasureViewModel.ClearLastMeasure();
                if (!result)
                    return false;
            }
            if (MapMeasureViewModel.MeasureAreaPoints.Count > 0)
            {
                var result = await MapMeasureViewModel.ClearLastAreaMeasure();
                if(!result)
                    return false;   
            }

            MapSearchViewModel.ClearSearchLayer();
            MapIdentifyShowCoordinatesViewModel.ClearIdentifyLayer();
            StandDescriptionActive = false;
            IdentifyActive = false;
            NavigationActive = false;
            ShowCoordinatesActive = false;
            MeasureDistanceActive = false;
            MeasureAreaActive = false;
            IsToolsPanelVisible = false;
            return true;
        }

        #endregion

    }
    /// <summary>
    /// State of the location button, cycled by ShowOrHideLocation and ShowOrHideLocationLongPress
    /// and mapped to an icon in the LocationState setter.
    /// </summary>
    public enum LocationState
    {
        Off,  //location is off, you can click and show  
        On,  //location is on , you can click and lock (location animation)
        Wait, //waiting for location, do nothing, location is loardng to map (rotation animation)
        Locked, //map is locked on location, click will zoom to location
    }
}
