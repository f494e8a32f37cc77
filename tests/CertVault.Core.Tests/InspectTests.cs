/*
 * Tests that CertificateFileService loads certificates and CertificateValidator checks them, using
 * certificates built in memory and written to a temporary folder. Each test owns its own folder
 * and service, so nothing is shared between tests.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class InspectTests
{
    [Fact]
    public async Task LoadsPasswordPfxAndTwoCertificatePem()
    {
        using var folder = new TempFolder();
        var ca = TestCertificates.Ca("CN=Inspect CA");
        var leaf = TestCertificates.Issue(ca, "CN=inspect.example");
        var service = new CertificateFileService();

        // The PFX is protected with "pw" and the same password is passed back, so the single
        // loaded leaf is expected to keep its private key.
        var fromPfx = await service.LoadCertificatesFromFileAsync(folder.Write("leaf.pfx", leaf.Export(X509ContentType.Pfx, "pw")), "pw");
        Assert.True(Assert.Single(fromPfx).HasPrivateKey);

        // Two PEM blocks are joined by a newline, and the test expects them back in file order:
        // leaf first, then CA.
        var fromPem = await service.LoadCertificatesFromFileAsync(folder.Write("two.pem", leaf.ExportCertificatePem() + "\n" + ca.ExportCertificatePem()));
        Assert.Equal([leaf.Thumbprint, ca.Thumbprint], fromPem.Select(c => c.Thumbprint));
    }

    [Fact]
    public async Task WrongPfxPasswordAndTextWithoutCertificateThrow()
    {
        using var folder = new TempFolder();
        var cert = TestCertificates.SelfSigned("CN=inspect.example");
        var service = new CertificateFileService();

        // ThrowsAnyAsync accepts CryptographicException or any subclass for the wrong password,
        // while text with no certificate block must raise exactly InvalidOperationException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() =>
            service.LoadCertificatesFromFileAsync(folder.Write("a.pfx", cert.Export(X509ContentType.Pfx, "right")), "wrong"));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.LoadCertificatesFromFileAsync(folder.Write("notes.pem", "no certificate here")));
    }

    [Fact]
    public async Task ValidatorReportsUntrustedSelfSignedCertificate()
    {
        var cert = TestCertificates.SelfSigned("CN=untrusted.example");

        // Revocation is skipped, so the result depends only on building the chain; a self-signed
        // certificate trusted nowhere gives a one-element chain with errors.
        var result = await new CertificateValidator().ValidateAsync(cert, RevocationMode.NoCheck);

        Assert.False(result.IsValid);
        Assert.Equal(cert.Thumbprint, Assert.Single(result.ChainElements).Thumbprint);
        Assert.NotEmpty(result.Errors);
    }
}
