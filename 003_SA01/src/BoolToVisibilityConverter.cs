/*
 * A WPF converter from a bool to Visible or Collapsed and back; a parameter can invert both
 * directions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SA01
{
    /// <summary>
    /// true shows the element and false collapses it; ConverterParameter=True turns this around.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        static bool Inverted(object parameter)
        {
            bool inverted;
            // A null parameter, or one that does not parse as a bool, leaves the mapping
            // uninverted; "true" in any letter case inverts it.
            return parameter != null && bool.TryParse(parameter.ToString(), out inverted) && inverted;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value counts as false.
            bool visible = value is bool && (bool)value;
            return visible != Inverted(parameter) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and non-Visibility values count as not visible.
            return (value is Visibility && (Visibility)value == Visibility.Visible) != Inverted(parameter);
        }
    }
}
