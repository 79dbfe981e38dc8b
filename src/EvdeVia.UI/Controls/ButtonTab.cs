using System.Windows;
using System.Windows.Controls;

namespace EvdeVia.UI.Controls;

/// <summary>A navigation tab: a flat button.</summary>
public class ButtonTab : Button
{
    public ButtonTab()
    {
        Padding = new Thickness(16, 6, 16, 6);
        Background = System.Windows.Media.Brushes.Transparent;
        BorderThickness = new Thickness(0);
    }
}
