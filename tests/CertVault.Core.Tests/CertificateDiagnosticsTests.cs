/*
 * Checks CertificateDiagnosticsService.Analyze against certificates built to trigger particular
 * rules. These cover expired, short-lived and long-lived validity, weak and strong RSA keys, SHA-1
 * and default signatures, server certificates with and without SAN entries, and a CA. Each
 * assertion picks one named result from Analyze through Finding.
 */
using System.Security.Cryptography;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class CertificateDiagnosticsTests
{
    /// <summary>
    /// The TLS server authentication EKU OID, added to the server-style certificates below.
    /// </summary>
    private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    private readonly CertificateDiagnosticsService _service = new();

    /// <summary>
    /// Single throws when the name is missing or appears more than once, so every lookup also
    /// asserts that the rule produced exactly one result.
    /// </summary>
    private CheckResult Finding(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string name) =>
        _service.Analyze(cert).Single(r => r.Name == name);

    [Fact]
    public void ValidityKeyStrengthAndSignatureRules()
    {
        Assert.StartsWith("Expired", Finding(TestCertificates.SelfSigned("CN=old", days: -3), "Validity period").Detail);
        // Five days left is expected to fail with an immediate renewal hint, 20 days to warn and
        // 60 days to pass. This brackets the thresholds without pinning their exact values.
        var soon = Finding(TestCertificates.SelfSigned("CN=soon", days: 5), "Validity period");
        Assert.Equal((CheckStatus.Fail, "Renew immediately."), (soon.Status, soon.Remediation));
        Assert.Equal(CheckStatus.Warn, Finding(TestCertificates.SelfSigned("CN=month", days: 20), "Validity period").Status);
        Assert.Equal(CheckStatus.Pass, Finding(TestCertificates.SelfSigned("CN=fine", days: 60), "Validity period").Status);

        // A 1024-bit RSA key is expected to fail, while the default key from SelfSigned is
        // expected to pass.
        Assert.Equal(CheckStatus.Fail, Finding(TestCertificates.SelfSigned("CN=weak", RSA.Create(1024)), "Key strength").Status);
        Assert.Equal(CheckStatus.Pass, Finding(TestCertificates.SelfSigned("CN=strong"), "Key strength").Status);

        // CertificateRequest won't sign with SHA-1, so this certificate was made once with openssl.
        var sha1 = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(
            Path.Combine(AppContext.BaseDirectory, "Data", "sha1-signed.pem"));
        Assert.Equal(CheckStatus.Fail, Finding(sha1, "Signature algorithm").Status);
        Assert.Equal(CheckStatus.Pass, Finding(TestCertificates.SelfSigned("CN=sha256"), "Signature algorithm").Status);
    }

    [Fact]
    public void ServerNameAndLifetimeRules()
    {
        // Server-auth EKU with no SAN extension at all is expected to fail the SAN rule.
        var noSan = TestCertificates.SelfSigned("CN=nosan.example", configure: r => TestCertificates.AddEku(r, ServerAuth));
        Assert.Equal(CheckStatus.Fail, Finding(noSan, "Subject Alternative Name").Status);

        var cnMissing = TestCertificates.SelfSigned("CN=www.example.com", days: 500, configure: r =>
        {
            TestCertificates.AddEku(r, ServerAuth);
            TestCertificates.AddDnsNames(r, "example.com");
        });
        var results = _service.Analyze(cnMissing);
        Assert.Equal(CheckStatus.Pass, results.Single(r => r.Name == "Subject Alternative Name").Status);
        Assert.Equal(CheckStatus.Warn, results.Single(r => r.Name == "Common Name in SAN").Status);
        Assert.Equal(CheckStatus.Warn, results.Single(r => r.Name == "Validity length").Status);

        var ca = TestCertificates.Ca("CN=Long Lived CA");
        // For a CA, neither the lifetime rule nor the SAN rule is expected to appear among the
        // results.
        Assert.DoesNotContain(_service.Analyze(ca), r => r.Name is "Validity length" or "Subject Alternative Name");
    }
}
