using System.Windows;
using Wpf.Ui.Common;

namespace EvdeVia.UI.Controls.Interfaces;

/// <summary>The launcher's modal dialog as view models fill and show it.</summary>
public interface IDialogControl
{
    enum ButtonPressed
    {
        None,
        Undefined,
        Left,
        Right
    }

    string ButtonLeftName { get; set; }
    string ButtonRightName { get; set; }
    string? Title { get; set; }
    string? Message { get; set; }
    object? Footer { get; set; }
    object? Content { get; set; }
    Visibility ButtonLeftVisibility { get; set; }
    Visibility ButtonRightVisibility { get; set; }
    ControlAppearance ButtonLeftAppearance { get; set; }
    ControlAppearance ButtonRightAppearance { get; set; }
    bool IsHyperlinkShown { get; set; }
    string? HyperlinkUrl { get; set; }
    string? HyperlinkText { get; set; }
    double DialogWidth { get; set; }
    double DialogHeight { get; set; }
    bool CanCloseByOuterArea { get; set; }

    /// <summary>Shows the dialog and completes with the button that closed it.</summary>
    Task<ButtonPressed> ShowAndWaitAsync(bool hideAfterClick);

    void Hide();
}
