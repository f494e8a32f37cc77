using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using CertVault.Core.Services;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// Collects a subject, alternative names and a key choice, makes the key and CSR, and saves or
/// copies them.
/// </summary>
public class CreateCsrViewModel : ViewModelBase
{
    private readonly CsrGenerationService _service = new();
    private string _commonName = string.Empty;
    private string _organization = string.Empty;
    private string _organizationalUnit = string.Empty;
    private string _locality = string.Empty;
    private string _stateOrProvince = string.Empty;
    private string _country = string.Empty;
    private string _email = string.Empty;
    private string _subjectAlternativeNames = string.Empty;
    private CsrKeyAlgorithm _keyAlgorithm = CsrKeyAlgorithm.Rsa;
    private int _keySize = 2048;
    private string _csrPem = string.Empty;
    private string _privateKeyPem = string.Empty;
    private string _summary = string.Empty;
    private bool _isBusy;

    public CreateCsrViewModel()
    {
        GenerateCommand = new RelayCommand(async _ => await GenerateAsync(), _ => !IsBusy);
        SaveCsrCommand = new RelayCommand(_ => Save("CSR (*.csr)|*.csr", "request.csr", CsrPem), _ => CsrPem.Length > 0);
        SavePrivateKeyCommand = new RelayCommand(_ => Save("Private key PEM (*.key)|*.key", "private.key", PrivateKeyPem), _ => PrivateKeyPem.Length > 0);
        CopyCsrCommand = new RelayCommand(_ =>
        {
            Clipboard.SetText(CsrPem);
            Status = "CSR copied.";
        }, _ => CsrPem.Length > 0);
    }

    protected override string ModuleName => "Create CSR";

    public string CommonName { get => _commonName; set => Set(ref _commonName, value); }
    public string Organization { get => _organization; set => Set(ref _organization, value); }
    public string OrganizationalUnit { get => _organizationalUnit; set => Set(ref _organizationalUnit, value); }
    public string Locality { get => _locality; set => Set(ref _locality, value); }
    public string StateOrProvince { get => _stateOrProvince; set => Set(ref _stateOrProvince, value); }
    public string Country { get => _country; set => Set(ref _country, value); }
    public string Email { get => _email; set => Set(ref _email, value); }

    /// <summary>One name per line or comma-separated.</summary>
    public string SubjectAlternativeNames { get => _subjectAlternativeNames; set => Set(ref _subjectAlternativeNames, value); }

    /// <summary>Switching the algorithm picks the smallest key size that fits it.</summary>
    public CsrKeyAlgorithm KeyAlgorithm
    {
        get => _keyAlgorithm;
        set
        {
            if (Set(ref _keyAlgorithm, value))
            {
                OnPropertyChanged(nameof(KeySizes));
                KeySize = KeySizes[0];
            }
        }
    }

    public int[] KeySizes => KeyAlgorithm == CsrKeyAlgorithm.Rsa ? [2048, 3072, 4096] : [256, 384, 521];
    public int KeySize { get => _keySize; set => Set(ref _keySize, value); }

    public string CsrPem { get => _csrPem; set => Set(ref _csrPem, value); }
    public string PrivateKeyPem { get => _privateKeyPem; set => Set(ref _privateKeyPem, value); }
    public string Summary { get => _summary; set => Set(ref _summary, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    public ICommand GenerateCommand { get; }
    public ICommand SaveCsrCommand { get; }
    public ICommand SavePrivateKeyCommand { get; }
    public ICommand CopyCsrCommand { get; }

    private async Task GenerateAsync()
    {
        var request = new CsrGenerationRequest
        {
            CommonName = CommonName.Trim(),
            Organization = Organization,
            OrganizationalUnit = OrganizationalUnit,
            Locality = Locality,
            StateOrProvince = StateOrProvince,
            Country = Country,
            Email = Email,
            KeyAlgorithm = KeyAlgorithm,
            KeySize = KeySize,
            SubjectAlternativeNames = SubjectAlternativeNames.Split(['\r', '\n', ','],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        };

        IsBusy = true;
        try
        {
            // Large RSA keys take seconds to make, so the work runs off the UI thread.
            var result = await Task.Run(() => _service.Generate(request));
            CsrPem = result.CsrPem;
            PrivateKeyPem = result.PrivateKeyPem;
            Summary = result.Summary;
            Status = result.Summary;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Save(string filter, string fileName, string content)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            File.WriteAllText(dialog.FileName, content);
            Status = "Saved " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Save failed: " + ex.Message;
        }
    }
}
