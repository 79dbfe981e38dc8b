/*
 * Turns an ApplicationPage value into a newly created page control for WPF binding, so each
 * conversion builds a fresh control instance.
 */
using EvdeVia.Model;
using EvdeVia.View.Controls;
using EvdeVia.ViewModel;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace EvdeVia.ValueConverters;

public class ApplicationPageValueConverter : BaseValueConverter<ApplicationPageValueConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        switch ((ApplicationPage)value)
        {
            case ApplicationPage.News:
                return new NewsUserControl();
            case ApplicationPage.EasyLogin:
                // This is the only page given a DataContext, and it is taken from the
                // application's service lookup.
                return new EasyLoginUserControl { DataContext = App.GetService<EasyLoginViewModel>() };
            case ApplicationPage.Settings:
                return new SettingsUserControl();
            case ApplicationPage.PatchNotes:
                return new PatchNotesUserControl(); // patch notes
            default:
                // A page value with no case here breaks into an attached debugger and produces no
                // content.
                System.Diagnostics.Debugger.Break();
                return null;
        }
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The conversion is one-way, and converting back throws.
        throw new NotImplementedException();
    }
}
