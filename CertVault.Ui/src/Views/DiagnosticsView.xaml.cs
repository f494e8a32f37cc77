/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Automation;
using System.Windows.Controls;

namespace CertVault.Ui.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView()
    {
        InitializeComponent();
    }
}
