/*
 * Converts a certificate file into PEM, DER, PKCS#7 or PFX and exports private keys, driving
 * CertificateConverterService from the converter screen. The input is loaded once into _loaded,
 * with a password prompt when the detected format is PFX. The loaded certificates are ordered
 * through ChainBuilderService both for the on-screen list and for output. Convert and ExtractKey
 * call EnsureLoaded first, so they reuse the cached result or load on demand, and changing
 * InputPath discards the cache. Every output goes through Save, which asks for the destination and
 * only then runs the writer.
 */
using CertVault.Core.Services;
using CertVault.Ui.Views;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Input;

namespace CertVault.Ui.ViewModels;

public class ConverterViewModel : ViewModelBase
{
    private readonly CertificateConverterService _converter = new CertificateConverterService();
    private readonly ChainBuilderService _chain = new ChainBuilderService();
    /// <summary>
    /// Cache of the last successful load; null means the input must be loaded again before
    /// converting or extracting.
    /// </summary>
    private LoadedCertificates? _loaded;

    private string _inputPath = string.Empty;
    private string _privateKeyPath = string.Empty;
    private string _selectedOutputFormat = CertificateConverterService.SupportedOutputFormats[0];
    private bool _includeChain = true;
    private string _inputSummary = "No file selected.";

    protected override string ModuleName => "Converter";

    public ObservableCollection<string> LoadedItems { get; } = new ObservableCollection<string>();
    public string[] OutputFormats => CertificateConverterService.SupportedOutputFormats;

    public string InputPath
    {
        get => _inputPath;
        set
        {
            // Only a real change of path clears the cache, so setting the same path keeps the
            // loaded certificates.
            if (Set(ref _inputPath, value))
            {
                ResetLoaded();
            }
        }
    }

    public string PrivateKeyPath { get => _privateKeyPath; set => Set(ref _privateKeyPath, value); }
    public string SelectedOutputFormat { get => _selectedOutputFormat; set => Set(ref _selectedOutputFormat, value); }
    public bool IncludeChain { get => _includeChain; set => Set(ref _includeChain, value); }
    public string InputSummary { get => _inputSummary; set => Set(ref _inputSummary, value); }

    public ICommand BrowseInputCommand { get; }
    public ICommand BrowseKeyCommand { get; }
    public ICommand LoadCommand { get; }
    public ICommand ConvertCommand { get; }
    public ICommand ExtractKeyCommand { get; }

    public ConverterViewModel()
    {
        BrowseInputCommand = new RelayCommand(_ => BrowseInput());
        BrowseKeyCommand = new RelayCommand(_ => BrowseKey());
        LoadCommand = new RelayCommand(_ => Load(), _ => !string.IsNullOrWhiteSpace(InputPath));
        ConvertCommand = new RelayCommand(_ => Convert(), _ => !string.IsNullOrWhiteSpace(InputPath));
        ExtractKeyCommand = new RelayCommand(_ => ExtractKey(), _ => !string.IsNullOrWhiteSpace(InputPath));
    }

    private void ResetLoaded()
    {
        _loaded = null;
        LoadedItems.Clear();
        // The summary text distinguishes an empty path from a path that is set but not yet loaded.
        InputSummary = string.IsNullOrWhiteSpace(InputPath) ? "No file selected." : "Not loaded yet. Press Load or Convert.";
    }

    private void BrowseInput()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select certificate, bundle or PFX",
            Filter = "Certificates|*.pem;*.crt;*.cer;*.der;*.p7b;*.p7c;*.pfx;*.p12|All files|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            InputPath = dialog.FileName;
        }
    }

    private void BrowseKey()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select private key (optional)",
            Filter = "Private key|*.key;*.pem;*.p8|All files|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            PrivateKeyPath = dialog.FileName;
        }
    }

    private bool EnsureLoaded()
    {
        if (_loaded != null)
        {
            return true;
        }

        // A failed or canceled Load returns false, which makes Convert and ExtractKey stop with
        // only Load's status message.
        return Load();
    }

    private bool Load()
    {
        try
        {
            // The format is detected from the file contents, and only PFX input asks for a
            // password. A canceled prompt (null) stops the load, while an empty password is passed
            // on.
            var format = CertificateConverterService.DetectFormat(File.ReadAllBytes(InputPath));
            string? password = null;
            if (format == "PFX")
            {
                password = Prompt("PFX password", "Enter the password of the PFX file.");
                if (password == null)
                {
                    Status = "Load canceled.";
                    return false;
                }
            }

            _loaded = _converter.Load(InputPath, password);
            LoadedItems.Clear();
            // Example: for a bundle ordered as server, issuing CA, root, the first entry is
            // labeled Leaf, the one whose subject equals its issuer (ignoring case) is Root, and
            // the rest are Intermediate.
            var ordered = _chain.OrderBundle(_loaded.Certificates.Cast<X509Certificate2>()).Ordered;
            foreach (var cert in ordered)
            {
                var role = cert == ordered[0]
                    ? "Leaf"
                    : (string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase) ? "Root" : "Intermediate");
                LoadedItems.Add(role + ": " + cert.GetNameInfo(X509NameType.SimpleName, false) + (cert.HasPrivateKey ? "  [private key]" : ""));
            }

            InputSummary = $"{_loaded.SourceFormat} file with {_loaded.Certificates.Count} certificate(s){(_loaded.HasPrivateKey ? " and a private key" : "")}.";
            Status = "Loaded " + Path.GetFileName(InputPath);
            return true;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            // Clearing the cache on failure makes the next Convert or ExtractKey try to load
            // again.
            _loaded = null;
            Status = "Load failed: " + ex.Message;
            return false;
        }
    }

    private void Convert()
    {
        if (!EnsureLoaded() || _loaded == null)
        {
            return;
        }

        try
        {
            var ordered = _chain.OrderBundle(_loaded.Certificates.Cast<X509Certificate2>()).Ordered;
            // The leaf is the first ordered certificate holding a private key, falling back to the
            // first ordered one; with IncludeChain off, only that certificate is written.
            var leaf = ordered.FirstOrDefault(c => c.HasPrivateKey) ?? ordered[0];
            var selected = IncludeChain ? ordered : new List<X509Certificate2> { leaf };

            // DER always writes the leaf alone regardless of IncludeChain, and a format not listed
            // in the switch writes nothing.
            switch (SelectedOutputFormat)
            {
                case "PEM":
                    Save("PEM (*.pem)|*.pem", "certificate.pem", path =>
                        File.WriteAllText(path, CertificateConverterService.ToPem(selected)));
                    break;

                case "DER (.cer)":
                    Save("DER certificate (*.cer)|*.cer", "certificate.cer", path =>
                        File.WriteAllBytes(path, CertificateConverterService.ToDer(leaf)));
                    break;

                case "PKCS#7 (.p7b)":
                    Save("PKCS#7 (*.p7b)|*.p7b", "certificates.p7b", path =>
                        File.WriteAllBytes(path, CertificateConverterService.ToP7b(selected)));
                    break;

                case "PFX (.pfx)":
                    ConvertToPfx(selected, leaf);
                    break;
            }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
        {
            Status = "Conversion failed: " + ex.Message;
        }
    }

    private void ConvertToPfx(List<X509Certificate2> selected, X509Certificate2 leaf)
    {
        // Works on a copy, so swapping in the key-bearing leaf does not change the caller's
        // ordered list.
        var pfxCertificates = selected.ToList();

        // When the leaf already has a key, for example from a PFX input, the key file is ignored.
        if (!leaf.HasPrivateKey)
        {
            if (string.IsNullOrWhiteSpace(PrivateKeyPath))
            {
                Status = "A PFX needs a private key. Select a private key file or load a PFX that contains one.";
                return;
            }

            string? keyPassword = null;
            // IsEncryptedKey returns false when the file cannot be read, so no password is asked
            // for in that case.
            if (IsEncryptedKey(PrivateKeyPath))
            {
                keyPassword = Prompt("Private key password", "The private key is encrypted. Enter its password.");
                if (keyPassword == null)
                {
                    Status = "Conversion canceled.";
                    return;
                }
            }

            var withKey = CertificateConverterService.AttachPrivateKey(leaf, PrivateKeyPath, keyPassword);
            // The key-bearing copy replaces the leaf at the same position, matched by thumbprint,
            // or goes first if the leaf is absent.
            var index = pfxCertificates.FindIndex(c => c.Thumbprint == leaf.Thumbprint);
            if (index >= 0)
            {
                pfxCertificates[index] = withKey;
            }
            else
            {
                pfxCertificates.Insert(0, withKey);
            }
        }

        var password = Prompt("New PFX password", "Choose a password to protect the new PFX.");
        // Both a canceled prompt (null) and an empty password stop here, so a new PFX is never
        // written without a password.
        if (string.IsNullOrEmpty(password))
        {
            Status = "Conversion canceled. A PFX password is required.";
            return;
        }

        Save("PFX (*.pfx)|*.pfx", "certificate.pfx", path =>
            File.WriteAllBytes(path, CertificateConverterService.ToPfx(pfxCertificates, password)));
    }

    private void ExtractKey()
    {
        if (!EnsureLoaded() || _loaded == null)
        {
            return;
        }

        // The key is taken from the first certificate in load order that has one, not from the
        // chain-ordered list.
        var key = _loaded.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
        if (key == null)
        {
            Status = "The input contains no private key. Load a PFX to extract its key.";
            return;
        }

        try
        {
            // Three outcomes: null cancels; an empty value asks to confirm an unencrypted export
            // and then passes null to ExportPrivateKeyPem; any other text is used to encrypt the
            // key.
            var keyPassword = Prompt("Protect private key", "Enter a password to encrypt the exported key, or leave empty to export it unencrypted.");
            if (keyPassword == null)
            {
                Status = "Extraction canceled.";
                return;
            }

            if (keyPassword.Length == 0)
            {
                var confirm = System.Windows.MessageBox.Show(
                    System.Windows.Application.Current?.MainWindow,
                    "The private key will be saved without encryption. Anyone with the file can use it. Continue?",
                    "Export private key",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (confirm != System.Windows.MessageBoxResult.Yes)
                {
                    Status = "Extraction canceled.";
                    return;
                }
            }

            var pem = CertificateConverterService.ExportPrivateKeyPem(key, keyPassword.Length == 0 ? null : keyPassword);
            // PEM is plain ASCII text, so ASCII encoding writes it without a byte order mark.
            Save("Private key PEM (*.key)|*.key|PEM (*.pem)|*.pem", "private.key", path =>
                File.WriteAllText(path, pem, Encoding.ASCII));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
        {
            Status = "Key extraction failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The writer runs only after the user confirms a destination; exceptions it throws are not
    /// caught here and reach the caller's catch.
    /// </summary>
    private void Save(string filter, string fileName, Action<string> write)
    {
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = fileName
        };
        if (dialog.ShowDialog() != true)
        {
            Status = "Save canceled.";
            return;
        }

        write(dialog.FileName);
        Status = "Saved " + dialog.FileName;
    }

    private static bool IsEncryptedKey(string path)
    {
        try
        {
            // Detection is a plain text search for the encrypted PKCS#8 PEM label, and any read
            // failure yields false.
            return File.ReadAllText(path).Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the dialog is dismissed and the entered text, possibly empty, when
    /// confirmed; callers rely on this to tell a cancel from an empty password.
    /// </summary>
    private static string? Prompt(string title, string text)
    {
        var dialog = new PasswordPromptWindow(title, text)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        return dialog.ShowDialog() == true ? dialog.Password : null;
    }
}
