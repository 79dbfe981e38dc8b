using EvdeVia.ViewModel;

namespace EvdeVia.View.Controls;

/// <summary>Launcher settings (SettingsViewModel) above the world-access section of the ApplicationViewModel it sits in.</summary>
public partial class SettingsUserControl : System.Windows.Controls.UserControl
{
    public SettingsUserControl()
    {
        InitializeComponent();
        // Only the launcher panel binds to SettingsViewModel. The world-access section keeps the
        // inherited DataContext.
        LauncherSettingsPanel.DataContext = App.GetService<SettingsViewModel>();
    }
}
