using draroTec.Controls;
using Xamarin.Forms;

namespace draroTec.Views.BelmetecMaps
{
    /// <summary>
    /// The static legend picture of a thematic map, shown when working offline; pinching zooms it.
    /// </summary>
    public class LegendPage : ContentPage
    {
        public LegendPage(string pathToStaticLegend, string title)
        {
            Title = title;
            Content = new ZoomScrollView { Content = new Image { Source = pathToStaticLegend } };
        }
    }
}
