/*
 * Parses Int32 values with the invariant culture; the fallback overload builds on the two-argument
 * extension form and its fixed style set.
 */
namespace BelmeVan.Core
{
    using System;
    using System.Globalization;

    public static class SxInt32
    {
        public static bool TryParseInvariant(string s, NumberStyles style, out int result)
        {
            return Int32.TryParse(s, style, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParseInvariant(this string s, out int result)
        {
            // AllowDecimalPoint lets "12.0" parse as 12, but "12.5" fails because the fractional
            // digits are not zero; "5-" gives -5, and "1,000" fails because thousands separators
            // are not allowed.
            return Int32.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
        }

        public static int TryParseInvariant(string s, int fallbackValue)
        {
            int result;
            // Returns the fallback on any failure; e.g. ("abc", -1) gives -1, and so does null.
            return TryParseInvariant(s, out result) ? result : fallbackValue;
        }
    }
}
