using System.Windows;
using System.Windows.Data;
using EvdeVia.ValueConverters;
using EvdeVia.ViewModel;

namespace EvdeVia.View.Controls;

/// <summary>
/// The launcher's primary first page. News remains the readable surface,
/// while this page also owns the server target and Play command.
/// </summary>
public partial class NewsUserControl : System.Windows.Controls.UserControl
{
    public NewsUserControl()
    {
        InitializeComponent();
        // Only the news list uses NewsViewModel. The rest of the page keeps the inherited
        // ApplicationViewModel that owns the server target and Play.
        NewsItems.DataContext = App.GetService<NewsViewModel>();
        Loaded += NewsUserControl_OnLoaded;
        // The dropdown lives in this page's visual tree rather than the
        // window chrome, so it has its own permission handshake with the
        // modal dialog: a popup left open by earlier activity must not
        // stay interactive underneath a newly arrived modal.
        Unloaded += (_, _) => CloseLoginServerSelector();
    }

    private void NewsUserControl_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The selector is disabled while the root dialog is shown. This is bound in Loaded because
        // the window is only reachable once the page is in a window's tree.
        if (Window.GetWindow(this) is MainWindow window)
        {
            LoginServerSelector.SetBinding(
                UIElement.IsEnabledProperty,
                new Binding("IsShown")
                {
                    Source = window.RootDialog,
                    Converter = new InvertableBooleanConverter()
                });
        }

        if (DataContext is not ApplicationViewModel viewModel)
            return;

        // Each load re-queries the login servers so the target list is not left over from an
        // earlier visit.
        viewModel.RefreshLoginServers(true);
    }

    private void LoginServerSelector_OnDropDownOpened(object sender, EventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            // Only one dropdown is open at a time. Focus is not restored so it stays with this
            // selector.
            window.CloseGameSelector(restoreFocus: false);
        }

        if (DataContext is not ApplicationViewModel viewModel)
            return;

        viewModel.RefreshLoginServers(true);
    }

    private void LoginServerSelector_OnAvailabilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox selector)
            return;

        // Closes the popup once the selector is disabled (a dialog appeared) or hidden.
        // SetCurrentValue keeps any binding on IsDropDownOpen.
        if (!selector.IsEnabled || !selector.IsVisible)
        {
            selector.SetCurrentValue(System.Windows.Controls.ComboBox.IsDropDownOpenProperty, false);
        }
    }

    internal void CloseLoginServerSelector()
    {
        LoginServerSelector.SetCurrentValue(System.Windows.Controls.ComboBox.IsDropDownOpenProperty, false);
    }
}
