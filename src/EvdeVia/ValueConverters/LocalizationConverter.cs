/*
 * Looks up localized text through the LocalizationService resolved from the app host, and when
 * exactly two values are bound it uses one of them as the key.
 */
using EvdeVia.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace EvdeVia.ValueConverters;

public class LocalizationConverter : IMultiValueConverter
{
    private readonly string _key;
    private readonly string _alternativeKey;

    public LocalizationConverter(string key, string alternativeKey)
    {
        _key = key;
        _alternativeKey = alternativeKey;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var localizationService = App.AppHost.Services.GetRequiredService<LocalizationService>();

        // With any other number of values, the fixed key is tried first and then the alternative
        // key.
        if (values.Length != 2)
        {
            return localizationService.GetValue(_key) ?? localizationService.GetValue(_alternativeKey);
        }

        // The first string among the values is used as the key, so { someObject, "Title" } looks
        // up "Title"; if there is no string, or the lookup gives null, the alternative key is
        // used.
        var languageValue = values.FirstOrDefault(v => v is string);
        return localizationService.GetValue(languageValue?.ToString() ?? _alternativeKey) ?? localizationService.GetValue(_alternativeKey);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
