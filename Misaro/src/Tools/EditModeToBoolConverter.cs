/*
 * Converts between an enum value and a bool for WPF bindings. Convert gives true only when the
 * enum member's name equals the string parameter. ConvertBack turns true into the
 * ConnectorEditMode member named by that parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Misaro.Tools
{
    public class EditModeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is Enum)
                {
                    var par = parameter as string;
                    if (par != null)
                    {
                        // Enum.GetName returns null for a value with no named member, so such
                        // values compare as false.
                        return Enum.GetName(value.GetType(), value) == par;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool && (bool)value)
            {
                var par = parameter as string;
                if (par != null)
                {
                    // Enum.Parse throws for a name that is not a ConnectorEditMode member, and
                    // this method has no catch.
                    return Enum.Parse(typeof(ConnectorEditMode), par);
                }
            }
            // Returning UnsetValue for false leaves the bound source unchanged.
            return DependencyProperty.UnsetValue;
        }
    }

}
