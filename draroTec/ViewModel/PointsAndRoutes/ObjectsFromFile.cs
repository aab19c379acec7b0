/*
 * Four categories for points and routes, with None as the extra value.
 */
namespace draroTec.ViewModel.PointsAndRoutes
{
    public enum ObjectsFromFile
    {
        Point, Route, Other, None
    }
}
