/*
 * Formats a display scale for a multi-binding, where values[0] is an auto flag and values[1] the
 * scale, producing either "Auto" or a whole-number percentage.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvdeVia.ValueConverters;

public class ScaleToPercentTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length == 0)
            return "Auto";

        bool isAuto = false;
        if (values.Length >= 1 && values[0] is bool b)
            isAuto = b;

        if (isAuto)
            return "Auto";

        double scale = 0.0;
        if (values.Length >= 2 && values[1] != null)
        {
            try
            {
                scale = System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return "Auto";
            }
        }

        if (scale <= 0)
            return "Auto";

        // Rounds to the nearest percent, so 1.254 gives "125%"; invariant culture keeps the text
        // the same in every locale.
        return ((int)Math.Round(scale * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
