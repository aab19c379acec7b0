/*
 * Lets the user create, edit, photograph, share, delete and locate saved points, and draws each
 * visible point as a labelled pin on a Mapsui memory layer named "points". Points come either from
 * the GPS position or from a given longitude/latitude. Create, edit and photo actions push a modal
 * page and do their real work in that page's event handlers, so nothing is saved until the page
 * raises an event. The pins live in `_pointFeatures`, which is rebuilt or patched and then
 * assigned to `PointsLayer.Features`. Editing a label finds its pin by exact equality of projected
 * coordinates.
 */
using System;
using System.Collections.Generic;
using Mapsui.Layers;
using draroTec.Model.DatabaseItems;
using draroTec.Views.PointsAndRoutes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Mapsui.Projections;
using Mapsui.Styles;
using Xamarin.Forms;
using FilenameInputPage = draroTec.Views.PointsAndRoutes.FilenameInputPage;
using draroTec.Resources.Localization;
using draroTec.Services.Gps;
using Mapsui;
using Mapsui.Extensions;

namespace draroTec.ViewModel.Map
{
    public class MapPointViewModel
    {
        /// <summary>
        /// Resolved once per type through the DependencyService, so a logger must be registered
        /// before this class is first touched.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();

        private readonly IGpsService _gpsService;
        /// <summary>
        /// Backing list for the pins, reassigned to `PointsLayer.Features` after every change. Pins
        /// are matched back to points only by coordinates.
        /// </summary>
        private readonly IList<PointFeature> _pointFeatures = new List<PointFeature>();
        public MemoryLayer PointsLayer;

        /// <summary>
        /// Set by SavePoint and read again inside its PointAdded handler, so a second SavePoint
        /// before the first page finishes replaces the point that handler will store.
        /// </summary>
        public BelmetecPoint CurrentBelmetecPoint { get; set; }


        public MapPointViewModel(IGpsService gpsService)
        {
            _gpsService = gpsService;
        }

        /// <summary>
        /// The method is async void, so callers cannot await it. Every failure, including a failed
        /// GPS read, is logged here instead of being thrown.
        /// </summary>
        public async void SavePointWithCurrentLocalization()
        {
            try
            {
                var position = await _gpsService.GetCurrentPosition();
                if (position == null)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("", AppResources.GpsOff, "OK");
                    return;
                }

                // MPoint takes X as longitude and Y as latitude, the order SavePoint expects.
                await SavePoint(new MPoint(position.Longitude, position.Latitude));
            }

            catch (Exception e)
            {
                await Logger.Error(e, nameof(SavePointWithCurrentLocalization));
            }
        }

        /// <summary>
        /// Labels are per feature, while the pin image comes from the layer style set in
        /// CreatePointsLayer.
        /// </summary>
        private LabelStyle CreateLabelStyleForPoint(string pointName)
        {
            return new LabelStyle()
            {
                Text = pointName,
                Opacity = 0.75f,
                Offset = new Offset(0, -53)
            };
        }

        /// <summary>
        /// Coordinates are rounded to 6 decimals, for example 21.01222874 becomes 21.012229. The
        /// pin below is projected from the same rounded values. EditPoint and RefreshPointOnMap
        /// later project the stored X/Y, and their exact equality checks only find the pin because
        /// both sides start from identical numbers.
        /// </summary>
        public async Task SavePoint(MPoint lonLatPoint)
        {
            CreatePointsLayer();
            CurrentBelmetecPoint = new BelmetecPoint()
            {
                X = Math.Round(lonLatPoint.X, 6),
                Y = Math.Round(lonLatPoint.Y, 6)
            };

            var pointPage = new PointOrRoutePage(CurrentBelmetecPoint);
            // Reads CurrentBelmetecPoint when the event fires, not when the handler is attached. The
            // name shown on the label is whatever the page set on it.
            pointPage.PointAdded += async (sender, args) =>
            {
                await App.Locator.PointsAndRoutes.AddPoint(CurrentBelmetecPoint);

                var point = SphericalMercator
                    .FromLonLat(Math.Round(lonLatPoint.X, 6), Math.Round(lonLatPoint.Y, 6)).ToMPoint();
                

                var featurePoint = new PointFeature(point);
                featurePoint.Styles.Add(CreateLabelStyleForPoint(CurrentBelmetecPoint.Name));

                _pointFeatures.Add(featurePoint);
                // The list is reassigned after each add so the layer sees the new pin before the
                // redraw.
                PointsLayer.Features = _pointFeatures;
                App.Locator.Map.MapControl.RefreshGraphics();
                App.Locator.Map.MapIdentifyShowCoordinatesViewModel.ClearCoordinatesLayer();
                // After a successful add, the temporary coordinate marker is cleared and the
                // save-point control is hidden. A cancel does neither.
                App.Locator.Map.SavePointVisible = false;
            };

            pointPage.Cancelled += (sender, args) =>
            {
                // Cancelling rebuilds all pins from the points list rather than leaving the layer
                // as it was.
                RefreshPointsOnMap();
            };
            
            // The page is only shown when the main page is a FlyoutPage. Otherwise nothing appears
            // and none of the handlers above ever run.
            if (Xamarin.Forms.Application.Current.MainPage is FlyoutPage mainPage)
                await mainPage.Detail.Navigation.PushModalAsync(pointPage);
        }

        public async Task EditPoint(BelmetecPoint belmetecPoint)
        {
            if (belmetecPoint == null)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.OperationFailed,
                    "OK");
                return;
            }

            var pointPage = new PointOrRoutePage(belmetecPoint);
            pointPage.PointEdited += async (sender, args) =>
            {
                await App.Locator.PointsAndRoutes.SaveEditedPoint(belmetecPoint);
                var mercatorPoint = SphericalMercator.FromLonLat(belmetecPoint.X, belmetecPoint.Y);
                // Exact double comparison. A hidden point has no pin, and a point whose X/Y
                // changed no longer matches, so in those cases the data is saved but no label is
                // updated.
                var featurePoint = _pointFeatures.FirstOrDefault(x =>
                    x.Point.X == mercatorPoint.x && x.Point.Y == mercatorPoint.y);
                if (featurePoint != null)
                {
                    featurePoint.Styles.Clear();
                    featurePoint.Styles.Add(CreateLabelStyleForPoint(belmetecPoint.Name));
                    App.Locator.Map.MapControl.RefreshGraphics();
                }
            };

            pointPage.Cancelled += (sender, args) =>
            {
                // On cancel the points are refreshed from the database through the points view
                // model instead of keeping whatever the page left on the object.
                App.Locator.PointsAndRoutes.RefreshPointsFromDatabase();
            };

            if (Application.Current.MainPage is FlyoutPage mainPage)
                await mainPage.Detail.Navigation.PushModalAsync(pointPage);
        }

        public async Task DeletePoint(BelmetecPoint belmetecPoint)
        {
            if (belmetecPoint == null)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.OperationFailed,
                    "OK");
                return;
            }

            // The point is removed from the in-memory list before RefreshPointsOnMap, so the
            // rebuild no longer draws its pin.
            App.Locator.PointsAndRoutes.Points.Remove(belmetecPoint);
            await App.Database.DeletePointAsync(belmetecPoint);
            RefreshPointsOnMap();
            App.Locator.PointsAndRoutes.RefreshPointsProperty();
        }

        public async Task EditPointPhotos(BelmetecPoint belmetecPoint)
        {
            if (belmetecPoint == null)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.OperationFailed,
                    "OK");
                return;
            }

            var pointPage = new PointOrRoutePhotosPage(belmetecPoint);
            pointPage.PointEdited += async (sender, args) =>
            {
                
                await App.Locator.PointsAndRoutes.SaveEditedPoint(belmetecPoint);
            };

            pointPage.Cancelled += (sender, args) =>
            {
                App.Locator.PointsAndRoutes.RefreshPointsFromDatabase();
            };

            if (Application.Current.MainPage is FlyoutPage mainPage)
                await mainPage.Detail.Navigation.PushModalAsync(pointPage);
        }

        public async Task SharePoint(BelmetecPoint belmetecPoint)
        {
            if (belmetecPoint == null)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.OperationFailed,
                    "OK");
                return;
            }

            var filenameInputPage = new FilenameInputPage(belmetecPoint.Name, belmetecPoint.HasPhotos);
            filenameInputPage.FilenameEntered += async (oneFile, fileName, fileType, exportPhotos) =>
            {
                // An empty file name makes the handler do nothing. The export always receives a
                // one-element list.
                if (fileName != "")
                {
                    await App.Locator.PointsAndRoutes.SharePoints(oneFile, new List<BelmetecPoint>() { belmetecPoint }, fileName, fileType, exportPhotos);
                }
            };
            
            if (Application.Current.MainPage is FlyoutPage mainPage)
            {
                await mainPage.Detail.Navigation.PushModalAsync(filenameInputPage);
            }
        }

        public IFeature PointFeatureClicked(MPoint worldPosition)
        {
            // Hit-testing uses the closest resolution below the current one rather than the
            // current resolution itself.
            var currentResolution = App.Locator.Map.GetClosestResolutionLessThanCurrent();

            // Returns null when the layer was never created or when no pin lies at the position.
            return PointsLayer?.GetFeatures(new MRect(worldPosition.X, worldPosition.Y), currentResolution)?.FirstOrDefault();
        }

        private void CreatePointsLayer()
        {
            // The layer is created only when no layer named "points" is on the map. Later calls
            // reuse the existing `PointsLayer` field.
            if (!App.Locator.Map.IsLayerOnMap("points"))
            {
                PointsLayer = new MemoryLayer { Style = new ImageStyle { Image = "embedded://draroTec.Resources.pin.png", SymbolScale = 0.1 } };
                PointsLayer.Name = "points";
                App.Locator.Map.MapControl.Map.Layers.Add(PointsLayer);
            }
        }

        public void RefreshPointsOnMap()
        {
            CreatePointsLayer();
            _pointFeatures.Clear();
            // Only points with Visible set get a pin. Hidden points vanish from the layer on each
            // rebuild.
            foreach (var point in App.Locator.PointsAndRoutes.Points.Where(x => x.Visible))
            {
                var featurePoint = new PointFeature(SphericalMercator.FromLonLat(point.X, point.Y).ToMPoint());
                featurePoint.Styles.Add(CreateLabelStyleForPoint(point.Name));
                _pointFeatures.Add(featurePoint);
            }

            PointsLayer.Features = _pointFeatures;
            App.Locator.Map.MapControl.RefreshGraphics();
        }

        public void RefreshPointOnMap(BelmetecPoint point)
        {
            var mercatorPoint = SphericalMercator.FromLonLat(point.X, point.Y);
            // Same exact-coordinate match as in EditPoint. When no pin matches, nothing is
            // redrawn.
            var featurePoint = _pointFeatures.FirstOrDefault(x => x.Point.X == mercatorPoint.x && x.Point.Y == mercatorPoint.y);
            if (featurePoint != null)
            {
                featurePoint.Styles.Clear();
                featurePoint.Styles.Add(CreateLabelStyleForPoint(point.Name));
                App.Locator.Map.MapControl.RefreshGraphics();
            }
        }
        
        public void ZoomToFeature(BelmetecPoint selectedPoint)
        {
            // This only flips the flag. No pins are rebuilt here, so a newly visible point is
            // drawn only after the next RefreshPointsOnMap.
            if (!selectedPoint.Visible)
                selectedPoint.Visible = true;
            App.Locator.Map.MapStateViewModel.NavigateToPoint(
                SphericalMercator.FromLonLat(selectedPoint.X, selectedPoint.Y).ToMPoint(), 3);
        }
    }
}
