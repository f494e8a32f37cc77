/*
 * Runs a fixed series of checks on one certificate and returns them as a list of CheckResult
 * entries. Each entry holds a check name, a status, a message and a fix hint that is empty when
 * there is nothing to do. Analyze calls the Add* helpers in a set order, and that order is the
 * order of the returned list. The helpers share only the list they append to, plus two values
 * computed in Analyze: the current local time and whether the certificate counts as a server
 * certificate, which decides whether the SAN and lifetime checks run. Chain building runs last and
 * uses online revocation lookup only when checkRevocation is true.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public class CertificateDiagnosticsService
{
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>
    /// additionalCertificates are offered to chain building as candidate intermediates. A null
    /// certificate throws, while exceptions during chain building are turned into a Warn result
    /// instead.
    /// </summary>
    public IReadOnlyList<CheckResult> Analyze(X509Certificate2 cert, IEnumerable<X509Certificate2>? additionalCertificates = null, bool checkRevocation = false)
    {
        if (cert is null) throw new ArgumentNullException(nameof(cert));
        List<CheckResult> results = new();
        // Local time is used because NotBefore and NotAfter on X509Certificate2 are reported in
        // local time, which keeps the comparisons consistent.
        DateTime now = DateTime.Now;

        AddValidity(results, cert, now);
        AddKeyStrength(results, cert);
        AddSignatureAlgorithm(results, cert);
        AddBasicConstraints(results, cert);
        var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        // With no EKU, any non-CA certificate counts as a server certificate. With an EKU, only
        // one listing serverAuth does, whatever its CA flag. For example, a CA whose EKU lists
        // serverAuth still gets SAN checks, but AddLifetimePolicy skips it through its own IsCa
        // test.
        bool isServerCert = eku == null
            ? !IsCa(cert)
            : eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == ServerAuthOid);
        AddSan(results, cert, isServerCert);
        AddKeyUsage(results, cert, eku);
        AddLifetimePolicy(results, cert, isServerCert);
        AddAia(results, cert);

        // Reported as Info either way, so the presence of a key is never judged.
        results.Add(cert.HasPrivateKey
            ? new CheckResult("Private key", CheckStatus.Info, "A private key is available for this certificate.", "")
            : new CheckResult("Private key", CheckStatus.Info, "No private key attached (public certificate only).", ""));

        AddChain(results, cert, additionalCertificates, checkRevocation);
        return results;
    }

    /// <summary>
    /// False when the BasicConstraints extension is absent or marks a non-CA. Only the first such
    /// extension is read.
    /// </summary>
    private static bool IsCa(X509Certificate2 cert)
        => cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault()?.CertificateAuthority == true;

    private static void AddValidity(List<CheckResult> results, X509Certificate2 cert, DateTime now)
    {
        // A not-yet-valid certificate gets one Fail and returns early, so no remaining-days result
        // is added.
        if (now < cert.NotBefore)
        {
            results.Add(new CheckResult("Validity period", CheckStatus.Fail, $"Not valid until {cert.NotBefore:G}.", "Check the system clock or wait until the validity start date."));
            return;
        }
        // Whole days are rounded down. For example, 7.9 days left gives 7 and a Fail, while 0.2
        // days past NotAfter gives -1 and reads "Expired 1 day(s) ago". The bands are: below 0 and
        // 0 to 7 Fail, 8 to 30 Warn, above 30 Pass.
        int days = (int)Math.Floor((cert.NotAfter - now).TotalDays);
        if (days < 0)
            results.Add(new CheckResult("Validity period", CheckStatus.Fail, $"Expired {-days} day(s) ago on {cert.NotAfter:G}.", "Renew the certificate and deploy the new one."));
        else if (days <= 7)
            results.Add(new CheckResult("Validity period", CheckStatus.Fail, $"Expires in {days} day(s) on {cert.NotAfter:G}.", "Renew immediately."));
        else if (days <= 30)
            results.Add(new CheckResult("Validity period", CheckStatus.Warn, $"Expires in {days} days on {cert.NotAfter:G}.", "Start the renewal process now."));
        else
            results.Add(new CheckResult("Validity period", CheckStatus.Pass, $"Valid for {days} more days (until {cert.NotAfter:G}).", ""));
    }

    private static void AddKeyStrength(List<CheckResult> results, X509Certificate2 cert)
    {
        // This fallback name is used only when neither an RSA nor an ECDSA key can be read.
        var oid = cert.PublicKey.Oid;
        string algorithm = oid.FriendlyName ?? oid.Value ?? "Unknown";

        // Each key object is disposed at the end of its block, and the early return prevents a
        // second result. A 1024-bit RSA key fails and 2048 passes; for ECDSA, a 256-bit or larger
        // curve passes.
        using (RSA? rsa = cert.GetRSAPublicKey())
        {
            if (rsa != null)
            {
                int bits = rsa.KeySize;
                results.Add(bits < 2048
                    ? new CheckResult("Key strength", CheckStatus.Fail, $"RSA {bits}-bit key is weak.", "Re-issue the certificate with an RSA 2048-bit (or larger) or ECDSA P-256 key.")
                    : new CheckResult("Key strength", CheckStatus.Pass, $"RSA {bits}-bit key.", ""));
                return;
            }
        }

        using (ECDsa? ecdsa = cert.GetECDsaPublicKey())
        {
            if (ecdsa != null)
            {
                int bits = ecdsa.KeySize;
                results.Add(bits < 256
                    ? new CheckResult("Key strength", CheckStatus.Fail, $"ECDSA {bits}-bit curve is weak.", "Use P-256 or stronger.")
                    : new CheckResult("Key strength", CheckStatus.Pass, $"ECDSA {bits}-bit curve.", ""));
                return;
            }
        }

        // Any other public key type is not rated, only flagged with Warn.
        results.Add(new CheckResult("Key strength", CheckStatus.Warn, $"{algorithm} key could not be evaluated.", "Use RSA 2048+ or ECDSA P-256+."));
    }

    private static void AddSignatureAlgorithm(List<CheckResult> results, X509Certificate2 cert)
    {
        string oid = cert.SignatureAlgorithm.Value ?? string.Empty;
        string name = cert.SignatureAlgorithm.FriendlyName ?? oid;
        // The algorithm counts as weak when its OID is one of the four listed values, or when its
        // friendly name contains sha1 or md5 in any letter case, as in sha1RSA.
        bool weak = oid is "1.2.840.113549.1.1.4" or "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" or "1.2.840.10040.4.3"
                    || name.Contains("sha1", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("md5", StringComparison.OrdinalIgnoreCase);
        results.Add(weak
            ? new CheckResult("Signature algorithm", CheckStatus.Fail, $"{name} is deprecated and rejected by modern clients.", "Re-issue the certificate signed with SHA-256 or stronger.")
            : new CheckResult("Signature algorithm", CheckStatus.Pass, name, ""));
    }

    private static void AddBasicConstraints(List<CheckResult> results, X509Certificate2 cert)
    {
        // Same test as IsCa, repeated inline.
        bool isCa = cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault()?.CertificateAuthority == true;
        results.Add(isCa
            ? new CheckResult("Certificate type", CheckStatus.Info, "This is a CA certificate (BasicConstraints CA=true).", "")
            : new CheckResult("Certificate type", CheckStatus.Info, "End-entity (leaf) certificate.", ""));

        // Self-signed is inferred from the Subject and Issuer text being equal, ignoring case. The
        // signature itself is not verified here.
        if (string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase))
            results.Add(new CheckResult("Self-signed", CheckStatus.Warn, "Subject equals issuer. Clients will not trust it unless it is installed as a trusted root.", "Use a certificate issued by a trusted CA for public services."));
    }

    private static void AddSan(List<CheckResult> results, X509Certificate2 cert, bool isServerCert)
    {
        // Non-server certificates get no SAN result at all.
        if (!isServerCert) return;

        var sanExt = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        var names = sanExt == null ? new List<string>() : sanExt.EnumerateDnsNames().ToList();
        // A SAN holding only non-DNS entries, such as IP addresses, fails the same way as a
        // missing extension.
        if (sanExt == null || names.Count == 0)
        {
            results.Add(new CheckResult("Subject Alternative Name", CheckStatus.Fail, "No DNS SAN entries. Browsers ignore the Common Name.", "Re-issue the certificate with SAN entries for every hostname."));
            return;
        }
        // At most five names are shown. With eight names the message reads "8 DNS name(s): a, b,
        // c, d, e, ...".
        results.Add(new CheckResult("Subject Alternative Name", CheckStatus.Pass, $"{names.Count} DNS name(s): {string.Join(", ", names.Take(5))}{(names.Count > 5 ? ", ..." : "")}", ""));

        string cn = cert.GetNameInfo(X509NameType.SimpleName, false);
        if (!string.IsNullOrEmpty(cn) && cn.Contains('.') && !names.Any(n => string.Equals(n, cn, StringComparison.OrdinalIgnoreCase)))
            results.Add(new CheckResult("Common Name in SAN", CheckStatus.Warn, $"CN '{cn}' is not listed in the SAN.", "Add the Common Name as a SAN entry."));
    }

    private static void AddKeyUsage(List<CheckResult> results, X509Certificate2 cert, X509EnhancedKeyUsageExtension? eku)
    {
        // A missing EKU is a Warn whether or not the certificate is a server certificate.
        if (eku == null)
        {
            results.Add(new CheckResult("Extended Key Usage", CheckStatus.Warn, "No EKU present; the certificate may be accepted for any purpose.", "Issue certificates with an explicit EKU (serverAuth, clientAuth, codeSigning, ...)."));
        }
        else
        {
            // Each usage is shown by its friendly name, else its OID value, else "?".
            var usages = eku.EnhancedKeyUsages.Cast<Oid>().Select(o => o.FriendlyName ?? o.Value ?? "?");
            results.Add(new CheckResult("Extended Key Usage", CheckStatus.Pass, string.Join(", ", usages), ""));
        }
        var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (ku != null)
            results.Add(new CheckResult("Key Usage", CheckStatus.Info, ku.KeyUsages.ToString(), ""));
    }

    private static void AddLifetimePolicy(List<CheckResult> results, X509Certificate2 cert, bool isServerCert)
    {
        // Non-server certificates and CA certificates are skipped.
        if (!isServerCert || IsCa(cert)) return;

        // Measured over the whole issued span, not the time remaining. A certificate issued for
        // 825 days warns even near expiry, while exactly 398 days adds nothing.
        double days = (cert.NotAfter - cert.NotBefore).TotalDays;
        if (days > 398)
            results.Add(new CheckResult("Validity length", CheckStatus.Warn, $"Valid for {days:0} days; publicly trusted TLS certificates are limited to about 398 days.", "Use a shorter lifetime if this certificate is meant for public browsers."));
    }

    // Note: AIA is omitted on self-signed certificates (no issuer to describe).
    private static void AddAia(List<CheckResult> results, X509Certificate2 cert)
    {
        if (string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase)) return;

        // The extension is found by its OID value alone, and its contents are not parsed.
        bool hasAia = cert.Extensions.Cast<X509Extension>().Any(e => e.Oid?.Value == "1.3.6.1.5.5.7.1.1");
        results.Add(hasAia
            ? new CheckResult("Authority Information Access", CheckStatus.Pass, "AIA present; missing intermediates can be fetched automatically.", "")
            : new CheckResult("Authority Information Access", CheckStatus.Info, "No AIA extension; clients cannot download the issuer automatically.", "Always send the full chain from the server."));
    }

    private static void AddChain(List<CheckResult> results, X509Certificate2 cert, IEnumerable<X509Certificate2>? extra, bool checkRevocation)
    {
        try
        {
            using var chain = new X509Chain();
            // Revocation is checked online only when requested, the root itself is excluded from
            // revocation checks, and URL fetches give up after 8 seconds.
            chain.ChainPolicy.RevocationMode = checkRevocation ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(8);

            // Extra certificates are only candidates for building the path and do not make a root
            // trusted.
            if (extra != null)
                foreach (var e in extra) chain.ChainPolicy.ExtraStore.Add(e);

            // When Build returns false, one row is added per ChainStatus entry, so a single build
            // can produce several "Trust chain" rows.
            bool ok = chain.Build(cert);
            if (ok)
            {
                results.Add(new CheckResult("Trust chain", CheckStatus.Pass, $"Chain builds to a trusted root ({chain.ChainElements.Count} certificate(s)).", ""));
            }
            else
            {
                foreach (var status in chain.ChainStatus)
                {
                    // Each entry is matched on its exact flag value. Any flag not listed maps to
                    // Warn with a generic hint.
                    var (level, hint) = status.Status switch
                    {
                        X509ChainStatusFlags.PartialChain => (CheckStatus.Fail, "The intermediate certificate is missing. Add it (see Chain Builder) and send the full chain."),
                        X509ChainStatusFlags.UntrustedRoot => (CheckStatus.Warn, "The root is not trusted on this machine. Install the root CA in Trusted Root Certification Authorities if it is a private CA."),
                        X509ChainStatusFlags.Revoked => (CheckStatus.Fail, "The certificate has been revoked. Replace it."),
                        X509ChainStatusFlags.NotTimeValid => (CheckStatus.Fail, "A certificate in the chain is expired or not yet valid."),
                        X509ChainStatusFlags.RevocationStatusUnknown or X509ChainStatusFlags.OfflineRevocation => (CheckStatus.Warn, "Revocation status could not be checked (offline or CRL/OCSP unreachable)."),
                        _ => (CheckStatus.Warn, "Review the chain details in Chain Validation."),
                    };
                    // When StatusInformation is null, the text after the colon is left empty.
                    results.Add(new CheckResult("Trust chain", level, $"{status.Status}: {status.StatusInformation?.Trim()}", hint));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from chain building becomes a Warn, so Analyze still returns all of
            // its other results.
            results.Add(new CheckResult("Trust chain", CheckStatus.Warn, $"Chain build failed: {ex.Message}", ""));
        }
    }
}
