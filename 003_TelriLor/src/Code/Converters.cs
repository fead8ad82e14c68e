/*
 * Value converters for bindings: a boolean becomes one of two settable colors (the menu variant
 * reuses this unchanged), and another converter inverts a boolean both ways.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace TelriLor.Code
{
    /// <summary>
    /// Converts a boolean to one of two colors.
    /// </summary>
    public class BooleanColorConverter : IValueConverter
    {
        public Color TrueColor { get; set; }
        public Color FalseColor { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, a non-boolean or false all give FalseColor.
            return value is bool b && b ? TrueColor : FalseColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a color equal to TrueColor maps back to true; if both colors are equal,
            // FalseColor also gives true.
            return value is Color c && c == TrueColor;
        }
    }

    /// <summary>
    /// Colors the active menu button.
    /// </summary>
    public class MenuColorConverter : BooleanColorConverter
    {
    }

    /// <summary>
    /// Negates a boolean.
    /// </summary>
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-boolean counts as false and so becomes true.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Uses the same rule as Convert, since negation undoes itself.
            return !(value is bool b && b);
        }
    }
}
