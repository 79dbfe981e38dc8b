/*
 * Converts between a hex color string and a WPF Color, in whichever direction the input type
 * implies.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvdeVia.ValueConverters;

public class ColorStateToHexConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A string is parsed into a Color, and a Color is written as #AARRGGBB, so opaque red
        // becomes "#FFFF0000"; any other input gives the text for opaque black.
        if (value is string hex)
            return (Color)ColorConverter.ConvertFromString(hex);
        else if (value is Color color)
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        else
            return "#FF000000";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a Color gives Colors.Black; a Color gives the same #AARRGGBB text
        // that Convert produces.
        if (value is not Color color)
            return Colors.Black;

        return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
    }
}
