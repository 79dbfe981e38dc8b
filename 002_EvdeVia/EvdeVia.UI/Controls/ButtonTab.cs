using System.Windows;
using System.Windows.Controls;

namespace EvdeVia.UI.Controls;

/// <summary>A navigation tab: a flat button that shows whether its page is the active one.</summary>
public class ButtonTab : Button
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ButtonTab), new PropertyMetadata(false, (d, e) =>
            ((ButtonTab)d).FontWeight = (bool)e.NewValue ? FontWeights.SemiBold : FontWeights.Normal));

    public ButtonTab()
    {
        Padding = new Thickness(16, 6, 16, 6);
        Background = System.Windows.Media.Brushes.Transparent;
        BorderThickness = new Thickness(0);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
}
