/*
 * Parses UInt32 values with the invariant culture; the extension form and ParseInvariant share one
 * style set, but ParseInvariant throws where the extension form returns false.
 */
namespace BelmeVan.Core
{
    using System;
    using System.Globalization;

    public static class SxUInt32
    {
        public static bool TryParseInvariant(string s, NumberStyles style, out uint result)
        {
            return UInt32.TryParse(s, style, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParseInvariant(this string s, out uint result)
        {
            // A sign is allowed, yet "-5" still fails with false; "7.00" gives 7, and "7.5" fails.
            return UInt32.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
        }

        public static uint ParseInvariant(string s)
        {
            // Throws on null, malformed or out-of-range input.
            return UInt32.Parse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        }
    }
}
