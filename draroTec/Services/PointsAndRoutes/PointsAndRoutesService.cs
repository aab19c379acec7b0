/*
 * Loads points and routes from the shared App.Database and returns each set wrapped in a new
 * observable collection on every call.
 */
using draroTec.Model.DatabaseItems;
using System.Collections.ObjectModel;

namespace draroTec.Services.PointsAndRoutes
{
    class PointsAndRoutesService : IPointsAndRoutesService
    {
        public ObservableCollection<BelmetecPoint> GetPoints()
        {
            var points = App.Database.GetPointsAsync();
            // The constructor copies the items, so adding to or removing from the returned
            // collection does not change the sequence read from the database.
            return new ObservableCollection<BelmetecPoint>(points);
        }

        public ObservableCollection<BelmetecRoute> GetRoutes()
        {
            var routes = App.Database.GetRoutesAsync();
            return new ObservableCollection<BelmetecRoute>(routes);
        }
    }
}
