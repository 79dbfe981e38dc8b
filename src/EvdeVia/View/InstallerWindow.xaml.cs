/*
 * Window whose constructor sets a new InstallerViewModel as its DataContext, then loads its XAML.
 */
using System.Windows;

using EvdeVia.ViewModel;

namespace EvdeVia.View
{
    public partial class InstallerWindow : Window
    {
        public InstallerWindow()
        {
            DataContext = new InstallerViewModel();
            InitializeComponent();
        }
    }
}
