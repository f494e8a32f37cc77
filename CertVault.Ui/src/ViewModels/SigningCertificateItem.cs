/*
 * Pairs a certificate's thumbprint with the text displayed for it.
 */
namespace CertVault.Ui.ViewModels;

public sealed class SigningCertificateItem
{
    public string Thumbprint { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
}
