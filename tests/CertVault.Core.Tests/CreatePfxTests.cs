/*
 * Checks PfxCreationService in two ways. It matches a PEM certificate against its own RSA key and
 * against a foreign one. It also builds a PFX from a leaf certificate, an encrypted PKCS#8 key and
 * extra certificate files, then reloads the result with the platform loader to count the
 * certificates and find the key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class CreatePfxTests
{
    /// <summary>
    /// PBES2 settings for encrypting the test key: AES-256-CBC with SHA-256 and 1000 iterations.
    /// </summary>
    private static readonly PbeParameters Pbe = new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000);
    private readonly PfxCreationService _service = new();

    [Fact]
    public async Task ValidatesCertificateAgainstItsOwnKeyOnly()
    {
        using var folder = new TempFolder();
        using var key = RSA.Create(2048);
        var cert = folder.Write("cert.pem", TestCertificates.SelfSigned("CN=pfx.example", key).ExportCertificatePem());
        using var other = RSA.Create(2048);

        // An empty string is given as the key password for these unencrypted keys.
        var own = await _service.ValidateCertificatePrivateKeyPairAsync(cert, folder.Write("own.key", key.ExportPkcs8PrivateKeyPem()), "");
        // A different RSA key must not match, yet its algorithm is still reported.
        var mismatch = await _service.ValidateCertificatePrivateKeyPairAsync(cert, folder.Write("other.key", other.ExportPkcs8PrivateKeyPem()), "");

        Assert.True(own.IsMatch, own.Message);
        Assert.False(mismatch.IsMatch);
        Assert.Equal("RSA", mismatch.KeyAlgorithm);
    }

    [Fact]
    public async Task CreatesPfxFromEncryptedKeyAndIntermediate()
    {
        using var folder = new TempFolder();
        var ca = TestCertificates.Ca("CN=PFX Root");
        var intermediate = TestCertificates.Ca("CN=PFX Intermediate", ca);
        using var key = RSA.Create(2048);
        var leaf = TestCertificates.Issue(intermediate, "CN=pfx.example", key);
        var certPath = folder.Write("leaf.pem", leaf.ExportCertificatePem());
        var keyPath = folder.Write("leaf.key", key.ExportEncryptedPkcs8PrivateKeyPem("keypass", Pbe));
        var intermediatePath = folder.Write("intermediate.cer", intermediate.Export(X509ContentType.Cert));
        var output = Path.Combine(folder.Path, "out.pfx");

        // The extra files include the leaf itself next to the intermediate. The result must still
        // hold exactly two certificates, so the leaf is not added twice.
        await _service.CreateFromPemFilesAsync(certPath, keyPath, "keypass", output, "pfxpass", [intermediatePath, certPath]);

        var loaded = X509CertificateLoader.LoadPkcs12CollectionFromFile(output, "pfxpass");
        Assert.Equal(2, loaded.Count);
        // Only the leaf is expected to carry the private key, and Single also checks that it
        // appears once.
        Assert.True(loaded.Single(c => c.Thumbprint == leaf.Thumbprint).HasPrivateKey);
        Assert.Contains(loaded, c => c.Thumbprint == intermediate.Thumbprint);

        // Without the key password the encrypted key cannot be read, and the error message must
        // tell the user to provide one.
        var ex = await Assert.ThrowsAsync<CryptographicException>(() =>
            _service.CreateFromPemFilesAsync(certPath, keyPath, null, output, "pfxpass"));
        Assert.Contains("Provide a key password", ex.Message);
    }
}
