using System;
using System.Globalization;
using Xamarin.Forms;

namespace draroTec.Helpers.Converters
{
    /// <summary>
    /// Turns a bool into its opposite, both ways.
    /// </summary>
    public class BooleanFalseToBooleanTrueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    public class InverseBooleanConverter : BooleanFalseToBooleanTrueConverter
    {
    }

    /// <summary>
    /// True when the value is set, false for null.
    /// </summary>
    public class NullToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class IsNotNullConverter : NullToBooleanConverter
    {
    }

    /// <summary>
    /// True when the stroke colour is set and not fully transparent.
    /// </summary>
    public class StrokeToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is Color color && color.A > 0;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// An image file name becomes an image source; anything else gives no image.
    /// </summary>
    public class StringToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string file && file.Length > 0 ? ImageSource.FromFile(file) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Shows IfTrue or IfFalse for a bool.
    /// </summary>
    public class BooleanConverter : IValueConverter
    {
        public string IfTrue { get; set; }

        public string IfFalse { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? IfTrue : IfFalse;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Equals(value, IfTrue);
    }

    /// <summary>
    /// Row background from IsEnabled: none while enabled, grey while disabled.
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool enabled && !enabled ? Color.FromHex("#EEEEEE") : Color.Transparent;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Row background from Selected: highlighted while selected.
    /// </summary>
    public class BoolToBackgroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool selected && selected ? Color.FromHex("#BBDEFB") : Color.Transparent;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Shows a number with a dot as the decimal separator under any culture.
    /// </summary>
    public class CommaToDotConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace(',', '.');

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
