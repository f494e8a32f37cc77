/*
 * Compares the public keys of up to three files (a certificate, a private key and a CSR) and shows
 * a fingerprint grid plus a match verdict. Browse commands fill the three path properties through
 * an OpenFileDialog. Compare turns each non-blank path into a KeyFingerprint through
 * KeyMatchService, lists them in Items in certificate, key, CSR order, and passes the list to
 * KeyMatchService.Compare for the verdict. A .pfx or .p12 certificate always prompts for a
 * password, while a private key prompts only after an unprotected read fails on a file containing
 * "ENCRYPTED". ClearCommand returns every piece of state to its starting values.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using System.Windows;
using CertVault.Core.Services;
using CertVault.Ui.Views;
using Microsoft.Win32;
using System.Security.Cryptography;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace CertVault.Ui.ViewModels;

/// <summary>Row in the fingerprint comparison grid.</summary>
public sealed class KeyFingerprintItem
{
    public string Kind { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>UI state for the key matcher tool.</summary>
public partial class KeyMatcherViewModel : ViewModelBase
{
    private readonly KeyMatchService _service = new();
    private string _certificatePath = string.Empty;
    private string _privateKeyPath = string.Empty;
    private string _csrPath = string.Empty;
    private string _verdict = "Choose at least two files and press Compare.";
    /// <summary>
    /// Holds result.AllMatch after a finished comparison. It is null before any comparison, after
    /// Clear, and whenever a comparison stops early or fails.
    /// </summary>
    private bool? _isMatch;

    protected override string ModuleName => "Key Matcher";

    public ObservableCollection<KeyFingerprintItem> Items { get; } = [];
    public string CertificatePath { get => _certificatePath; set => Set(ref _certificatePath, value); }
    public string PrivateKeyPath { get => _privateKeyPath; set => Set(ref _privateKeyPath, value); }
    public string CsrPath { get => _csrPath; set => Set(ref _csrPath, value); }
    public string Verdict { get => _verdict; set => Set(ref _verdict, value); }

    public bool? IsMatch
    {
        get => _isMatch;
        set
        {
            // The derived flags are re-announced only when Set returns true, so bindings on
            // IsMatchTrue and IsMatchFalse follow each change of IsMatch.
            if (Set(ref _isMatch, value))
            {
                OnPropertyChanged(nameof(IsMatchTrue));
                OnPropertyChanged(nameof(IsMatchFalse));
            }
        }
    }

    /// <summary>
    /// Both flags are false while IsMatch is null, so the view can show neither a match nor a
    /// mismatch state.
    /// </summary>
    public bool IsMatchTrue => IsMatch == true;
    public bool IsMatchFalse => IsMatch == false;

    public ICommand BrowseCertificateCommand { get; }
    public ICommand BrowseKeyCommand { get; }
    public ICommand BrowseCsrCommand { get; }
    public ICommand CompareCommand { get; }
    public ICommand ClearCommand { get; }

    public KeyMatcherViewModel()
    {
        BrowseCertificateCommand = new RelayCommand(_ => Browse("Certificate",
            "Certificates|*.pem;*.crt;*.cer;*.der;*.pfx;*.p12|All files|*.*", p => CertificatePath = p));
        BrowseKeyCommand = new RelayCommand(_ => Browse("Private key",
            "Private key|*.key;*.pem;*.p8|All files|*.*", p => PrivateKeyPath = p));
        BrowseCsrCommand = new RelayCommand(_ => Browse("CSR", "CSR|*.csr;*.pem;*.req|All files|*.*", p => CsrPath = p));
        // Enabled when at least two of the three paths are non-blank. For example, a certificate
        // and a CSR with the key left empty count 2, so Compare is allowed. No change notice is
        // raised here; RelayCommand relies on CommandManager requeries.
        CompareCommand = new RelayCommand(_ => Compare(), _ =>
            new[] { CertificatePath, PrivateKeyPath, CsrPath }.Count(p => !string.IsNullOrWhiteSpace(p)) >= 2);
        ClearCommand = new RelayCommand(_ =>
        {
            // Each empty string goes through its property setter, so the path boxes update in the
            // view.
            CertificatePath = PrivateKeyPath = CsrPath = string.Empty;
            Items.Clear();
            IsMatch = null;
            Verdict = "Choose at least two files and press Compare.";
        });
    }

    /// <summary>
    /// Fingerprints each chosen file and compares their public keys; a file that cannot be read
    /// ends the comparison with its reason in Verdict.
    /// </summary>
    private void Compare()
    {
        // Clearing first means a comparison that stops early leaves an empty grid and an undecided
        // IsMatch instead of stale results.
        Items.Clear();
        IsMatch = null;
        try
        {
            var fingerprints = new List<KeyFingerprint>();
            if (!string.IsNullOrWhiteSpace(CertificatePath))
            {
                string? password = null;
                if (Path.GetExtension(CertificatePath).ToLowerInvariant() is ".pfx" or ".p12")
                {
                    // Canceling returns before any file is read, so nothing is added to Items.
                    password = Prompt("PFX password", "Enter the password of the PFX file.");
                    if (password is null)
                    {
                        Verdict = Status = "Comparison canceled. PFX password was not provided.";
                        return;
                    }
                }
                fingerprints.Add(_service.FromCertificateFile(CertificatePath, password));
            }
            if (!string.IsNullOrWhiteSpace(PrivateKeyPath))
            {
                fingerprints.Add(ReadKey());
            }
            if (!string.IsNullOrWhiteSpace(CsrPath))
            {
                fingerprints.Add(_service.FromCsrFile(CsrPath));
            }

            // Rows are added only after every chosen file was read, so a failure on the CSR leaves
            // no partial rows for the certificate or key.
            foreach (var fingerprint in fingerprints)
            {
                Items.Add(new KeyFingerprintItem
                {
                    Kind = fingerprint.Kind,
                    Algorithm = fingerprint.Algorithm,
                    Fingerprint = fingerprint.Sha256,
                    Description = fingerprint.Description
                });
            }

            var result = KeyMatchService.Compare(fingerprints);
            IsMatch = result.AllMatch;
            Verdict = Status = result.Message;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the four listed exception types are turned into this verdict; any other
            // exception leaves IsMatch null and propagates out of the command.
            Verdict = Status = "Could not read a file: " + ex.Message;
        }
    }

    /// <summary>
    /// The setter delegate runs only when the dialog returns true; canceling keeps the earlier
    /// path.
    /// </summary>
    private static void Browse(string title, string filter, Action<string> set)
    {
        var dialog = new OpenFileDialog { Title = "Select " + title, Filter = filter };
        if (dialog.ShowDialog() == true)
        {
            set(dialog.FileName);
        }
    }

    private KeyFingerprint ReadKey()
    {
        try
        {
            // The first attempt always passes no password, which is enough for a key that is not
            // encrypted.
            return _service.FromPrivateKeyFile(PrivateKeyPath, null);
        }
        catch (CryptographicException)
            // A key saved as plain (unprotected) PKCS#8 needs no password; only
            // genuinely encrypted keys are re-read with one.
            when (File.ReadAllText(PrivateKeyPath).Contains("ENCRYPTED", StringComparison.Ordinal))
        {
            // Reached only when the first read threw a CryptographicException and the file text
            // contains "ENCRYPTED" in that exact case; otherwise the exception goes up to
            // Compare's catch.
            var password = Prompt("Private key password", "The private key is encrypted. Enter its password.");
            if (password is null)
            {
                // A canceled prompt becomes a CryptographicException, so Compare reports "Could
                // not read a file: Password not provided."
                throw new CryptographicException("Password not provided.");
            }
            // A wrong password throws again here without a second prompt, ending the comparison.
            return _service.FromPrivateKeyFile(PrivateKeyPath, password);
        }
    }

    private static string? Prompt(string title, string text)
    {
        var window = new PasswordPromptWindow(title, text) { Owner = Application.Current?.MainWindow };
        // Null means the window was closed without confirming, and callers treat it as a cancel.
        return window.ShowDialog() == true ? window.Password : null;
    }
}
