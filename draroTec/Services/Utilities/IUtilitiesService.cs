/*
 * Contract with a single string-in, string-out helper for possibly null values.
 */
using System;

namespace draroTec.Services.Utilities
{
    public interface IUtilitiesService
    {
        String NullToEmptyString(String value);
    }
}
