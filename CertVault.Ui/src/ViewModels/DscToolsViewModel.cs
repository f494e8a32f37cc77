/*
 * Lists digital signature certificates along with the machine's crypto providers and smart card
 * readers, and shows checks for the chosen certificate. RefreshAsync runs the two service scans on
 * worker threads and refills the four collections. It then reselects the earlier certificate by
 * thumbprint, or falls back to the first one. Each new SelectedCertificate starts EvaluateAsync,
 * which fills Checks in the background; a run counter lets only the latest evaluation add its
 * results. CopyDetails puts the selected certificate's fields and its current checks on the
 * clipboard.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using CertVault.Core.Services;

namespace CertVault.Ui.ViewModels;

public class DscToolsViewModel : ViewModelBase
{
    protected override string ModuleName => "DSC Tools";

    private readonly DscService _service = new();
    /// <summary>
    /// Each EvaluateAsync call increments this counter. A finished evaluation adds its checks only
    /// if the counter still equals the value that evaluation took.
    /// </summary>
    private DscCertificateInfo? _selected;
    private int _evaluation;
    private bool _isBusy;
    private string _summary = "Press Refresh to look for Digital Signature Certificates.";
    private string _readerSummary = string.Empty;

    public ObservableCollection<DscCertificateInfo> Certificates { get; } = [];
    public ObservableCollection<CheckItemViewModel> Checks { get; } = [];
    public ObservableCollection<ProtocolRowViewModel> Providers { get; } = [];
    public ObservableCollection<string> Readers { get; } = [];

    public DscCertificateInfo? SelectedCertificate
    {
        get => _selected;
        // Only a changed value starts an evaluation. The task is discarded, so the setter returns
        // before the checks arrive.
        set { if (Set(ref _selected, value)) _ = EvaluateAsync(); }
    }

    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    public string Summary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    public string ReaderSummary
    {
        get => _readerSummary;
        set => Set(ref _readerSummary, value);
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand CopyDetailsCommand { get; }

    public DscToolsViewModel()
    {
        // The can-execute test reads IsBusy, so the command reports itself disabled while a scan
        // is running.
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => !IsBusy);
        CopyDetailsCommand = new RelayCommand(_ => CopyDetails(), _ => SelectedCertificate is not null);

        // The first scan is started without being awaited, so construction finishes before any
        // certificate is listed.
        _ = RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // The two scans run on the thread pool one after the other. Each await resumes on the
            // caller's synchronization context, so when called from the UI thread the collections
            // below are changed on that thread.
            IReadOnlyList<DscCertificateInfo> found = await System.Threading.Tasks.Task.Run(_service.FindDscCertificates);
            TokenEnvironment tokens = await System.Threading.Tasks.Task.Run(_service.ReadTokenEnvironment);

            // The thumbprint is taken before the list is rebuilt, so the same certificate can be
            // chosen again afterwards.
            string? keep = SelectedCertificate?.Thumbprint;

            Certificates.Clear();
            foreach (DscCertificateInfo cert in found) Certificates.Add(cert);

            Providers.Clear();
            // Token middleware providers are listed first, and each group is sorted by name. For
            // example, A (Windows), Z (token) and B (token) are shown as B, Z, A.
            foreach (CryptoProviderInfo provider in tokens.Providers
                         .OrderByDescending(p => p.IsTokenMiddleware)
                         .ThenBy(p => p.Name))
            {
                Providers.Add(new ProtocolRowViewModel
                {
                    Name = provider.Name,
                    Severity = provider.IsTokenMiddleware ? "Pass" : "Info",
                    Text = provider.IsTokenMiddleware ? "Token driver" : "Windows"
                });
            }

            Readers.Clear();
            foreach (string reader in tokens.Readers) Readers.Add(reader);

            // The driver hint is appended only when no token middleware provider is registered.
            int tokenDrivers = tokens.Providers.Count(p => p.IsTokenMiddleware);
            ReaderSummary =
                $"{tokenDrivers} token driver(s) and {tokens.Readers.Count} smart card reader(s) registered. " +
                (tokenDrivers == 0 ? "Install your USB token's driver (ePass, WatchData, SafeNet...) if your DSC does not show up." : string.Empty);

            // Both counts match the service's State strings exactly. The "30 days" in the summary
            // is only text; this class does not compute that window.
            int expired = found.Count(c => c.State == "Expired");
            int expiring = found.Count(c => c.State == "Expiring");

            Summary = found.Count == 0
                ? "No DSC found in the Current User store. Insert your USB token and press Refresh."
                : $"{found.Count} DSC(s)  |  {expired} expired  |  {expiring} expiring within 30 days";

            Status = Summary;

            // Restores the earlier certificate if its thumbprint is still present, otherwise picks
            // the first certificate, or null when the list is empty. A changed value starts
            // EvaluateAsync.
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Thumbprint == keep)
                                  ?? Certificates.FirstOrDefault();
        }
        catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException)
        {
            Summary = "Could not read the certificate store.";
            Status = "DSC scan failed: " + ex.Message;
        }
        finally
        {
            // Runs even when a scan throws, so IsBusy is cleared and Refresh is allowed again.
            IsBusy = false;
        }
    }

    private async System.Threading.Tasks.Task EvaluateAsync()
    {
        // Checks are cleared before the null test, so clearing the selection also empties the
        // list.
        Checks.Clear();
        int run = ++_evaluation;

        DscCertificateInfo? cert = SelectedCertificate;
        if (cert is null) return;

        try
        {
            // The thumbprint comes from the local cert, so changing the selection later does not
            // change which certificate this run evaluates.
            IReadOnlyList<CheckResult> results = await System.Threading.Tasks.Task.Run(() => _service.EvaluateFromStore(cert.Thumbprint));

            // A slower earlier run must not add its checks to a newer selection, nor add them a
            // second time beside a newer run for the same certificate.
            if (run != _evaluation) return;

            foreach (CheckResult result in results) Checks.Add(CheckItemViewModel.From(result));
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException)
        {
            // On failure only Status changes, and Checks stays empty for this selection.
            Status = "DSC check failed: " + ex.Message;
        }
    }

    private void CopyDetails()
    {
        DscCertificateInfo? cert = SelectedCertificate;
        if (cert is null) return;

        var text = new System.Text.StringBuilder();

        text.AppendLine("Digital Signature Certificate - Quaneren CertVault");
        text.AppendLine($"Holder: {cert.HolderName}");
        text.AppendLine($"Organization: {cert.Organization}");
        text.AppendLine($"Email: {cert.Email}");
        text.AppendLine($"Issuer: {cert.IssuerName}");
        text.AppendLine($"Valid: {cert.NotBefore:d} to {cert.NotAfter:d} ({cert.State}, {cert.DaysLeft} days left)");
        text.AppendLine($"Storage: {cert.Storage} ({cert.KeyProvider})");
        text.AppendLine($"Purposes: {cert.Purposes}");
        text.AppendLine($"Policy OIDs: {cert.PolicyOids}");
        text.AppendLine($"Thumbprint: {cert.Thumbprint}");

        // Copies whatever Checks holds right now, which may be empty if this certificate's
        // evaluation has not finished.
        foreach (CheckItemViewModel item in Checks)
            text.AppendLine($"[{item.Severity}] {item.Name}: {item.Detail}");

        System.Windows.Clipboard.SetText(text.ToString());
        Status = "DSC details copied.";
    }
}
