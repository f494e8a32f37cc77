/*
 * Opens the selected expiry row when the user double-clicks the grid or presses Enter in it. Both
 * handlers first copy the grid's current selection into ExpiryMonitoringViewModel.SelectedItem,
 * then run OpenSelectedCommand if it reports it can execute, so the command acts on the row the
 * user chose.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CertVault.Ui.ViewModels;

namespace CertVault.Ui.Views;

public partial class ExpiryMonitoringView : UserControl
{
    public ExpiryMonitoringView()
    {
        InitializeComponent();
    }

    private void ExpiryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ExpiryMonitoringViewModel vm)
        {
            return;
        }

        if (sender is DataGrid grid)
        {
            // No selection, or a row that is not an ExpiryItem, sets SelectedItem to null.
            vm.SelectedItem = grid.SelectedItem as ExpiryItem;
        }

        if (vm.OpenSelectedCommand.CanExecute(null))
        {
            vm.OpenSelectedCommand.Execute(null);
        }
    }

    private void ExpiryGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is not ExpiryMonitoringViewModel vm)
        {
            return;
        }

        if (sender is DataGrid grid)
        {
            vm.SelectedItem = grid.SelectedItem as ExpiryItem;
        }

        if (vm.OpenSelectedCommand.CanExecute(null))
        {
            vm.OpenSelectedCommand.Execute(null);
            // Enter is marked handled only when the command ran, so an unused Enter keeps routing
            // to parent elements.
            e.Handled = true;
        }
    }
}
