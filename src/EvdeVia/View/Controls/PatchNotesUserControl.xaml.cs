using EvdeVia.ViewModel;

namespace EvdeVia.View.Controls;

/// <summary>The patch notes of the news feed.</summary>
public partial class PatchNotesUserControl : System.Windows.Controls.UserControl
{
    public PatchNotesUserControl()
    {
        InitializeComponent();
        // Shares the NewsViewModel service instance with the news page.
        DataContext = App.GetService<NewsViewModel>();
    }
}
