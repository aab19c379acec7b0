/*
 * The page lets the user fill in a point or a route. Each constructor shows one region, binds the
 * given object and records whether the object is new and what name it had on opening. Save
 * compares the current name, lowercased, with the names from App.Database; on a clash it shows an
 * alert and keeps the page open, otherwise it pops the modal page and then raises the add or edit
 * event. Cancel raises Cancelled and then pops the page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;

namespace draroTec.Views.PointsAndRoutes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointOrRoutePage
    {
        /// <summary>
        /// True only when the object came in with both name and description empty; OnSaveClicked
        /// uses it to choose the add check over the edit check.
        /// </summary>
        private readonly bool _newPointOrRoute;
        /// <summary>
        /// Exactly one of this and the route flag is true, set by whichever constructor ran.
        /// </summary>
        private readonly bool _pointAddedOrEdited;
        private readonly bool _routeAddedOrEdited;
        private readonly BelmetecPoint _point;
        private readonly BelmetecRoute _route;
        /// <summary>
        /// Name as it was when the page opened; the edit check allows a clash only while the
        /// current name still equals it.
        /// </summary>
        private readonly string _pointOriginalName;
        private readonly string _routeOriginalName;

        public event EventHandler PointAdded;
        public event EventHandler PointEdited;
        public event EventHandler RouteAdded;
        public event EventHandler RouteEdited;
        public event EventHandler Cancelled;

        public PointOrRoutePage(BelmetecPoint point)
        {
            InitializeComponent();

            Title = AppResources.Point;
            PointsRegion.IsVisible = true;
            RoutesRegion.IsVisible = false;

            // For example, a point with an empty name and a description "x" is treated as an edit,
            // not an addition.
            if (string.IsNullOrEmpty(point.Name) && string.IsNullOrEmpty(point.Description))
            {
                _newPointOrRoute = true;
            }

            _pointAddedOrEdited = true;
            _routeAddedOrEdited = false;
            _point = point;
            _pointOriginalName = point.Name;

            BindingContext = _point;
        }

        public PointOrRoutePage(BelmetecRoute route)
        {
            InitializeComponent();

            Title = AppResources.Route;
            PointsRegion.IsVisible = false;
            RoutesRegion.IsVisible = true;

            if (string.IsNullOrEmpty(route.Name) && string.IsNullOrEmpty(route.Description))
            {
                _newPointOrRoute = true;
            }

            _pointAddedOrEdited = false;
            _routeAddedOrEdited = true;
            _route = route;
            _routeOriginalName = route.Name;

            BindingContext = _route;
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // The event is raised before the page is popped, and the pop is not animated.
            Cancelled?.Invoke(this, EventArgs.Empty);
            await Navigation.PopModalAsync(false);
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            if (_newPointOrRoute)
            {
                if (_pointAddedOrEdited)
                {
                    var points = App.Database.GetPointsAsync();
                    // Names are lowercased with ToLowerInvariant, so "Home" clashes with an
                    // existing "home". This add path compares against every stored point.
                    var namesToCompare = points.Select(x => x.Name.ToLowerInvariant()).ToList();

                    if (namesToCompare.Contains(_point.Name.ToLowerInvariant()))
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.PointExists, "OK");
                        return;
                    }

                    // The page is popped first; PointAdded is raised only after the pop completes.
                    await Navigation.PopModalAsync(false);
                    OnPointAdded();
                }
                else if (_routeAddedOrEdited)
                {
                    var routes = App.Database.GetRoutesAsync();
                    var namesToCompare = routes.Select(x => x.Name.ToLowerInvariant()).ToList();

                    if (namesToCompare.Contains(_route.Name.ToLowerInvariant()))
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.RouteExists, "OK");
                        return;
                    }

                    await Navigation.PopModalAsync(false);
                    OnRouteAdded();
                }
            }
            else
            {
                if (_pointAddedOrEdited)
                {
                    var points = App.Database.GetPointsAsync();
                    // The edited point's own row is excluded by PointId, so it never clashes with
                    // itself.
                    var namesToCompare = points.Where(x => x.PointId != _point.PointId).Select(x => x.Name.ToLowerInvariant()).ToList();

                    // When editing, a match is ignored while the name equals the one the page
                    // opened with, and the item's own row is left out: a colour change may have
                    // saved it with the edited name already.
                    if (namesToCompare.Contains(_point.Name.ToLowerInvariant()) && _pointOriginalName != _point.Name)
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.PointExists, "OK");
                        return;
                    }

                    await Navigation.PopModalAsync(false);
                    OnPointEdited();
                }
                else
                {
                    var routes = App.Database.GetRoutesAsync();
                    var namesToCompare = routes.Where(x => x.RouteId != _route.RouteId).Select(x => x.Name.ToLowerInvariant()).ToList();

                    // Example: a route opened as "River" and renamed "Lake" while another route is
                    // "lake" gets the alert; left as "River" it passes even if another "river"
                    // exists.
                    if (namesToCompare.Contains(_route.Name.ToLowerInvariant()) && _routeOriginalName != _route.Name)
                    {
                        await DisplayAlert(AppResources.Warning, AppResources.RouteExists, "OK");
                        return;
                    }

                    await Navigation.PopModalAsync(false);
                    OnRouteEdited();
                }
            }
        }

        private void OnPointAdded()
        {
            PointAdded?.Invoke(this, EventArgs.Empty);
        }

        private void OnPointEdited()
        {
            PointEdited?.Invoke(this, EventArgs.Empty);
        }

        private void OnRouteAdded()
        {
            RouteAdded?.Invoke(this, EventArgs.Empty);
        }

        private void OnRouteEdited()
        {
            RouteEdited?.Invoke(this, EventArgs.Empty);
        }

        private void RouteColor_OnTapped(object sender, System.EventArgs e)
        {
            // Passes the bound route to the shared PickColorCommand; when that command is null,
            // the tap does nothing.
            App.Locator.PointsAndRoutes.PickColorCommand?.Execute(_route);
        }
    }
}
