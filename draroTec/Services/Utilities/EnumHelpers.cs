using System;
using System.ComponentModel;
using System.Linq;
using draroTec.Model.BelmetecMaps;

namespace draroTec.Services.Utilities
{
    /// <summary>
    /// Conversions between enum values and their [Description] strings.
    /// </summary>
    public static class EnumHelpers
    {
        /// <summary>
        /// The value's [Description], or its name when it has none.
        /// </summary>
        public static string Description(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return (field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute)
                ?.Description ?? value.ToString();
        }

        /// <summary>
        /// The value whose description is the given text. Null or an unknown text gives the default
        /// value, so rows with such a stored text still load.
        /// </summary>
        public static T GetValueFromDescription<T>(this string description) where T : struct, Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>().FirstOrDefault(x => x.Description() == description);
        }

        /// <summary>
        /// The map type description for a service name taken from a URL, for example
        /// "Mapa_podstawowa_draroTec"; null when no map has that name.
        /// </summary>
        public static string MapNameToMapType(string mapName)
        {
            return Enum.GetValues(typeof(BelmetecMapTypes)).Cast<BelmetecMapTypes>().Select(x => x.Description())
                .FirstOrDefault(x => x.Equals(mapName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
