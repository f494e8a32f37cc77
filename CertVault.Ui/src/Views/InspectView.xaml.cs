/*
 * Lets the user pick a certificate file and passes it to InspectViewModel for loading. For .pfx
 * and .p12 files, matched case-insensitively, a modal PasswordPromptWindow must first supply a
 * password; cancelling it sets a status message and stops. Other files load with a null password.
 */
using System.IO;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CertVault.Ui.ViewModels;

namespace CertVault.Ui.Views;

public partial class InspectView : UserControl
{
    public InspectView()
    {
        InitializeComponent();
    }

    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open certificate file",
            Filter = "Certificates|*.pfx;*.p12;*.cer;*.crt;*.der;*.pem|All files|*.*"
        };

        // ShowDialog returns false or null when the dialog is closed without choosing a file.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string? pfxPassword = null;
        // For example, "Site.PFX" becomes ".pfx", so the password prompt still appears.
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        if (extension is ".pfx" or ".p12")
        {
            var passwordPrompt = new PasswordPromptWindow
            {
                Owner = Window.GetWindow(this)
            };

            if (passwordPrompt.ShowDialog() != true)
            {
                if (DataContext is InspectViewModel canceledVm)
                {
                    canceledVm.Status = "Open canceled. PFX password was not provided.";
                }

                return;
            }

            pfxPassword = passwordPrompt.Password;
        }

        // If no view model is attached, one is created so the load has a target; the cancel status
        // above appears only when a view model already exists.
        if (DataContext is not InspectViewModel vm)
        {
            vm = new InspectViewModel();
            DataContext = vm;
        }

        await vm.LoadCertificatesFromPath(dialog.FileName, pfxPassword);
    }
}
