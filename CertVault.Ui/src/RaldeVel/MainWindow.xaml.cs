/*
 * Main window whose bindings use a newly created MainWindowViewModel.
 */
using CertVault.Ui.ViewModels;

namespace RaldeVel;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainWindowViewModel();
    }
}
