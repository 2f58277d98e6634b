/*
 * Formats numbers with invariant format info, with overloads for double, float, int and uint, plus
 * an object overload that dispatches among them. IsNumber tests for the same four types.
 * SxConverter builds point strings from the double overload, and the default format emits no group
 * separators, so its ',' and ';' separators do not clash with the digits.
 */
namespace BelmeVan.Core
{
    using System;

    public static class SxNumber
    {
        /// <summary>
        /// Uses the general format; e.g. 1234.5 gives "1234.5".
        /// </summary>
        public static string ToInvariantString(this double number)
        {
            return number.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        public static string ToInvariantString(double number, uint decimalPlaces)
        {
            // Fixed-point output rounded to the given decimals; e.g. (3.14159, 2) gives "3.14",
            // and 0 decimals gives no decimal point.
            return number.ToString("F" + decimalPlaces.ToString(), System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        public static string ToInvariantString(this float number)
        {
            return number.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        public static string ToInvariantString(this int number)
        {
            return number.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        public static string ToInvariantString(this uint number)
        {
            return number.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Each cast matches the type just tested, so the call goes to the typed overload rather
        /// than back to this one; any other boxed type, such as long or decimal, gives null.
        /// </summary>
        public static string ToInvariantString(this object number)
        {
            if (number is System.Double) { return ToInvariantString((double)number); }
            if (number is System.Single) { return ToInvariantString((float)number); }
            if (number is System.Int32) { return ToInvariantString((int)number); }
            if (number is System.UInt32) { return ToInvariantString((uint)number); }
            return null;
        }

        public static bool IsNumber(this object number)
        {
            // Tests the same four types as ToInvariantString(object), so this is true exactly when
            // that method returns non-null.
            return ((number is System.UInt32) || (number is System.Int32) || (number is System.Double) || (number is System.Single));
        }
    }
}
