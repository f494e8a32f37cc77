/*
 * Exercises round trips through CertificateConverterService. A leaf and its CA are written as PEM,
 * DER, PKCS#7 and PFX, recognised by content and loaded back with their order, count and private
 * key checked. A second test exports a private key as encrypted PEM, attaches it to a public-only
 * copy of the certificate and exports it again to compare public keys.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class ConverterTests
{
    private readonly CertificateConverterService _converter = new();

    [Fact]
    public void ConvertsBetweenPemDerP7bAndPfx()
    {
        using var folder = new TempFolder();
        var ca = TestCertificates.Ca("CN=Convert CA");
        var leaf = TestCertificates.Issue(ca, "CN=convert.example");
        X509Certificate2[] both = [leaf, ca];

        // The PEM bundle must come back in the order it was written, leaf before CA, and be
        // labelled PEM.
        var pem = _converter.Load(folder.Write("bundle.pem", CertificateConverterService.ToPem(both)));
        Assert.Equal("PEM", pem.SourceFormat);
        Assert.Equal([leaf.Thumbprint, ca.Thumbprint], pem.Certificates.Select(c => c.Thumbprint));

        var der = CertificateConverterService.ToDer(leaf);
        Assert.Equal("DER", CertificateConverterService.DetectFormat(der));
        // The DER file holds one certificate, so Single also asserts that nothing else was read
        // from it.
        Assert.Equal(leaf.Thumbprint, Assert.Single(_converter.Load(folder.Write("leaf.cer", der)).Certificates).Thumbprint);

        var p7b = CertificateConverterService.ToP7b(both);
        Assert.Equal("PKCS#7", CertificateConverterService.DetectFormat(p7b));
        Assert.Equal(2, _converter.Load(folder.Write("bundle.p7b", p7b)).Certificates.Count);

        var pfx = CertificateConverterService.ToPfx(both, "pw");
        Assert.Equal("PFX", CertificateConverterService.DetectFormat(pfx));
        // Loading needs the same password that was used for ToPfx, and HasPrivateKey is expected
        // to be true on the result.
        var fromPfx = _converter.Load(folder.Write("bundle.pfx", pfx), "pw");
        Assert.True(fromPfx.HasPrivateKey);
        Assert.Equal(2, fromPfx.Certificates.Count);

        // An empty PFX password is refused, and text in no certificate format is reported as
        // Unknown. A PEM file holding only a private key is rejected with a
        // CryptographicException.
        Assert.Throws<ArgumentException>(() => CertificateConverterService.ToPfx(both, ""));
        Assert.Equal("Unknown", CertificateConverterService.DetectFormat(Encoding.ASCII.GetBytes("plain text")));
        Assert.Throws<CryptographicException>(() => _converter.Load(folder.Write("key-only.pem", RSA.Create(2048).ExportPkcs8PrivateKeyPem())));
    }

    [Fact]
    public void AttachesAndExportsPrivateKeys()
    {
        using var folder = new TempFolder();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=key.example", key, HashAlgorithmName.SHA256);
        using var withKey = request.CreateSelfSigned(TestCertificates.Now.AddDays(-1), TestCertificates.Now.AddDays(30));
        // Loading only RawData yields a copy of the certificate without its private key.
        var publicOnly = X509CertificateLoader.LoadCertificate(withKey.RawData);

        var encryptedPath = folder.Write("key.pem", CertificateConverterService.ExportPrivateKeyPem(withKey, "secret"));
        Assert.Contains("ENCRYPTED PRIVATE KEY", File.ReadAllText(encryptedPath));
        // An encrypted key cannot be attached without its password.
        Assert.Throws<CryptographicException>(() => CertificateConverterService.AttachPrivateKey(publicOnly, encryptedPath, null));
        var attached = CertificateConverterService.AttachPrivateKey(publicOnly, encryptedPath, "secret");
        Assert.True(attached.HasPrivateKey);
        // AttachPrivateKey returns a new certificate and leaves the public-only input without a
        // key.
        Assert.False(publicOnly.HasPrivateKey);

        using var exported = ECDsa.Create();
        exported.ImportFromPem(CertificateConverterService.ExportPrivateKeyPem(attached));
        // Equal SubjectPublicKeyInfo bytes show that the exported key is the one the certificate
        // was created with.
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), exported.ExportSubjectPublicKeyInfo());
        Assert.Throws<CryptographicException>(() => CertificateConverterService.ExportPrivateKeyPem(publicOnly));
    }
}
