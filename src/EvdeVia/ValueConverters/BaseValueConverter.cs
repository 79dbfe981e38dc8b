/*
 * Lets a value converter be used straight from XAML as a markup extension. ProvideValue creates an
 * instance of T on first use and caches it in a static field, which is separate for each T because
 * it sits in a generic class. InvertableBooleanConverter uses itself as T.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace EvdeVia.ValueConverters;

/// <summary>A converter usable straight from XAML as a markup extension; one shared instance.</summary>
public abstract class BaseValueConverter<T> : MarkupExtension, IValueConverter where T : class, new()
{
    private static T? _converter;

    public override object ProvideValue(IServiceProvider serviceProvider) => _converter ??= new T();

    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

    public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
}

/// <summary>Inverts a boolean; the parameter "Normal" passes it through.</summary>
public class InvertableBooleanConverter : BaseValueConverter<InvertableBooleanConverter>
{
    /// <summary>
    /// A value that is not a bool converts to false whatever the parameter. ConvertBack repeats
    /// Convert because inverting twice restores the original value.
    /// </summary>
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag && (string.Equals(parameter as string, "Normal", StringComparison.OrdinalIgnoreCase) ? flag : !flag);

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Convert(value, targetType, parameter, culture);
}
