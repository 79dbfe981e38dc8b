// STAND-IN for WPF-UI's Wpf.Ui.Appearance.Accent: puts the accent colours and brushes into the
// application resources.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>
/// Secondary shade moves a quarter toward white for Dark, toward black otherwise; without an
/// Application nothing changes.
/// </summary>
public enum ThemeType
{
    Unknown,
    Dark,
    Light
}

public static class Accent
{
    public static void Apply(Color systemAccent, ThemeType themeType = ThemeType.Light, bool systemGlassEffect = false)
    {
        if (Application.Current is not { } application) return;
        var resources = application.Resources;
        var secondary = Shade(systemAccent, themeType == ThemeType.Dark ? 0.25 : -0.25);
        resources["SystemAccentColor"] = systemAccent;
        resources["SystemAccentColorSecondary"] = secondary;
        resources["SystemAccentBrush"] = new SolidColorBrush(systemAccent);
        resources["SystemAccentBrushSecondary"] = new SolidColorBrush(secondary);
        resources["SystemGlassEffect"] = systemGlassEffect;
    }

    private static Color Shade(Color color, double amount)
    {
        byte Mix(byte channel) => (byte)Math.Clamp(amount >= 0 ? channel + (255 - channel) * amount : channel * (1 + amount), 0, 255);
        return Color.FromArgb(color.A, Mix(color.R), Mix(color.G), Mix(color.B));
    }
}
