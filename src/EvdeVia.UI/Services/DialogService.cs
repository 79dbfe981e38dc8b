using EvdeVia.UI.Controls.Interfaces;

namespace EvdeVia.UI.Services;

public interface IDialogService
{
    void SetDialogControl(IDialogControl dialogControl);
    IDialogControl? GetDialogControl();
}

/// <summary>Hands the window's one dialog to the view models.</summary>
public class DialogService : IDialogService
{
    private IDialogControl? dialogControl;

    public void SetDialogControl(IDialogControl dialogControl) => this.dialogControl = dialogControl;

    public IDialogControl? GetDialogControl() => dialogControl;
}
