/*
 * Treats null, empty and the text "null" in any casing alike, returning an empty string; any other
 * string comes back unchanged.
 */
using System;

namespace draroTec.Services.Utilities
{
    public class UtilitiesService : IUtilitiesService
    {
        public string NullToEmptyString(string value)
        {
            if (string.IsNullOrEmpty(value) || value.ToLowerInvariant().Equals("null"))
                return string.Empty;
            else
                return value;
        }
    }
}
