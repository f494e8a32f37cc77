/*
 * Builds a CA and a 20-day document-signing certificate that has an email SAN and a
 * certificate-policies extension. It then checks what DscService.Describe reads from that
 * certificate and that LooksLikeDsc accepts it but rejects a plain self-signed one. Finally it
 * checks the status of each named check from Evaluate.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class DscTests
{
    /// <summary>
    /// Policy OID written into the extension below and expected back unchanged in PolicyOids.
    /// </summary>
    private const string PolicyOid = "2.16.356.100.2.4.1";

    [Fact]
    public void DescribesAndEvaluatesDocumentSigningCertificate()
    {
        var ca = TestCertificates.Ca("CN=eMudhra Sub CA for Class 3 Individual, O=eMudhra Limited, C=IN");
        var dsc = TestCertificates.Issue(ca, "CN=Asha Rao, O=Personal, C=IN", days: 20, configure: r =>
        {
            // 1.3.6.1.4.1.311.10.3.12 is the document-signing EKU, which Describe is expected to
            // report as document and PDF signing.
            TestCertificates.AddEku(r, "1.3.6.1.4.1.311.10.3.12");
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress("asha@example.in");
            r.CertificateExtensions.Add(san.Build());
            var policies = new AsnWriter(AsnEncodingRules.DER);
            using (policies.PushSequence())
            using (policies.PushSequence())
                policies.WriteObjectIdentifier(PolicyOid);
            r.CertificateExtensions.Add(new X509Extension("2.5.29.32", policies.Encode(), false));
        });

        var info = DscService.Describe(dsc);

        Assert.Equal(("Asha Rao", "Personal", "asha@example.in"), (info.HolderName, info.Organization, info.Email));
        Assert.Equal("eMudhra Sub CA for Class 3 Individual", info.IssuerCommonName);
        Assert.True(info.IsIndianCa);
        Assert.Equal("Document/PDF signing", info.Purposes);
        Assert.Equal(PolicyOid, info.PolicyOids);
        // Twenty days left is expected to give the Expiring state, and the key is expected to be
        // labelled as held in software.
        Assert.Equal(("Expiring", "Software"), (info.State, info.Storage));
        Assert.True(DscService.LooksLikeDsc(dsc, info));
        var plain = TestCertificates.SelfSigned("CN=plain.example");
        Assert.False(DscService.LooksLikeDsc(plain, DscService.Describe(plain)));

        // ToDictionary throws on a repeated key, so it also asserts that Evaluate returns each
        // check name only once.
        var checks = new DscService().Evaluate(dsc).ToDictionary(c => c.Name, c => c.Status);
        Assert.Equal(CheckStatus.Warn, checks["Validity"]);
        Assert.Equal(CheckStatus.Warn, checks["Key storage"]);
        Assert.Equal(CheckStatus.Pass, checks["Signing capability"]);
        Assert.Equal(CheckStatus.Pass, checks["Issuing authority"]);
        Assert.Equal(CheckStatus.Pass, checks["Email address"]);
        // For the trust chain only the check's presence is asserted, not its status.
        Assert.True(checks.ContainsKey("Trust chain"));
    }
}
