using Xamarin.Forms;

namespace draroTec.Controls
{
    /// <summary>
    /// The badge's round background: a box whose corners are rounded by BadgeCornerRadius.
    /// </summary>
    public class CircleView : BoxView
    {
        public static readonly BindableProperty BadgeCornerRadiusProperty = BindableProperty.Create(nameof(BadgeCornerRadius),
            typeof(double), typeof(CircleView), 0d, propertyChanged: (b, _, radius) => ((CircleView)b).CornerRadius = (double)radius);

        public double BadgeCornerRadius
        {
            get => (double)GetValue(BadgeCornerRadiusProperty);
            set => SetValue(BadgeCornerRadiusProperty, value);
        }
    }
}
