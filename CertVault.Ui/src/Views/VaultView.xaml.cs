/*
 * Code-behind with no logic beyond loading its XAML layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace CertVault.Ui.Views;

public partial class VaultView : UserControl
{
    public VaultView()
    {
        InitializeComponent();
    }
}
