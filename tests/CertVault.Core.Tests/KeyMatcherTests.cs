/*
 * Checks that KeyMatchService reads a comparable public key from certificate, private key and CSR
 * files, and that Compare reports a match only when every input carries one key. One service
 * instance is reused, and each test writes its inputs into its own temporary folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class KeyMatcherTests
{
    private readonly KeyMatchService _service = new();

    [Fact]
    public void CertificateKeyAndCsrOfOneKeyMatch()
    {
        using var folder = new TempFolder();
        using var key = RSA.Create(2048);
        using var ca = TestCertificates.Ca("CN=Match CA");
        // The leaf is issued for the given key, not a fresh one, so the certificate, the key file
        // and the CSR all hold the same public key.
        var cert = TestCertificates.Issue(ca, "CN=match.example", key);
        var csr = new CertificateRequest("CN=match.example", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        using var otherKey = RSA.Create(2048);

        var fromCert = _service.FromCertificateFile(folder.Write("cert.pem", cert.ExportCertificatePem()));
        var fromKey = _service.FromPrivateKeyFile(folder.Write("key.pem", key.ExportRSAPrivateKeyPem()));
        var fromCsr = _service.FromCsrFile(folder.Write("req.csr", csr));
        // A PFX that also carries its issuer. Export writes the collection in reverse, so the file
        // holds the leaf first, as openssl writes it.
        var pfx = new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(ca.RawData), cert };
        var fromPfx = _service.FromCertificateFile(folder.Write("leaf.pfx", pfx.Export(X509ContentType.Pkcs12, "pw")!), "pw");
        // This key is exported as PKCS#8, unlike the RSA-format PEM above, so both private key
        // encodings are read.
        var fromOther = _service.FromPrivateKeyFile(folder.Write("other.pem", otherKey.ExportPkcs8PrivateKeyPem()));

        var match = KeyMatchService.Compare([fromCert, fromKey, fromCsr, fromPfx]);
        Assert.True(match.AllMatch, match.Message);
        Assert.Equal("RSA 2048", fromKey.Algorithm);
        Assert.False(KeyMatchService.Compare([fromCert, fromOther, fromCsr]).AllMatch);
        // A single input is expected not to count as a match, so Compare needs at least two items
        // to agree.
        Assert.False(KeyMatchService.Compare([fromCert]).AllMatch);
    }

    [Fact]
    public void EncryptedKeyWithoutPasswordAsksForIt()
    {
        using var folder = new TempFolder();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key is encrypted with AES-128-CBC under "pw" using SHA-256 and 1000 iterations.
        // Reading it without the password must fail with the asking message, and reading it with
        // the password must report the P-256 curve as "ECDSA 256".
        var path = folder.Write("enc.pem", key.ExportEncryptedPkcs8PrivateKeyPem("pw",
            new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashAlgorithmName.SHA256, 1000)));

        var ex = Assert.Throws<CryptographicException>(() => _service.FromPrivateKeyFile(path));
        Assert.Equal("The private key is encrypted. Provide its password.", ex.Message);
        Assert.Equal("ECDSA 256", _service.FromPrivateKeyFile(path, "pw").Algorithm);
    }
}
