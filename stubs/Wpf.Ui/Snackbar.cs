// STAND-IN for WPF-UI's Snackbar control and snackbar service: a bar that shows a title and a
// message for a few seconds, and the service that drives the registered bar.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Common;

namespace Wpf.Ui.Controls
{
    public class Snackbar : Border
    {
        private readonly TextBlock title = new() { FontWeight = FontWeights.SemiBold };
        private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
        private readonly DispatcherTimer timer;

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            VerticalAlignment = VerticalAlignment.Bottom;
            HorizontalAlignment = HorizontalAlignment.Center;
            Margin = new Thickness(24);
            Padding = new Thickness(16, 10, 16, 10);
            CornerRadius = new CornerRadius(6);
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x28));
            System.Windows.Documents.TextElement.SetForeground(this, Brushes.White);
            Child = new StackPanel { Children = { title, message } };
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) => Hide();
        }

        public SymbolRegular Icon { get; private set; }

        public void Show(string title, string message, SymbolRegular icon)
        {
            // The icon is not drawn here: Warning20 only puts a warning mark before the title
            // text, whereas the WPF-UI Snackbar shows the icon as a symbol.
            this.title.Text = (icon == SymbolRegular.Warning20 ? "⚠ " : "") + title;
            this.message.Text = message;
            Icon = icon;
            Visibility = Visibility.Visible;
            timer.Stop();
            timer.Start();
        }

        public void Hide()
        {
            timer.Stop();
            Visibility = Visibility.Collapsed;
        }
    }
}

namespace Wpf.Ui.Mvvm.Contracts
{
    public interface ISnackbarService
    {
        void SetSnackbarControl(Wpf.Ui.Controls.Snackbar snackbar);
        bool Show(string title, string message, SymbolRegular icon);
        bool Hide();
    }
}

namespace Wpf.Ui.Mvvm.Services
{
    public class SnackbarService : Wpf.Ui.Mvvm.Contracts.ISnackbarService
    {
        private Wpf.Ui.Controls.Snackbar? snackbar;

        public void SetSnackbarControl(Wpf.Ui.Controls.Snackbar snackbar) => this.snackbar = snackbar;

        public bool Show(string title, string message, SymbolRegular icon)
        {
            if (snackbar is null) return false;
            snackbar.Show(title, message, icon);
            return true;
        }

        public bool Hide()
        {
            if (snackbar is null) return false;
            snackbar.Hide();
            return true;
        }
    }
}
