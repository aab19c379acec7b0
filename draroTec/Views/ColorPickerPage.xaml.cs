/*
 * A popup page that lets the user pick a color for either a route or a shapefile item, whichever
 * was passed to the constructor. Each constructor places the picker's pointer ring at the X and Y
 * positions stored on the item. Each color change is previewed on the color label. On OK, the item
 * gets the ring positions and the picked color, converted to a Mapsui color, and is then stored
 * and redrawn on the map. Cancel closes the popup without writing anything back.
 */
namespace draroTec.Views
{
    public partial class ColorPickerPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Only one of these two fields is set, depending on which constructor ran; the OK handler
        /// checks the route first.
        /// </summary>
        private readonly draroTec.Model.DatabaseItems.BelmetecRoute _currentRoute;
        private readonly draroTec.Model.Shapefile.BelmetecShp _currentShp;

        public ColorPickerPage(draroTec.Model.DatabaseItems.BelmetecRoute route)
        {
            this.InitializeComponent();
            this._currentRoute = route;
            this.ColorPickerName.PointerRingPositionXUnits = route.PositionXInColorPicker;
            this.ColorPickerName.PointerRingPositionYUnits = route.PositionYInColorPicker;
        }

        public ColorPickerPage(draroTec.Model.Shapefile.BelmetecShp shp)
        {
            this.InitializeComponent();
            this._currentShp = shp;
            this.ColorPickerName.PointerRingPositionXUnits = shp.PositionXInColorPicker;
            this.ColorPickerName.PointerRingPositionYUnits = shp.PositionYInColorPicker;
        }

        private void ColorPicker_PickedColorChanged(
            object sender,
            Xamarin.Forms.Color e)
        {
            this.ColorLabel.BackgroundColor = e;
        }

        private async void ButtonOk_OnClicked(object sender, System.EventArgs e)
        {
            if (this._currentRoute != null)
            {
                this._currentRoute.PositionXInColorPicker =
                    this.ColorPickerName.PointerRingPositionXUnits;

                this._currentRoute.PositionYInColorPicker =
                    this.ColorPickerName.PointerRingPositionYUnits;

                this._currentRoute.RouteColorAsColor =
                    Mapsui.UI.Forms.Extensions.ColorExtensions.ToMapsui(this.ColorPickerName.PickedColor);

                // A route whose RouteId is 0 keeps the new color and positions in memory only; it
                // is not saved or redrawn.
                if (this._currentRoute.RouteId != 0)
                {
                    await App.Database.SaveRouteAsync(this._currentRoute);

                    App.Locator.Map.MapRouteViewModel.RefreshRouteOnMap(this._currentRoute);
                }
            }

            else if (this._currentShp != null)
            {
                this._currentShp.PositionXInColorPicker =
                    this.ColorPickerName.PointerRingPositionXUnits;

                this._currentShp.PositionYInColorPicker =
                    this.ColorPickerName.PointerRingPositionYUnits;

                this._currentShp.ShpColorAsColor =
                    Mapsui.UI.Forms.Extensions.ColorExtensions.ToMapsui(this.ColorPickerName.PickedColor);

                await App.Database.SaveShpAsync(this._currentShp);

                App.Locator.Map.MapShpViewModel.RefreshShapefileOnMap(this._currentShp, "");
            }

            // The popup closes after OK in every case, including when nothing was saved.
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }

        private async void ButtonCancel_OnClicked(object sender, System.EventArgs e)
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }
    }
}
