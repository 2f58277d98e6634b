namespace BelmeVan.Converters
{
    using System;
    using System.Windows.Data;

    /// <summary>
    /// Double to string converter. 
    /// Double numbers are always converted to string by using it.
    /// </summary>
    [ValueConversion(typeof(double), typeof(string))]
    public class DoubleConverter : IValueConverter
    {
        /// <summary>
        /// Converts from double to string.
        /// </summary>
        /// <param name="value">Double value to convert.</param>
        /// <param name="targetType">Target type. Should be string.</param>
        /// <param name="parameter">Parameter. Not used.</param>
        /// <param name="culture">Culture of the converter.</param>
        /// <returns>Converted value. Null if invalid types or values are specified.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-double input, including a boxed float or int, yields null.
            if (!(value is double))
            {
                return null;
            }

            // Current culture with two decimals and group separators, e.g. 1234.567 shows as
            // "1,234.57" in en-US.
            return ((double)value).ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Converts from string to double.
        /// </summary>
        /// <param name="value">String value to convert.</param>
        /// <param name="targetType">Target type. Should be double.</param>
        /// <param name="parameter">Parameter. Not used.</param>
        /// <param name="culture">Culture of the converter.</param>
        /// <returns>Converted value. Returns 0 if something is wrong.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string inputString = value as string;
            // Empty or non-string input becomes 0.0 rather than an error.
            if ((inputString == null) || String.IsNullOrEmpty(inputString))
            {
                return 0.0;
            }

            double result;
            return double.TryParse(inputString,
                                    System.Globalization.NumberStyles.Number,
                                    System.Globalization.CultureInfo.CurrentCulture,
                                    out result) ? result : 0;
        }
    }
}
