/*
 * Tests the reading side of CsrGenerationService. DecodeDetailedAsync is run on a generated PEM
 * CSR and on a DER CSR with a damaged signature. ValidatePrivateKeyPairAsync matches a CSR against
 * its own encrypted key and against an unrelated key. Both methods take file paths, so every input
 * is written to a temp folder first.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class CsrTests
{
    private readonly CsrGenerationService _service = new();

    [Fact]
    public async Task DecodeDetailedReportsSignatureKeySizeAndSans()
    {
        using var folder = new TempFolder();
        // No algorithm or key size is set, so the 2048-bit RSA key checked below comes from the
        // request's defaults.
        var generated = _service.Generate(new CsrGenerationRequest
        {
            CommonName = "csr.example",
            Organization = "Example Org",
            SubjectAlternativeNames = ["csr.example", "www.csr.example"]
        });

        var details = await _service.DecodeDetailedAsync(folder.Write("request.csr", generated.CsrPem));

        Assert.Equal("Valid signature", details.Checks.Single(c => c.Name == "Signature").Value);
        Assert.Equal("2048-bit RSA", details.Checks.Single(c => c.Name == "Key").Value);
        Assert.Contains("www.csr.example", details.Properties.Single(p => p.Name == "SANs").Value);
        Assert.Contains(details.Subject, s => s.Name == "Common Name (CN)" && s.Value == "csr.example");
    }

    [Fact]
    public async Task DecodeDetailedReadsDerAndFlagsAlteredSignature()
    {
        using var folder = new TempFolder();
        using var key = RSA.Create(2048);
        var der = new CertificateRequest("CN=der.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequest();
        // The signature BIT STRING ends the DER encoding, so flipping the bits of the last byte
        // alters the signature while the structure still parses.
        der[^1] ^= 0xFF;

        var details = await _service.DecodeDetailedAsync(folder.Write("request.der", der));

        Assert.Equal("Invalid signature", details.Checks.Single(c => c.Name == "Signature").Value);
        Assert.Contains(details.Subject, s => s.Value == "der.example");
    }

    [Fact]
    public async Task PrivateKeyPairMatchesOnlyItsOwnKey()
    {
        using var folder = new TempFolder();
        // A 256-bit ECDSA key; it is then re-exported encrypted to check that a password-protected
        // key is read with the given password.
        var generated = _service.Generate(new CsrGenerationRequest { CommonName = "pair.example", KeyAlgorithm = CsrKeyAlgorithm.Ecdsa, KeySize = 256 });
        var csr = folder.Write("pair.csr", generated.CsrPem);
        using var ownKey = ECDsa.Create();
        ownKey.ImportFromPem(generated.PrivateKeyPem);
        var encrypted = folder.Write("own.key", ownKey.ExportEncryptedPkcs8PrivateKeyPem("secret",
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
        // A fresh P-256 key of the same curve, so the mismatch comes from the key value and not
        // from the algorithm.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var own = await _service.ValidatePrivateKeyPairAsync(csr, encrypted, "secret");
        // The unencrypted key is given a null password.
        var other = await _service.ValidatePrivateKeyPairAsync(csr, folder.Write("other.key", otherKey.ExportPkcs8PrivateKeyPem()), null);

        Assert.True(own.IsMatch, own.Message);
        Assert.False(other.IsMatch);
        Assert.Equal("CSR and private key do not match.", other.Message);
    }
}
