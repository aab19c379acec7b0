// Stand-in for Mapsui.UI.Forms (Mapsui 4's Xamarin.Forms map control): colour conversions.
using System;

namespace Mapsui.UI.Forms.Extensions
{
    public static class ColorExtensions
    {
        public static Mapsui.Styles.Color ToMapsui(this Xamarin.Forms.Color color)
        {
            return new Mapsui.Styles.Color(ToByte(color.R), ToByte(color.G), ToByte(color.B), ToByte(color.A));
        }

        public static Xamarin.Forms.Color ToForms(this Mapsui.Styles.Color color)
        {
            return Xamarin.Forms.Color.FromRgba(color.R, color.G, color.B, color.A);
        }

        private static int ToByte(double component) => (int)Math.Round(component * 255);
    }
}
