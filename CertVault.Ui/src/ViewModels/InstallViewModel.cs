/*
 * Installs certificates into a Windows certificate store chosen by SelectedLocation and
 * SelectedStore. The certificate is either the one returned by CertificateContext.GetSelected or
 * one read from a file the user picks. Both paths open the chosen X509Store for writing, add the
 * certificate and report the outcome through Status. The Status setter notifies bindings and also
 * passes each message to DiagnosticsClient.LogStatus. The two store selections are read only when
 * a command runs, so changing them between runs redirects the next install.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using CertVault.Ui.Services;
using CertVault.Ui.Views;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace CertVault.Ui.ViewModels;

public class InstallViewModel : INotifyPropertyChanged
{
    private StoreLocation _selectedLocation = StoreLocation.CurrentUser;
    private StoreName _selectedStore = StoreName.My;
    /// <summary>
    /// The field is set directly, so the initial "Ready" is never sent to DiagnosticsClient; only
    /// later writes through Status are logged.
    /// </summary>
    private string _status = "Ready";

    public StoreLocation SelectedLocation
    {
        get => _selectedLocation;
        set
        {
            _selectedLocation = value;
            OnPropertyChanged(nameof(SelectedLocation));
        }
    }

    public StoreName SelectedStore
    {
        get => _selectedStore;
        set
        {
            _selectedStore = value;
            OnPropertyChanged(nameof(SelectedStore));
        }
    }

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
            DiagnosticsClient.LogStatus("Install/Import", value);
        }
    }

    /// <summary>
    /// Enum.GetValues builds a new array on each read, giving the pickers every StoreLocation and
    /// StoreName value.
    /// </summary>
    public Array StoreLocations => Enum.GetValues(typeof(StoreLocation));
    public Array StoreNames => Enum.GetValues(typeof(StoreName));

    public ICommand InstallLoadedCommand { get; }
    public ICommand ImportFromFileCommand { get; }

    public InstallViewModel()
    {
        InstallLoadedCommand = new RelayCommand(_ => InstallLoadedCertificate());
        ImportFromFileCommand = new RelayCommand(async _ => await ImportFromFileAsync());
    }

    private void InstallLoadedCertificate()
    {
        var selected = CertificateContext.GetSelected();
        if (selected is null)
        {
            Status = "No loaded certificate selected.";
            return;
        }

        try
        {
            using var store = new X509Store(SelectedStore, SelectedLocation);
            // Add needs the store opened for writing. A failure to open the store or add to it is
            // caught below and shown both in Status and in a message box.
            store.Open(OpenFlags.ReadWrite);
            store.Add(selected);
            // Example: CurrentUser and My give "Installed to CurrentUser\My".
            Status = $"Installed to {SelectedLocation}\\{SelectedStore}";
        }
        catch (Exception ex)
        {
            Status = $"Install failed: {ex.Message}";
            MessageBox.Show(Application.Current?.MainWindow, Status, "Install/Import", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ImportFromFileAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Import certificate file",
            Filter = "Certificates|*.pfx;*.p12;*.cer;*.crt;*.der;*.pem|All files|*.*"
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        string? password = null;
        // Only the lowered extension decides whether a password is asked for, so ".PFX" also
        // prompts, while a PFX saved under another extension is read with a null password.
        var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        if (ext is ".pfx" or ".p12")
        {
            var prompt = new PasswordPromptWindow("PFX password", "Enter password for imported PFX")
            {
                Owner = Application.Current?.MainWindow
            };

            // A canceled prompt leaves password null, and the import still goes ahead with it.
            if (prompt.ShowDialog() == true)
            {
                password = prompt.Password;
            }
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(dlg.FileName);
            // PersistKeySet, in the key set of the chosen location, keeps a PFX's private key with the
            // stored certificate; an in-memory (ephemeral) key would not be stored with it.
            using var cert = new X509Certificate2(bytes, password, X509KeyStorageFlags.PersistKeySet
                | (SelectedLocation == StoreLocation.LocalMachine ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet));
            // The using declarations dispose both the certificate and the store when the try block
            // ends, after Add has run.
            using var store = new X509Store(SelectedStore, SelectedLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);

            Status = $"Imported {Path.GetFileName(dlg.FileName)} to {SelectedLocation}\\{SelectedStore}";
        }
        catch (Exception ex)
        {
            // Unlike the install path, a failed import only updates Status and shows no message
            // box.
            Status = $"Import failed: {ex.Message}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
