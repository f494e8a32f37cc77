/*
 * Builds test certificates in memory with 2048-bit RSA keys and SHA-256 signatures: self-signed
 * ones, CAs that can sign, and leaves issued by a CA with their private key attached. Validity is
 * measured from one Now value, and Start backdates each certificate so it is valid at once, or
 * already expired when days is negative. TempFolder gives each test a unique temporary directory
 * and deletes it on dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Tests;

/// <summary>Makes the certificates, keys and folders the tests need, in code.</summary>
internal static class TestCertificates
{
    /// <summary>
    /// Now is read once, so all certificates made in a test run share one reference time.
    /// </summary>
    public static readonly DateTimeOffset Now = DateTimeOffset.Now;

    public static X509Certificate2 SelfSigned(string subject, RSA? key = null, int days = 90,
        Action<CertificateRequest>? configure = null)
    {
        key ??= RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        configure?.Invoke(request);
        // Example: days 90 runs from one day ago to 90 days ahead, and days -2 runs from three
        // days ago to two days ago.
        return request.CreateSelfSigned(Start(days), Now.AddDays(days));
    }

    public static X509Certificate2 Ca(string subject, X509Certificate2? issuer = null)
    {
        void AsCa(CertificateRequest r)
        {
            // The basic constraints mark the certificate as a CA with no path length limit and are
            // critical; the key usage allows signing certificates and CRLs.
            r.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            r.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        }
        // A root is valid for ten years; when an issuer is given, the intermediate is valid for
        // five.
        return issuer is null ? SelfSigned(subject, days: 3650, configure: AsCa) : Issue(issuer, subject, days: 1825, configure: AsCa);
    }

    /// <summary>A certificate signed by issuer that carries its own private key.</summary>
    public static X509Certificate2 Issue(X509Certificate2 issuer, string subject, RSA? key = null, int days = 90,
        Action<CertificateRequest>? configure = null)
    {
        key ??= RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        configure?.Invoke(request);
        // Create returns a certificate without a private key. The 8 random bytes are its serial
        // number, so repeated issues from one CA do not share a serial.
        using var cert = request.Create(issuer, Start(days), Now.AddDays(days), RandomNumberGenerator.GetBytes(8));
        // The returned copy carries the key, and using disposes the keyless original.
        return cert.CopyWithPrivateKey(key);
    }

    /// <summary>A day before now, or before the end for a certificate that has already expired.</summary>
    private static DateTimeOffset Start(int days) => Now.AddDays(Math.Min(0, days) - 1);

    public static void AddEku(CertificateRequest request, params string[] oids)
    {
        var collection = new OidCollection();
        foreach (var oid in oids) collection.Add(new Oid(oid));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(collection, false));
    }

    public static void AddDnsNames(CertificateRequest request, params string[] names)
    {
        var builder = new SubjectAlternativeNameBuilder();
        foreach (var name in names) builder.AddDnsName(name);
        request.CertificateExtensions.Add(builder.Build());
    }
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so tests running in parallel get
    /// separate folders.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("certvault-tests-").FullName;

    public string Write(string name, byte[] bytes)
    {
        // The name may include a subfolder, which must already exist before writing.
        var path = System.IO.Path.Combine(Path, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Write(string name, string text)
    {
        var path = System.IO.Path.Combine(Path, name);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
