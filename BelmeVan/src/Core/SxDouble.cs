/*
 * Parses double values with the invariant culture, so '.' is always the decimal separator whatever
 * the user's locale.
 */
namespace BelmeVan.Core
{
    using System.Globalization;

    public static class SxDouble
    {
        public static bool TryParseInvariant(string s, NumberStyles style, out double result)
        {
            return double.TryParse(s, style, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// NumberStyles.Any also accepts thousands separators and exponents; e.g. "1,234.5" gives
        /// 1234.5.
        /// </summary>
        public static bool TryParseInvariant(this string s, out double result)
        {
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Throws on null or unparsable input, unlike the TryParse forms.
        /// </summary>
        public static double ParseInvariant(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
