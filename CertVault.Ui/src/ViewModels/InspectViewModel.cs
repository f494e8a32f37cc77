using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Services;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// Holds the certificates loaded from one file and the one selected among them, keeps
/// CertificateContext in step with both, and validates the selected certificate's chain.
/// </summary>
public class InspectViewModel : ViewModelBase
{
    /// <summary>
    /// Extended key usage OIDs for server authentication, code signing and email protection,
    /// matched against each certificate's EKU values.
    /// </summary>
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";
    private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
    private const string EmailProtectionOid = "1.3.6.1.5.5.7.3.4";

    private readonly CertificateFileService _fileService = new();
    private X509Certificate2? _selectedCertificate;
    private CertificateDetail? _detail;

    public InspectViewModel()
    {
        // Enabled only while a certificate is selected.
        ValidateCommand = new RelayCommand(async _ => await ValidateSelectedCertificateAsync(), _ => SelectedCertificate is not null);
    }

    protected override string ModuleName => "Inspect Certificate/PFX";

    public ObservableCollection<X509Certificate2> Certificates { get; } = new();

    public ChainValidationViewModel ChainValidation { get; } = new();

    public X509Certificate2? SelectedCertificate
    {
        get => _selectedCertificate;
        set
        {
            // X509Certificate2 equality is issuer and serial only: a reopened copy (say the PFX with
            // its key after the .cer) is another instance and must count as a change.
            if (ReferenceEquals(_selectedCertificate, value))
            {
                return;
            }

            _selectedCertificate = value;
            OnPropertyChanged();

            // Null is passed on too, so the shared context follows a cleared selection.
            CertificateContext.SetSelected(value);
            // The chain view validates what is selected here, also from its own Validate button.
            ChainValidation.CertificateToValidate = value;
            Detail = value is null ? null : BuildDetail(value);
        }
    }

    public CertificateDetail? Detail { get => _detail; private set => Set(ref _detail, value); }

    /// <summary>
    /// Computed from ChainValidation, so it is raised by hand after each validation.
    /// </summary>
    public string ValidationStatus => ChainValidation.Status;

    public ICommand ValidateCommand { get; }

    /// <summary>Errors propagate to the caller, which reports them.</summary>
    public async Task LoadCertificatesFromPath(string path, string? password)
    {
        // Show runs only after a successful load, so a failed load leaves the current list and
        // selection in place.
        var certificates = await _fileService.LoadCertificatesFromFileAsync(path, password);
        Show(certificates);
        Status = $"Loaded {certificates.Count} certificate(s) from {Path.GetFileName(path)}";
    }

    public void LoadCertificateForInspection(X509Certificate2 certificate)
    {
        Show([certificate]);
        Status = "Inspecting " + certificate.Subject;
    }

    public X509Certificate2? GetSelectedRawCertificate() => SelectedCertificate;

    public async Task ValidateSelectedCertificateAsync()
    {
        if (SelectedCertificate is null)
        {
            Status = "No certificate selected";
            return;
        }

        await ChainValidation.ValidateCertificateAsync(SelectedCertificate);
        OnPropertyChanged(nameof(ValidationStatus));
        Status = ChainValidation.Status;
    }

    /// <summary>
    /// Selects the first certificate that holds a private key, else the first one, as the leaf of
    /// a PFX or bundle is the one the other pages work on.
    /// </summary>
    private void Show(IReadOnlyList<X509Certificate2> certificates)
    {
        // An empty list leaves SelectedCertificate null, which also sets Detail to null and passes
        // null to the shared context.
        Certificates.Clear();
        foreach (var certificate in certificates)
        {
            Certificates.Add(certificate);
        }

        CertificateContext.Certificates = certificates;
        SelectedCertificate = certificates.FirstOrDefault(c => c.HasPrivateKey) ?? certificates.FirstOrDefault();
    }

    private static CertificateDetail BuildDetail(X509Certificate2 cert)
    {
        // NotBefore and NotAfter are local times, so they are compared with the local now.
        var now = DateTime.Now;
        var ekus = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>()).ToList();
        // Only the first key usage extension is read; with none, the flags are None and KeyUsages
        // is empty.
        var keyUsage = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None;
        // An absent extension gives an empty string rather than null.
        string Extension(string oid) => cert.Extensions[oid]?.Format(false) ?? string.Empty;
        bool HasEku(string oid) => ekus.Any(o => o.Value == oid);

        // An ECDSA key is read only when there is no RSA key; any other key type leaves
        // PublicKeySize null. Both are disposed when the method returns.
        using var rsa = cert.GetRSAPublicKey();
        using var ecdsa = rsa is null ? cert.GetECDsaPublicKey() : null;

        // DaysToExpiry rounds down: 1.5 days left gives 1, and half a day past expiry gives -1.
        return new CertificateDetail
        {
            Subject = cert.Subject,
            Issuer = cert.Issuer,
            Thumbprint = cert.Thumbprint,
            SerialNumber = cert.SerialNumber,
            NotBefore = cert.NotBefore,
            NotAfter = cert.NotAfter,
            SignatureAlgorithm = cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value ?? string.Empty,
            PublicKeyAlgorithm = cert.PublicKey.Oid.FriendlyName ?? cert.PublicKey.Oid.Value ?? string.Empty,
            PublicKeySize = rsa?.KeySize ?? ecdsa?.KeySize,
            HasPrivateKey = cert.HasPrivateKey,
            EnhancedKeyUsages = string.Join(", ", ekus.Select(o => o.FriendlyName ?? o.Value)),
            EnhancedKeyUsagesOids = string.Join(", ", ekus.Select(o => o.Value)),
            KeyUsages = keyUsage == X509KeyUsageFlags.None ? string.Empty : keyUsage.ToString(),
            SubjectAlternativeNames = Extension("2.5.29.17"),
            AuthorityInfoAccess = Extension("1.3.6.1.5.5.7.1.1"),
            CrlDistributionPoints = Extension("2.5.29.31"),
            CertificatePolicies = Extension("2.5.29.32"),
            FriendlyName = cert.FriendlyName,
            DaysToExpiry = (int)Math.Floor((cert.NotAfter - now).TotalDays),
            IsExpired = now > cert.NotAfter,
            IsNotYetValid = now < cert.NotBefore,
            IsSslCertificate = HasEku(ServerAuthOid),
            IsCodeSigningCertificate = HasEku(CodeSigningOid),
            IsEmailProtectionCertificate = HasEku(EmailProtectionOid),
            IsEncryptionCertificate = (keyUsage & (X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment)) != 0
        };
    }
}
