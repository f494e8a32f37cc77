/*
 * Generates CSRs with CsrGenerationService for an RSA-3072 key and an ECDSA P-384 key, then parses
 * the PEM back with the platform's CertificateRequest. It checks the subject, how SAN entries are
 * sorted into DNS, IP and email kinds, and that the returned private key matches the request's
 * public key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class CreateCsrTests
{
    private readonly CsrGenerationService _service = new();

    [Theory]
    [InlineData(CsrKeyAlgorithm.Rsa, 3072)]
    [InlineData(CsrKeyAlgorithm.Ecdsa, 384)]
    public void GeneratesCsrWithSubjectSansAndMatchingKey(CsrKeyAlgorithm algorithm, int keySize)
    {
        // The SAN list mixes a DNS name, an IP address with surrounding spaces, an email address
        // and an empty entry. The asserts expect the spaces trimmed, the blank entry dropped and
        // each entry typed by its form. The organization contains a comma.
        var result = _service.Generate(new CsrGenerationRequest
        {
            CommonName = "app.example",
            Organization = "Example, Inc",
            Country = "IN",
            KeyAlgorithm = algorithm,
            KeySize = keySize,
            SubjectAlternativeNames = ["app.example", " 10.1.2.3 ", "admin@app.example", ""]
        });

        // UnsafeLoadCertificateExtensions is needed so the requested extensions, here the SAN, can
        // be read back from the CSR.
        var request = CertificateRequest.LoadSigningRequestPem(result.CsrPem, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        Assert.Contains("CN=app.example", request.SubjectName.Name);
        Assert.Contains("C=IN", request.SubjectName.Name);
        Assert.Equal("Example, Inc", request.SubjectName.EnumerateRelativeDistinguishedNames()
            .Single(r => r.GetSingleElementType().Value == "2.5.4.10").GetSingleElementValue());

        var san = new X509SubjectAlternativeNameExtension(request.CertificateExtensions.Single(e => e.Oid?.Value == "2.5.29.17").RawData);
        Assert.Equal(["app.example"], san.EnumerateDnsNames());
        Assert.Equal([IPAddress.Parse("10.1.2.3")], san.EnumerateIPAddresses());
        Assert.Contains("admin@app.example", san.Format(false));

        byte[] keySpki;
        if (algorithm == CsrKeyAlgorithm.Rsa)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(result.PrivateKeyPem);
            // For ECDSA, a KeySize of 384 means the P-384 curve was used.
            Assert.Equal(keySize, rsa.KeySize);
            keySpki = rsa.ExportSubjectPublicKeyInfo();
        }
        else
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(result.PrivateKeyPem);
            Assert.Equal(keySize, ecdsa.KeySize);
            keySpki = ecdsa.ExportSubjectPublicKeyInfo();
        }
        Assert.Equal(keySpki, request.PublicKey.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void BlankCommonNameIsRefused()
    {
        // A Common Name of only whitespace counts as blank.
        var ex = Assert.Throws<ArgumentException>(() => _service.Generate(new CsrGenerationRequest { CommonName = "  " }));
        Assert.StartsWith("Common Name is required", ex.Message);
    }
}
