/*
 * Lists the certificates of one X.509 store location and store name, filters them by search text,
 * and imports, exports, deletes or copies the thumbprint of the selected entry through
 * CertificateStoreService. Changing the location or store, a successful import and a completed
 * delete each start RefreshAsync, which loads the store into _all. ApplyFilter then rebuilds Items
 * from _all and restores the selection by thumbprint. The counter in _refresh lets loads overlap
 * while only the newest one updates the list, the status and IsBusy. The item commands read
 * SelectedItem, SelectedLocation and SelectedStore at the moment they run.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using CertVault.Core.Services;
using CertVault.Ui.Views;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

public partial class StoreManagerViewModel : ViewModelBase
{
    private readonly CertificateStoreService _service = new();
    /// <summary>
    /// Full, unfiltered result of the last load. Items holds only the subset matching SearchText,
    /// and the summary counts are taken from this full list.
    /// </summary>
    private IReadOnlyList<StoreCertificateInfo> _all = Array.Empty<StoreCertificateInfo>();
    private StoreLocation _selectedLocation = StoreLocation.CurrentUser;
    private StoreName _selectedStore = StoreName.My;
    private string _searchText = string.Empty;
    private string _summary = string.Empty;
    private StoreCertificateInfo? _selectedItem;
    private bool _isBusy;
    /// <summary>
    /// Number of the most recent load. It is incremented each time RefreshAsync starts.
    /// </summary>
    private int _refresh;

    public StoreManagerViewModel()
    {
        // Refresh and import are disabled while a load is in progress. The item commands instead
        // depend on a current selection.
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => !IsBusy);
        ImportCommand = new RelayCommand(async _ => await Import(), _ => !IsBusy);
        ExportCommand = new RelayCommand(_ => ExportPublic(), _ => SelectedItem is not null);
        DeleteCommand = new RelayCommand(_ => Delete(), _ => SelectedItem is not null);
        CopyThumbprintCommand = new RelayCommand(_ =>
        {
            if (SelectedItem is not null)
            {
                Clipboard.SetText(SelectedItem.Thumbprint);
                Status = "Thumbprint copied.";
            }
        }, _ => SelectedItem is not null);

        // The first load starts without being awaited, so the list fills in once the store has
        // been read.
        _ = RefreshAsync();
    }

    protected override string ModuleName => "Store Manager";

    public StoreLocation[] Locations { get; } = { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
    public StoreName[] StoreNames { get; } = { StoreName.My, StoreName.Root, StoreName.CertificateAuthority, StoreName.AuthRoot, StoreName.TrustedPeople, StoreName.TrustedPublisher, StoreName.Disallowed };

    public ObservableCollection<StoreCertificateInfo> Items { get; } = new();

    public StoreLocation SelectedLocation
    {
        get => _selectedLocation;
        // A reload starts only when Set reports a change, so choosing the same location again does
        // not reload.
        set { if (Set(ref _selectedLocation, value)) _ = RefreshAsync(); }
    }

    public StoreName SelectedStore
    {
        get => _selectedStore;
        set { if (Set(ref _selectedStore, value)) _ = RefreshAsync(); }
    }

    public string SearchText
    {
        get => _searchText;
        // A null value is stored as an empty string. Each change re-filters the already loaded
        // list without reading the store again.
        set { if (Set(ref _searchText, value ?? string.Empty)) ApplyFilter(); }
    }

    public StoreCertificateInfo? SelectedItem
    {
        get => _selectedItem;
        set => Set(ref _selectedItem, value);
    }

    public string Summary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => Set(ref _isBusy, value);
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand ImportCommand { get; }
    public System.Windows.Input.ICommand ExportCommand { get; }
    public System.Windows.Input.ICommand DeleteCommand { get; }
    public System.Windows.Input.ICommand CopyThumbprintCommand { get; }

    /// <summary>
    /// Location and store are captured first so the status text names the store actually read, even
    /// if the selection changes meanwhile. Only the latest load fills the list and clears IsBusy.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsBusy = true;
        // Example: switching stores twice quickly starts runs 1 and 2. When run 1 finishes,
        // _refresh is 2, so its result is dropped and IsBusy stays true until run 2 completes.
        var run = ++_refresh;
        var location = SelectedLocation;
        var store = SelectedStore;
        try
        {
            // The store walk runs off the UI thread.
            var loaded = await Task.Run(() => _service.List(location, store));
            // A result from an older run is discarded so it cannot overwrite the newer store's
            // list.
            if (run != _refresh) return;
            _all = loaded;
            ApplyFilter();
            Status = $"Loaded {_all.Count} certificate(s) from {location}\\{store}";
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            if (run != _refresh) return;
            // A store that cannot be read shows as empty instead of keeping the previous store's
            // certificates.
            _all = Array.Empty<StoreCertificateInfo>();
            ApplyFilter();
            Status = $"Cannot read {location}\\{store}: {ex.Message}";
        }
        finally
        {
            if (run == _refresh) IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<StoreCertificateInfo> filtered = _all;
        // A blank search shows every certificate. Otherwise a certificate is kept when the text
        // appears, ignoring case, in its subject, issuer, thumbprint or friendly name, so "ab12"
        // matches a thumbprint containing "AB12".
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(c =>
                c.Subject.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                c.Issuer.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                c.Thumbprint.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                c.FriendlyName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // The selection is remembered by thumbprint because Items is cleared and refilled.
        var selected = SelectedItem?.Thumbprint;
        Items.Clear();
        foreach (var item in filtered)
        {
            Items.Add(item);
        }
        // If the selected certificate was filtered out or is gone, SelectedItem becomes null,
        // which disables export, delete and copy.
        SelectedItem = Items.FirstOrDefault(i => i.Thumbprint == selected);

        // These counts cover the whole store, not just the filtered rows.
        var expired = _all.Count(c => c.State == "Expired");
        var expiring = _all.Count(c => c.State == "Expiring");
        Summary = $"{Items.Count} shown of {_all.Count}  |  {expired} expired  |  {expiring} expiring within 30 days";
    }

    /// <summary>
    /// Imports every certificate in a chosen file into the selected store, then reloads the list.
    /// </summary>
    private async Task Import()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import certificate or PFX",
            Filter = "Certificates|*.pfx;*.p12;*.cer;*.crt;*.der;*.pem;*.p7b|All files|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string? password = null;
        // The extension is compared in lowercase, so ".PFX" also triggers the password prompt.
        // Other file types are imported with a null password.
        if (Path.GetExtension(dialog.FileName).ToLowerInvariant() is ".pfx" or ".p12")
        {
            var prompt = new PasswordPromptWindow("PFX password", "Enter the password of the PFX file.")
            {
                Owner = Application.Current?.MainWindow
            };
            // Closing the prompt without confirming stops the import before the store is touched.
            if (prompt.ShowDialog() != true)
            {
                Status = "Import canceled. PFX password was not provided.";
                return;
            }
            password = prompt.Password;
        }

        try
        {
            // The import itself runs on the calling thread and returns the number of certificates
            // added.
            var count = _service.Import(SelectedLocation, SelectedStore, dialog.FileName, password);
            // The list is reloaded first, since RefreshAsync sets its own status.
            await RefreshAsync();
            Status = $"Imported {count} certificate(s) into {SelectedLocation}\\{SelectedStore}.";
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // After a failed import the list is not reloaded.
            Status = "Import failed: " + Friendly(ex);
        }
    }

    private void ExportPublic()
    {
        if (SelectedItem is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Certificate (*.cer)|*.cer|PEM (*.pem)|*.pem",
            FileName = "certificate"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Only the public half ever leaves the store.
            var publicPart = _service.ExportPublic(SelectedLocation, SelectedStore, SelectedItem.Thumbprint);
            // The format is chosen by the file name's ending, not by the selected filter.
            // "certificate.pem" gets PEM text, and any other name gets the service's bytes
            // unchanged.
            if (dialog.FileName.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
            {
                // The certificate is loaded only to re-encode it as PEM, and it is disposed right
                // after writing.
                var cert = X509CertificateLoader.LoadCertificate(publicPart);
                using (cert)
                {
                    File.WriteAllText(dialog.FileName, cert.ExportCertificatePem());
                }
            }
            else
            {
                File.WriteAllBytes(dialog.FileName, publicPart);
            }
            Status = "Public certificate exported to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            Status = "Export failed: " + Friendly(ex);
        }
    }

    private void Delete()
    {
        if (SelectedItem is null)
        {
            return;
        }

        var message = $"Remove this certificate from {SelectedLocation}\\{SelectedStore}?\n\n{SelectedItem.Subject}";
        // Certificates that have a private key get an extra warning line before the confirmation.
        if (SelectedItem.HasPrivateKey)
        {
            message += "\n\nIt has a private key. Without a backup the key is lost permanently.";
        }

        // Any answer other than Yes, including closing the box, cancels the removal.
        if (MessageBox.Show(Application.Current?.MainWindow, message, "Remove certificate",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Remove returns false when no certificate with that thumbprint exists in the store,
            // which is reported as not found rather than as an error.
            Status = _service.Remove(SelectedLocation, SelectedStore, SelectedItem.Thumbprint)
                ? "Certificate removed."
                : "Certificate was not found in the store.";
            // The reload is not awaited. Once it completes, the removed thumbprint is no longer in
            // the list, so the selection clears.
            _ = RefreshAsync();
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            Status = "Remove failed: " + Friendly(ex);
        }
    }

    /// <summary>
    /// The elevation hint is added only for LocalMachine and only for access or cryptographic
    /// errors. For example, an access error there reads "&lt;message&gt; (LocalMachine stores need
    /// Administrator rights.)".
    /// </summary>
    private string Friendly(Exception ex)
    {
        // LocalMachine stores need elevation.
        var elevated = SelectedLocation == StoreLocation.LocalMachine &&
                       (ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException);
        return elevated ? ex.Message + " (LocalMachine stores need Administrator rights.)" : ex.Message;
    }
}
