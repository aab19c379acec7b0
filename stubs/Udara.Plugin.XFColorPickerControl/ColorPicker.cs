// Stand-in for Udara.Plugin.XFColorPickerControl: a colour gradient whose pointer ring position picks a colour.
using System;
using Xamarin.Forms;

namespace Udara.Plugin.XFColorPickerControl
{
    /// <summary>
    /// A gradient with the hue running left to right (red to red) and, top to bottom, white to the full hue
    /// to black. The pointer ring position is in units of the view's size (0..1); moving it sets PickedColor
    /// and raises PickedColorChanged. The host draws the gradient with ColorAt and sets the position on touch.
    /// </summary>
    public class ColorPicker : View
    {
        public static readonly BindableProperty PointerRingPositionXUnitsProperty = BindableProperty.Create(
            nameof(PointerRingPositionXUnits), typeof(double), typeof(ColorPicker), 0.5, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((ColorPicker)b).Pick());

        public static readonly BindableProperty PointerRingPositionYUnitsProperty = BindableProperty.Create(
            nameof(PointerRingPositionYUnits), typeof(double), typeof(ColorPicker), 0.5, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((ColorPicker)b).Pick());

        public event EventHandler<Color> PickedColorChanged;

        public double PointerRingPositionXUnits
        {
            get => (double)GetValue(PointerRingPositionXUnitsProperty);
            set => SetValue(PointerRingPositionXUnitsProperty, value);
        }

        public double PointerRingPositionYUnits
        {
            get => (double)GetValue(PointerRingPositionYUnitsProperty);
            set => SetValue(PointerRingPositionYUnitsProperty, value);
        }

        public Color PickedColor { get; private set; } = ColorAt(0.5, 0.5);

        /// <summary>
        /// The gradient's colour at a point given in units of the view's size.
        /// </summary>
        public static Color ColorAt(double xUnits, double yUnits) =>
            Color.FromHsla(Math.Clamp(xUnits, 0, 1), 1, 1 - Math.Clamp(yUnits, 0, 1));

        private void Pick()
        {
            PickedColor = ColorAt(PointerRingPositionXUnits, PointerRingPositionYUnits);
            PickedColorChanged?.Invoke(this, PickedColor);
        }
    }
}
