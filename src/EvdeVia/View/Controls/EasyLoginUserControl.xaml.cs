/*
 * Code-behind for the easy-login list. On load it asks an EasyLoginViewModel in the DataContext to
 * refresh its server options and account view. Double-clicking an account runs the view model's
 * start command, and clicking empty list space clears the selection. Import and export pick a JSON
 * file with standard file dialogs and hand the path to the view model. The view toggle flips
 * CompactView in the app settings, which are fetched from the service provider.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvdeVia.Model;
using EvdeVia.ViewModel;

namespace EvdeVia.View.Controls
{
    public partial class EasyLoginUserControl : UserControl
    {
        public EasyLoginUserControl()
        {
            InitializeComponent();
        }

        private void EasyLoginUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is EasyLoginViewModel viewModel)
            {
                viewModel.RefreshServerOptions();
                viewModel.AccountsListView?.Refresh();
            }
        }

        /// <summary>
        /// Runs in the preview phase, before the ListBox handles the click. A press that lands
        /// outside every item container deselects the current item, while clicks on items are left
        /// to normal selection.
        /// </summary>
        private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                DependencyObject source = e.OriginalSource as DependencyObject;
                ListBoxItem item = ItemsControl.ContainerFromElement(listBox, source) as ListBoxItem;

                if (item is null)
                {
                    listBox.SelectedItem = null;
                }
            }
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox listBox || e.OriginalSource is not DependencyObject source) return;
            ListBoxItem item = ItemsControl.ContainerFromElement(listBox, source) as ListBoxItem;
            // The command is checked with CanExecute first, so a double-click on an account that
            // cannot start now does nothing.
            if (item?.DataContext is EasyLoginModel account && DataContext is EasyLoginViewModel viewModel
                && viewModel.StartAccountCommand.CanExecute(account))
                viewModel.StartAccountCommand.Execute(account);
        }

        /// <summary>
        /// async void is the event-handler form; the import runs only when the dialog returns true
        /// and a view model is present.
        /// </summary>
        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Easy Login (*.json)|*.json" };
            if (dialog.ShowDialog() == true && DataContext is EasyLoginViewModel viewModel)
                await viewModel.ImportEasyLoginDataAsync(dialog.FileName);
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Easy Login (*.json)|*.json", FileName = "EasyLogin.json" };
            if (dialog.ShowDialog() == true && DataContext is EasyLoginViewModel viewModel)
                await viewModel.ExportEasyLoginDataAsync(dialog.FileName);
        }

        private void ViewToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Null checks at each step make the toggle do nothing when the settings service or its
            // nested settings are absent.
            var settings = App.GetService<SettingsViewModel>()?.AppSettings?.EasyLoginSettings;
            if (settings != null) settings.CompactView = !settings.CompactView;
        }
    }
}
