/*
 * Maps a background image id to the matching entry in SettingsViewModel.BackgroundImages, and maps
 * an entry back to its id.
 */
using EvdeVia.Services;
using EvdeVia.ViewModel;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace EvdeVia.ValueConverters;

public class BackgroundImageValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int imageId)
            return SettingsViewModel.BackgroundImages.FirstOrDefault(x => x.Id == imageId);

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (value as BackgroundImage)?.Id;
    }
}
