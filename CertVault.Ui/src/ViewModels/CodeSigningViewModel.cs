/*
 * Drives the code signing screen in three separate flows. AnalyzeSelected reads the certificate
 * picked in the Inspect module through CertificateContext and reports its code signing EKU and
 * private key, and CopyReport puts those fields on the clipboard. Sign and Verify run
 * CodeSigningService against FilePath. Signing takes its certificate either from a PFX file with a
 * prompted password or from a Current User store entry chosen by thumbprint, and SelectedSource
 * switches between the two. Both sign and verify go through RunAsync, which toggles IsBusy, maps
 * the returned SignatureInfo into ResultTitle, ResultDetail and Severity via Show, and turns
 * expected exceptions into a failed result.
 */
using CertVault.Core.Services;
using CertVault.Ui.Services;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;

namespace CertVault.Ui.ViewModels;

public class CodeSigningViewModel : ViewModelBase
{
    private readonly CodeSigningService _service = new CodeSigningService();

    /// <summary>
    /// The display strings double as the option values: UsePfx and UseStore compare SelectedSource
    /// against them, so changing a text changes both the list entry and the test.
    /// </summary>
    private const string SourcePfx = "PFX file";
    private const string SourceStore = "Windows certificate store (Current User)";

    /// <summary>
    /// A value of '-' means no certificate has been analyzed; CopyReportCommand is enabled only
    /// while CertificateSubject differs from it.
    /// </summary>
    private string _certificateSubject = "-";
    private string _thumbprint = "-";
    private DateTime _notAfter;
    private bool _isCodeSigningCapable;

    private string _filePath = string.Empty;

    private string _selectedSource = SourcePfx;
    private string _pfxPath = string.Empty;
    private SigningCertificateItem? _selectedStoreCertificate;

    /// <summary>
    /// An empty or whitespace value makes SignAsync pass a null timestamp URL, which Show then
    /// reports with a hint to add a timestamp server.
    /// </summary>
    private string _timestampUrl = "http://timestamp.digicert.com";
    private string _selectedHash = "SHA256";

    private bool _isBusy;
    private string _resultTitle = "No signature checked yet.";
    private string _resultDetail = string.Empty;
    /// <summary>
    /// Severity holds one of Info, Pass, Warn or Fail, as set by RunAsync and Show.
    /// </summary>
    private string _resultSeverity = "Info";

    public string[] Sources { get; } = new[] { SourcePfx, SourceStore };
    public string[] HashAlgorithms { get; } = new[] { "SHA256", "SHA384", "SHA512" };
    public ObservableCollection<SigningCertificateItem> StoreCertificates { get; } = new ObservableCollection<SigningCertificateItem>();

    protected override string ModuleName => "Code Signing";

    public string CertificateSubject { get => _certificateSubject; set => Set(ref _certificateSubject, value); }
    public string Thumbprint { get => _thumbprint; set => Set(ref _thumbprint, value); }
    public DateTime NotAfter { get => _notAfter; set => Set(ref _notAfter, value); }
    public bool IsCodeSigningCapable { get => _isCodeSigningCapable; set => Set(ref _isCodeSigningCapable, value); }
    public string FilePath { get => _filePath; set => Set(ref _filePath, value); }

    public string SelectedSource
    {
        get => _selectedSource;
        set
        {
            // The dependent flags and the lazy store load run only when Set reports a changed
            // value. The store is read on the first switch to the store source while the list is
            // empty, and later reloads need RefreshStoreCommand.
            if (Set(ref _selectedSource, value))
            {
                OnPropertyChanged(nameof(UsePfx));
                OnPropertyChanged(nameof(UseStore));
                if (UseStore && StoreCertificates.Count == 0)
                {
                    LoadStoreCertificates();
                }
            }
        }
    }

    public bool UsePfx => SelectedSource == SourcePfx;
    public bool UseStore => SelectedSource == SourceStore;

    public string PfxPath { get => _pfxPath; set => Set(ref _pfxPath, value); }
    public SigningCertificateItem? SelectedStoreCertificate { get => _selectedStoreCertificate; set => Set(ref _selectedStoreCertificate, value); }

    public string TimestampUrl { get => _timestampUrl; set => Set(ref _timestampUrl, value); }
    public string SelectedHash { get => _selectedHash; set => Set(ref _selectedHash, value); }

    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string ResultTitle { get => _resultTitle; set => Set(ref _resultTitle, value); }
    public string ResultDetail { get => _resultDetail; set => Set(ref _resultDetail, value); }
    public string Severity { get => _resultSeverity; set => Set(ref _resultSeverity, value); }

    public ICommand AnalyzeSelectedCommand { get; }
    public ICommand CopyReportCommand { get; }
    public ICommand BrowseFileCommand { get; }
    public ICommand BrowsePfxCommand { get; }
    public ICommand RefreshStoreCommand { get; }
    public ICommand SignCommand { get; }
    public ICommand VerifyCommand { get; }

    public CodeSigningViewModel()
    {
        AnalyzeSelectedCommand = new RelayCommand(_ => AnalyzeSelected());
        CopyReportCommand = new RelayCommand(_ => CopyReport(), _ => CertificateSubject != "-");
        BrowseFileCommand = new RelayCommand(_ => BrowseFile());
        BrowsePfxCommand = new RelayCommand(_ => BrowsePfx());
        RefreshStoreCommand = new RelayCommand(_ => LoadStoreCertificates());
        // Sign and Verify are disabled while an operation runs or no file is chosen; RunAsync sets
        // and clears IsBusy.
        SignCommand = new RelayCommand(async _ => await SignAsync(), _ => !IsBusy && !string.IsNullOrWhiteSpace(FilePath));
        VerifyCommand = new RelayCommand(async _ => await VerifyAsync(), _ => !IsBusy && !string.IsNullOrWhiteSpace(FilePath));
    }

    private void AnalyzeSelected()
    {
        // With no selected certificate, the subject and thumbprint fall back to '-', which also
        // disables CopyReport.
        var cert = CertificateContext.GetSelected();
        if (cert == null)
        {
            Status = "No certificate selected from Inspect module.";
            CertificateSubject = "-";
            Thumbprint = "-";
            IsCodeSigningCapable = false;
            return;
        }

        CertificateSubject = cert.Subject;
        Thumbprint = cert.Thumbprint;
        NotAfter = cert.NotAfter;
        IsCodeSigningCapable = CodeSigningService.HasCodeSigningEku(cert);
        // Picks one of three texts: no EKU, EKU with a private key, or EKU without a key.
        // HasPrivateKey is only consulted when the EKU is present.
        Status = IsCodeSigningCapable
            ? (cert.HasPrivateKey ? "Certificate supports code signing and has a private key." : "Certificate supports code signing but has no private key attached.")
            : "Code signing EKU not present.";
    }

    private void CopyReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Code Signing Capability Report");
        sb.AppendLine($"Subject: {CertificateSubject}");
        sb.AppendLine($"Thumbprint: {Thumbprint}");
        // The G format writes the date with the current culture's general date and long time
        // pattern.
        sb.AppendLine($"Expiry: {NotAfter:G}");
        sb.AppendLine($"CodeSigningEKU: {IsCodeSigningCapable}");
        System.Windows.Clipboard.SetText(sb.ToString());
        Status = "Code signing report copied.";
    }

    private void BrowseFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select the file to sign or verify",
            Filter = "Signable files|*.exe;*.dll;*.msi;*.ps1;*.psm1;*.psd1;*.sys;*.cat;*.ocx;*.vbs;*.js|All files|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
        }
    }

    private void BrowsePfx()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select the code signing PFX",
            Filter = "PFX|*.pfx;*.p12|All files|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            PfxPath = dialog.FileName;
        }
    }

    private void LoadStoreCertificates()
    {
        // The list is rebuilt from scratch on each load, so a refresh drops the previous selection
        // and selects the first entry again, or null when nothing is found.
        StoreCertificates.Clear();
        try
        {
            foreach (var cert in _service.GetStoreSigningCertificates())
            {
                StoreCertificates.Add(new SigningCertificateItem
                {
                    Thumbprint = cert.Thumbprint,
                    Display = $"{cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false)}  (expires {cert.NotAfter:d})"
                });
                // The item keeps only the thumbprint and display text, so each certificate
                // returned by the service is disposed right after being read.
                cert.Dispose();
            }

            SelectedStoreCertificate = StoreCertificates.FirstOrDefault();
            Status = StoreCertificates.Count == 0
                ? "No valid code signing certificates with a private key were found in the Current User store."
                : $"Found {StoreCertificates.Count} code signing certificate(s) in the store.";
        }
        catch (Exception ex)
        {
            // Any exception is reported in Status, and entries added before the failure stay in
            // the list.
            Status = "Could not read the certificate store: " + ex.Message;
        }
    }

    private async System.Threading.Tasks.Task SignAsync()
    {
        // Options are filled in stages: file, timestamp and hash first, then either the PFX path
        // and password or the store thumbprint, depending on UsePfx.
        var options = new SigningOptions
        {
            FilePath = FilePath,
            TimestampUrl = string.IsNullOrWhiteSpace(TimestampUrl) ? null : TimestampUrl.Trim(),
            HashAlgorithm = SelectedHash
        };

        if (UsePfx)
        {
            if (string.IsNullOrWhiteSpace(PfxPath))
            {
                Status = "Select the PFX file to sign with.";
                return;
            }

            var dialog = new Views.PasswordPromptWindow("PFX password", "Enter the password of the signing PFX.")
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            // A canceled password dialog aborts before anything is sent to the service.
            if (dialog.ShowDialog() != true)
            {
                Status = "Signing canceled.";
                return;
            }

            options.PfxPath = PfxPath;
            options.PfxPassword = dialog.Password;
        }
        else
        {
            if (SelectedStoreCertificate == null)
            {
                Status = "Select a signing certificate from the store.";
                return;
            }

            options.StoreThumbprint = SelectedStoreCertificate.Thumbprint;
        }

        // Confirmation comes last, after every input check, because signing writes into the file
        // in place; any answer other than Yes cancels.
        var confirm = System.Windows.MessageBox.Show(
            System.Windows.Application.Current?.MainWindow,
            "Sign " + System.IO.Path.GetFileName(FilePath) + "? The file will be modified.",
            "Code Signing",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            Status = "Signing canceled.";
            return;
        }

        // noTimestamp is true only when no timestamp URL was given, so Show can add its hint to a
        // signed result.
        await RunAsync(() => _service.SignAsync(options), "Signing", options.TimestampUrl == null);
    }

    private System.Threading.Tasks.Task VerifyAsync()
    {
        // Verification never passes the no-timestamp flag, so an untimestamped signature just
        // reads 'Timestamp: none'.
        return RunAsync(() => _service.VerifyAsync(FilePath), "Verification", false);
    }

    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task<SignatureInfo>> action, string verb, bool noTimestamp)
    {
        // The result area is cleared to an in-progress state before awaiting. IsBusy is cleared in
        // finally, so the Sign and Verify can-execute checks stop blocking even after a failure.
        IsBusy = true;
        ResultTitle = verb + "...";
        ResultDetail = string.Empty;
        Severity = "Info";

        try
        {
            var info = await action();
            Show(info, noTimestamp);
            Status = verb + " finished: " + info.Status + ".";
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is System.IO.IOException || ex is System.TimeoutException || ex is OperationCanceledException || ex is System.Text.Json.JsonException)
        {
            // Only the listed exception types become a 'failed' result; any other exception still
            // passes through finally and then propagates to the command.
            ResultTitle = verb + " failed";
            ResultDetail = ex.Message;
            Severity = "Fail";
            Status = verb + " failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Show(SignatureInfo info, bool noTimestamp)
    {
        // Signer and timestamp lines appear only for signed files. The service's StatusMessage is
        // appended without a newline, and Trim removes the trailing newline left behind when that
        // message is empty.
        var detail = new System.Text.StringBuilder();
        if (info.IsSigned)
        {
            detail.AppendLine("Signer: " + info.SignerSubject);
            detail.AppendLine("Thumbprint: " + info.SignerThumbprint);
            if (info.TimestampSubject != null)
            {
                detail.AppendLine("Timestamp: " + info.TimestampSubject);
            }
            else
            {
                detail.AppendLine(noTimestamp
                    ? "Timestamp: none (add a timestamp server so the signature outlives the certificate)"
                    : "Timestamp: none");
            }
        }
        detail.Append(info.StatusMessage);
        ResultDetail = detail.ToString().Trim();

        // Example: a signed file with status NotTrusted gets the untrusted-signer title, while an
        // unsigned file with NotTrusted falls to the default 'Signature status: NotTrusted'.
        ResultTitle = info.Status switch
        {
            "Valid" => "Signature is valid",
            "NotSigned" => "File is not signed",
            "HashMismatch" => "File was modified after signing",
            "UnknownError" or "NotTrusted" when info.IsSigned => "Signed, but the signer is not trusted on this machine",
            _ => "Signature status: " + info.Status
        };

        // The is-pattern binds before &&, so Warn requires a signed file whose status is
        // UnknownError or NotTrusted; IsValid gives Pass, and everything else gives Fail.
        Severity = info.IsValid ? "Pass" : (info.IsSigned && info.Status is "UnknownError" or "NotTrusted" ? "Warn" : "Fail");
    }
}
