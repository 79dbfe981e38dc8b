// STAND-IN for WPF-UI's Wpf.Ui.Common enums: only the members the launcher uses.
namespace Wpf.Ui.Common;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Success,
    Danger
}

public enum SymbolRegular
{
    Warning20,
    Rocket24
}
