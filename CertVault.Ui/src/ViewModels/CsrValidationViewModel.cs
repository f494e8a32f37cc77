using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Views;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// Decodes a pasted or chosen CSR with its checks, and tests whether a private key belongs to it.
/// The service reads files, so pasted text goes through a temp file that is deleted afterwards.
/// </summary>
public class CsrValidationViewModel : ViewModelBase
{
    private readonly CsrGenerationService _service = new();
    private CsrInputMode _csrInputMode = CsrInputMode.Paste;
    private PrivateKeyInputMode _privateKeyInputMode = PrivateKeyInputMode.File;
    private string _csrText = string.Empty;
    private string _csrFilePath = string.Empty;
    private string _privateKeyText = string.Empty;
    private string _privateKeyFilePath = string.Empty;
    private string _asn1Information = string.Empty;
    private string _hexEncoded = string.Empty;
    private string _keyMatchMessage = string.Empty;
    private bool? _isKeyMatch;
    private bool _isBusy;

    public CsrValidationViewModel()
    {
        BrowseCsrCommand = new RelayCommand(_ => Browse("Select CSR", "CSR|*.csr;*.req;*.pem;*.der|All files|*.*", p => CsrFilePath = p));
        BrowsePrivateKeyCommand = new RelayCommand(_ => Browse("Select private key", "Private key|*.key;*.pem;*.p8|All files|*.*", p => PrivateKeyFilePath = p));
        DecodeCommand = new RelayCommand(async _ => await DecodeAsync(), _ => !IsBusy);
        ValidateKeyCommand = new RelayCommand(async _ => await ValidateKeyAsync(), _ => !IsBusy);
    }

    protected override string ModuleName => "CSR Validation";

    public CsrInputMode CsrInputMode { get => _csrInputMode; set => Set(ref _csrInputMode, value); }
    public PrivateKeyInputMode PrivateKeyInputMode { get => _privateKeyInputMode; set => Set(ref _privateKeyInputMode, value); }
    public string CsrText { get => _csrText; set => Set(ref _csrText, value); }
    public string CsrFilePath { get => _csrFilePath; set => Set(ref _csrFilePath, value); }
    public string PrivateKeyText { get => _privateKeyText; set => Set(ref _privateKeyText, value); }
    public string PrivateKeyFilePath { get => _privateKeyFilePath; set => Set(ref _privateKeyFilePath, value); }

    public ObservableCollection<CsrTableItem> Checks { get; } = new();
    public ObservableCollection<CsrTableItem> Subject { get; } = new();
    public ObservableCollection<CsrTableItem> Properties { get; } = new();
    public string Asn1Information { get => _asn1Information; set => Set(ref _asn1Information, value); }
    public string HexEncoded { get => _hexEncoded; set => Set(ref _hexEncoded, value); }

    public string KeyMatchMessage { get => _keyMatchMessage; set => Set(ref _keyMatchMessage, value); }
    public bool? IsKeyMatch { get => _isKeyMatch; set => Set(ref _isKeyMatch, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    public ICommand BrowseCsrCommand { get; }
    public ICommand BrowsePrivateKeyCommand { get; }
    public ICommand DecodeCommand { get; }
    public ICommand ValidateKeyCommand { get; }

    private async Task DecodeAsync()
    {
        var temps = new List<string>();
        try
        {
            var csrPath = InputPath(CsrInputMode == CsrInputMode.Paste, CsrText, CsrFilePath, temps);
            if (csrPath is null)
            {
                Status = "Paste a CSR or choose a CSR file first.";
                return;
            }

            IsBusy = true;
            var result = await _service.DecodeDetailedAsync(csrPath);
            Fill(Checks, result.Checks);
            Fill(Subject, result.Subject);
            Fill(Properties, result.Properties);
            Asn1Information = result.Asn1Information;
            HexEncoded = result.HexEncoded;
            Status = "CSR decoded: " + result.Checks.FirstOrDefault(c => c.Name == "Signature")?.Value;
        }
        catch (Exception ex)
        {
            Status = "Could not decode the CSR: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            DeleteTemps(temps);
        }
    }

    private async Task ValidateKeyAsync()
    {
        var temps = new List<string>();
        try
        {
            var csrPath = InputPath(CsrInputMode == CsrInputMode.Paste, CsrText, CsrFilePath, temps);
            var keyPath = InputPath(PrivateKeyInputMode == PrivateKeyInputMode.Paste, PrivateKeyText, PrivateKeyFilePath, temps);
            if (csrPath is null || keyPath is null)
            {
                Status = "Provide both the CSR and the private key.";
                return;
            }

            string? password = null;
            if (File.ReadAllText(keyPath).Contains("ENCRYPTED", StringComparison.Ordinal))
            {
                var prompt = new PasswordPromptWindow("Private key password", "The private key is encrypted. Enter its password.")
                {
                    Owner = Application.Current?.MainWindow
                };
                if (prompt.ShowDialog() != true)
                {
                    Status = "Key check canceled. Password not provided.";
                    return;
                }
                password = prompt.Password;
            }

            IsBusy = true;
            var result = await _service.ValidatePrivateKeyPairAsync(csrPath, keyPath, password);
            IsKeyMatch = result.IsMatch;
            KeyMatchMessage = result.Message;
            Status = result.Message;
        }
        catch (Exception ex)
        {
            IsKeyMatch = null;
            KeyMatchMessage = string.Empty;
            Status = "Could not check the key: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            DeleteTemps(temps);
        }
    }

    /// <summary>Null when the chosen input is empty.</summary>
    private static string? InputPath(bool paste, string text, string filePath, List<string> temps)
    {
        if (!paste)
        {
            return string.IsNullOrWhiteSpace(filePath) ? null : filePath;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        temps.Add(path);
        File.WriteAllText(path, text);
        return path;
    }

    private static void DeleteTemps(List<string> temps)
    {
        foreach (var path in temps)
        {
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    private static void Fill(ObservableCollection<CsrTableItem> target, IEnumerable<CsrTableItem> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    private static void Browse(string title, string filter, Action<string> set)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        if (dialog.ShowDialog() == true)
        {
            set(dialog.FileName);
        }
    }
}
