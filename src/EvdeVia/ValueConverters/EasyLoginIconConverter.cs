/*
 * Resolves an easy-login icon reference, given either as an id or as a file name, to a bitmap
 * loaded from the current game profile's icon directory.
 */
using EvdeVia.Helpers;
using EvdeVia.ViewModel;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace EvdeVia.ValueConverters;

public class EasyLoginIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Try to find by Id (int) or IconName (string)
        EasyLoginIcon iconItem = null;
        var easyLoginVm = App.GetService<EasyLoginViewModel>();

        if (value is int iconId)
        {
            // The view model comes from the service lookup, and if it is null the null-conditional
            // leaves iconItem null, so null is returned.
            iconItem = easyLoginVm?.EasyLoginIcons.FirstOrDefault(x => x.Id == iconId);
        }
        else if (value is string iconName)
        {
            iconItem = easyLoginVm?.EasyLoginIcons.FirstOrDefault(x => x.IconName == iconName);
        }

        if (iconItem == null)
            return null;

        var iconPath = Path.Combine(GameProfile.Current.EasyLoginIconsDirectory, iconItem.IconName);
        // IgnoreImageCache together with OnLoad reads the whole file immediately, so an icon
        // replaced at the same path shows its new content.
        return BitmapFrame.Create(
            new Uri(iconPath),
            BitmapCreateOptions.IgnoreImageCache,
            BitmapCacheOption.OnLoad);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Converting back gives the icon's file name, not its id.
        return (value as EasyLoginIcon)?.IconName;
    }
}
