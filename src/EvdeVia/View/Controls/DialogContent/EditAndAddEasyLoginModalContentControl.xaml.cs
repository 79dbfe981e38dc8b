using EvdeVia.Helpers;

namespace EvdeVia.View.Controls.DialogContent;

/// <summary>The Easy Login account form shown in the add and edit dialogs.</summary>
public partial class EditAndAddEasyLoginModalContentControl : System.Windows.Controls.UserControl
{
    public EditAndAddEasyLoginModalContentControl()
    {
        InitializeComponent();
        // Read once per form instance; groups added later appear only in a newly created form.
        LoginGroupSelector.ItemsSource = ServerConfiguration.GetAvailableLoginGroups();
    }
}
