/*
 * Turns a bool into Visible or Collapsed for XAML bindings and back again; the string parameter
 * "Invert" flips the mapping in both directions.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace EVNOVIO.Converters
{
    /// <summary>
    /// Converts a bool to Visibility. Pass parameter "Invert" for the reverse.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is bool b)
            {
                bool invert = parameter is string s && s == "Invert";
                // XOR with invert: true with "Invert" gives Collapsed, false with "Invert" gives
                // Visible; the parameter match is case-sensitive.
                return (b ^ invert) ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            if (value is Visibility v)
            {
                bool invert = parameter is string s && s == "Invert";
                return (v == Visibility.Visible) ^ invert;
            }
            return false;
        }
    }
}
