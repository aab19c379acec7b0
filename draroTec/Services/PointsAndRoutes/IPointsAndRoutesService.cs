/*
 * Declares the queries for stored points and routes, each returned as an observable collection.
 */
using System.Collections.ObjectModel;
using draroTec.Model.DatabaseItems;

namespace draroTec.Services.PointsAndRoutes
{
    public interface IPointsAndRoutesService
    {
        ObservableCollection<BelmetecPoint> GetPoints();
        ObservableCollection<BelmetecRoute> GetRoutes();
    }
}
