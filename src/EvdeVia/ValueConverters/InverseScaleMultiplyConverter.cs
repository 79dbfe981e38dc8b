/*
 * Divides a scale by an adaptive scale for a multi-binding; for example, 1.5 and 1.25 give 1.2.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvdeVia.ValueConverters;

public class InverseScaleMultiplyConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 2)
            return 1.0;

        // Inputs that are not doubles or are not positive count as 1.0, so the divisor is never
        // zero and the result is always positive.
        double scale = values[0] is double s && s > 0 ? s : 1.0;
        double adaptiveScale = values[1] is double adaptive && adaptive > 0 ? adaptive : 1.0;

        return scale / adaptiveScale;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => Array.Empty<object>();
}
