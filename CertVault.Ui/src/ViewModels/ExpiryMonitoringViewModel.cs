/*
 * Keeps a saved watchlist of certificates and shows how many days each has before it expires.
 * Certificates join the watchlist either from those loaded in CertificateContext or from a chosen
 * Windows store. Refresh rebuilds Items by resolving each record to a certificate, classifying it
 * against WarningDays and recounting the four status totals. Resolved certificates are cached by
 * normalized thumbprint so OpenSelectedCertificate can pass one to the main window's Inspect view.
 * Items can also be exported to CSV, and WarningDays is written back to the app settings whenever
 * it changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Services;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// One row of the monitoring table. A Missing row uses DateTime.MinValue and int.MinValue as
/// markers, which ExportCsv writes as empty cells.
/// </summary>
public sealed class ExpiryItem
{
    public string Subject { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public DateTime NotAfter { get; set; }
    public int DaysLeft { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

public class ExpiryMonitoringViewModel : INotifyPropertyChanged
{
    private readonly ExpiryWatchlistService _watchlistService = new();
    /// <summary>
    /// Filled by Refresh and read by OpenSelectedCertificate. Keys are thumbprints with spaces
    /// removed and upper-cased, and lookups also ignore case.
    /// </summary>
    private readonly Dictionary<string, X509Certificate2> _resolvedCertificates = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<ExpiryItem> Items { get; } = new();

    /// <summary>
    /// Offers every StoreLocation member, while StoreNameOptions offers only the fixed set of store
    /// names below.
    /// </summary>
    public Array StoreLocationOptions => Enum.GetValues(typeof(StoreLocation));
    public Array StoreNameOptions { get; } = new[]
    {
        StoreName.My,
        StoreName.Root,
        StoreName.CertificateAuthority,
        StoreName.AuthRoot,
        StoreName.TrustedPeople,
        StoreName.TrustedPublisher,
        StoreName.Disallowed
    };

    private StoreLocation _selectedStoreLocation = StoreLocation.CurrentUser;
    public StoreLocation SelectedStoreLocation
    {
        get => _selectedStoreLocation;
        set { _selectedStoreLocation = value; OnPropertyChanged(nameof(SelectedStoreLocation)); }
    }

    private StoreName _selectedStoreName = StoreName.My;
    public StoreName SelectedStoreName
    {
        get => _selectedStoreName;
        set { _selectedStoreName = value; OnPropertyChanged(nameof(SelectedStoreName)); }
    }

    private int _trackedCertificatesCount;
    public int TrackedCertificatesCount
    {
        get => _trackedCertificatesCount;
        set { _trackedCertificatesCount = value; OnPropertyChanged(nameof(TrackedCertificatesCount)); }
    }

    /// <summary>
    /// The starting value is read from settings once, when the view model is created.
    /// </summary>
    private int _warningDays = AppSettingsService.Current.ExpiryWarningDays;
    public int WarningDays
    {
        get => _warningDays;
        set
        {
            // Each assignment saves the settings straight away. Rows are not reclassified until
            // the next Refresh.
            _warningDays = value;
            OnPropertyChanged(nameof(WarningDays));
            var s = AppSettingsService.Current;
            s.ExpiryWarningDays = value;
            AppSettingsService.Save(s);
        }
    }

    private int _expiredCount;
    public int ExpiredCount
    {
        get => _expiredCount;
        set { _expiredCount = value; OnPropertyChanged(nameof(ExpiredCount)); }
    }

    private int _expiringSoonCount;
    public int ExpiringSoonCount
    {
        get => _expiringSoonCount;
        set { _expiringSoonCount = value; OnPropertyChanged(nameof(ExpiringSoonCount)); }
    }

    private int _healthyCount;
    public int HealthyCount
    {
        get => _healthyCount;
        set { _healthyCount = value; OnPropertyChanged(nameof(HealthyCount)); }
    }

    private int _missingCount;
    public int MissingCount
    {
        get => _missingCount;
        set { _missingCount = value; OnPropertyChanged(nameof(MissingCount)); }
    }

    private string _status = "Ready";
    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
            // Every status message is also logged under the module name.
            DiagnosticsClient.LogStatus("Expiry Monitoring", value);
        }
    }

    private ExpiryItem? _selectedItem;
    public ExpiryItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
            // Asks WPF to query can-execute again, so OpenSelectedCommand follows the new
            // selection.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand TrackLoadedCommand { get; }
    public ICommand TrackStoreCommand { get; }
    public ICommand ClearTrackedCommand { get; }
    public ICommand OpenSelectedCommand { get; }

    /// <summary>
    /// Makes Refresh log the expiry warning only the first time expired or expiring items appear
    /// for this instance.
    /// </summary>
    private bool _alertShownThisSession;

    public ExpiryMonitoringViewModel()
    {
        RefreshCommand = new RelayCommand(_ => Refresh());
        ExportCsvCommand = new RelayCommand(_ => ExportCsv(), _ => Items.Count > 0);
        TrackLoadedCommand = new RelayCommand(_ => TrackLoadedCertificates(), _ => CertificateContext.Certificates.Count > 0);
        TrackStoreCommand = new RelayCommand(_ => TrackStoreCertificates());
        // The watchlist is read again each time WPF asks whether the command can run.
        ClearTrackedCommand = new RelayCommand(_ => ClearTrackedCertificates(), _ => _watchlistService.GetTrackedCertificates().Count > 0);
        OpenSelectedCommand = new RelayCommand(_ => OpenSelectedCertificate(), _ => SelectedItem is not null && !string.IsNullOrWhiteSpace(SelectedItem.Thumbprint));
        // Builds the list from the saved watchlist as soon as the view model is created.
        Refresh();
    }

    private void TrackLoadedCertificates()
    {
        var loaded = CertificateContext.Certificates;
        if (loaded.Count == 0)
        {
            Status = "No loaded certificates available to track.";
            return;
        }

        // The Select is lazy, so records are created while AddOrUpdateRange enumerates them.
        var records = loaded.Select(c => ExpiryTrackedCertificate.FromLoadedCertificate(c));
        var added = _watchlistService.AddOrUpdateRange(records);
        Refresh();
        // Replaces the Status that Refresh just set, so both messages are logged.
        Status = $"Tracking {TrackedCertificatesCount} certificate(s). Added/updated {added} from loaded context.";
    }

    private void TrackStoreCertificates()
    {
        try
        {
            using var store = new X509Store(SelectedStoreName, SelectedStoreLocation);
            store.Open(OpenFlags.ReadOnly);

            // The query is lazy. It is enumerated inside AddOrUpdateRange, while the store is
            // still open, before the using disposes it.
            var records = store.Certificates
                .Cast<X509Certificate2>()
                .Select(c => ExpiryTrackedCertificate.FromStoreCertificate(c, SelectedStoreLocation, SelectedStoreName));

            var added = _watchlistService.AddOrUpdateRange(records);
            Refresh();
            Status = $"Tracking {TrackedCertificatesCount} certificate(s). Added/updated {added} from {SelectedStoreLocation}\\{SelectedStoreName}.";
        }
        catch (Exception ex)
        {
            // Any failure, such as a store that cannot be opened, is shown only in Status, and the
            // watchlist is left as it was.
            Status = "Failed to load certificates from selected store: " + ex.Message;
        }
    }

    private void ClearTrackedCertificates()
    {
        var result = MessageBox.Show(
            Application.Current?.MainWindow,
            "Clear all tracked expiry certificates?",
            "Clear tracked certificates",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the dialog, leaves the watchlist unchanged.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _watchlistService.Clear();
        Refresh();
        Status = "Tracked certificates cleared.";
    }

    private void Refresh()
    {
        Items.Clear();
        _resolvedCertificates.Clear();
        // One timestamp serves every row so all are measured from the same moment. Local time is
        // used because X509Certificate2.NotAfter is in local time.
        var now = DateTime.Now;
        var tracked = _watchlistService.GetTrackedCertificates();
        TrackedCertificatesCount = tracked.Count;

        foreach (var record in tracked)
        {
            var cert = ResolveTrackedCertificate(record);
            // A record that cannot be resolved still gets a row, marked Missing and showing the
            // subject and thumbprint stored in the record.
            if (cert is null)
            {
                Items.Add(new ExpiryItem
                {
                    Subject = record.SubjectHint,
                    Thumbprint = record.Thumbprint,
                    NotAfter = DateTime.MinValue,
                    DaysLeft = int.MinValue,
                    Status = "Missing",
                    Source = record.Source
                });
                continue;
            }

            // Normalized the same way as in OpenSelectedCertificate so the keys match. A later
            // record with the same thumbprint overwrites the earlier cache entry.
            var normalizedThumbprint = (cert.Thumbprint ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(normalizedThumbprint))
            {
                _resolvedCertificates[normalizedThumbprint] = cert;
            }

            // Floor rounds down, so 1.5 days gives 1 and minus a quarter day gives -1; a
            // certificate that expired six hours ago is already Expired. With WarningDays 30, 30
            // days left is Expiring Soon and 31 is Healthy.
            var daysLeft = (int)Math.Floor((cert.NotAfter - now).TotalDays);
            var item = new ExpiryItem
            {
                Subject = cert.Subject,
                Thumbprint = cert.Thumbprint ?? string.Empty,
                NotAfter = cert.NotAfter,
                DaysLeft = daysLeft,
                Status = daysLeft < 0 ? "Expired" : daysLeft <= WarningDays ? "Expiring Soon" : "Healthy",
                Source = record.Source
            };

            Items.Add(item);
        }

        // The four totals are counted from the rebuilt Items by exact status text.
        ExpiredCount = Items.Count(i => i.Status == "Expired");
        ExpiringSoonCount = Items.Count(i => i.Status == "Expiring Soon");
        HealthyCount = Items.Count(i => i.Status == "Healthy");
        MissingCount = Items.Count(i => i.Status == "Missing");

        if (!_alertShownThisSession)
        {
            // After the first warning the flag stays set, so later refreshes log nothing even if
            // the counts grow.
            if (ExpiredCount > 0 || ExpiringSoonCount > 0)
            {
                _alertShownThisSession = true;
                DiagnosticsClient.Warn("Expiry Monitoring",
                    $"Certificate alert: {ExpiredCount} expired, {ExpiringSoonCount} expiring soon.");
            }
        }

        Status = ExpiredCount + ExpiringSoonCount > 0
            ? $"Monitoring {Items.Count} certificate(s): {ExpiredCount} expired, {ExpiringSoonCount} expiring soon."
            : $"Monitoring {Items.Count} tracked certificate(s).";

        // Requests a fresh can-execute check, because Export and Clear depend on Items and the
        // watchlist, which have just changed.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Tries three sources in order: the DER bytes stored in the record, then the named store by
    /// thumbprint, then the certificates loaded in the app. Returns null if none yields a
    /// certificate.
    /// </summary>
    private static X509Certificate2? ResolveTrackedCertificate(ExpiryTrackedCertificate record)
    {
        try
        {
            // Bad Base64 or unparsable certificate data throws and is swallowed, so resolution
            // falls through to the store lookup.
            if (!string.IsNullOrWhiteSpace(record.RawDataBase64))
            {
                var der = Convert.FromBase64String(record.RawDataBase64);
                return new X509Certificate2(der);
            }
        }
        catch
        {
            // Fallback to store lookup below.
        }

        if (!string.IsNullOrWhiteSpace(record.StoreLocation) && !string.IsNullOrWhiteSpace(record.StoreName))
        {
            try
            {
                // Names are parsed ignoring case. An unknown name throws, is swallowed, and
                // resolution moves to the loaded certificates.
                var location = Enum.Parse<StoreLocation>(record.StoreLocation, true);
                var name = Enum.Parse<StoreName>(record.StoreName, true);
                using var store = new X509Store(name, location);
                store.Open(OpenFlags.ReadOnly);

                // validOnly is false so that expired or untrusted certificates are still found,
                // which an expiry monitor needs.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, record.Thumbprint, validOnly: false);
                if (found.Count > 0)
                {
                    return found[0];
                }
            }
            catch
            {
                // Keep fallback logic below.
            }
        }

        // The last fallback compares thumbprints ignoring case and returns null when nothing
        // matches.
        return CertificateContext.Certificates
            .FirstOrDefault(c => string.Equals(c.Thumbprint, record.Thumbprint, StringComparison.OrdinalIgnoreCase));
    }

    private void ExportCsv()
    {
        var save = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "expiry-monitoring" };
        if (save.ShowDialog() != true) return;

        var lines = new System.Text.StringBuilder();
        lines.AppendLine("Subject,Thumbprint,NotAfter,DaysLeft,Status,Source");

        foreach (var item in Items)
        {
            // The Missing markers become empty cells rather than 0001-01-01 or a large negative
            // number.
            var notAfter = item.NotAfter == DateTime.MinValue ? string.Empty : item.NotAfter.ToString("yyyy-MM-dd");
            var days = item.DaysLeft == int.MinValue ? string.Empty : item.DaysLeft.ToString();

            // Each field goes through ReportService.Csv before the fields are joined with commas
            // in header order.
            lines.AppendLine(string.Join(",",
                ReportService.Csv(item.Subject),
                ReportService.Csv(item.Thumbprint),
                ReportService.Csv(notAfter),
                ReportService.Csv(days),
                ReportService.Csv(item.Status),
                ReportService.Csv(item.Source)));
        }

        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(save.FileName, lines.ToString(), new System.Text.UTF8Encoding(true));
            Status = "Expiry report exported.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Export failed: " + ex.Message;
        }
    }

    private void OpenSelectedCertificate()
    {
        if (SelectedItem is null)
        {
            Status = "Select a certificate first.";
            return;
        }

        var normalizedThumbprint = (SelectedItem.Thumbprint ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        // Only certificates resolved by the last Refresh can be opened, so Missing rows end up
        // here.
        if (string.IsNullOrWhiteSpace(normalizedThumbprint) ||
            !_resolvedCertificates.TryGetValue(normalizedThumbprint, out var cert))
        {
            Status = "Selected certificate is not available for opening.";
            return;
        }

        // Navigation works only when the main window's DataContext is a MainWindowViewModel.
        if (Application.Current?.MainWindow?.DataContext is not MainWindowViewModel shell)
        {
            Status = "Unable to navigate to Inspect view.";
            return;
        }

        shell.OpenCertificateInInspect(cert);
        Status = "Opened selected certificate in Inspect view.";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
