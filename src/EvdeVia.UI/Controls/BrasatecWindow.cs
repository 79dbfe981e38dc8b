using System.Windows;

namespace EvdeVia.UI.Controls;

/// <summary>The launcher's borderless window: the content draws its own title bar and resize frame.</summary>
public class BrasatecWindow : Window
{
    public BrasatecWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
    }
}
