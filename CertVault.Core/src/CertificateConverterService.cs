/*
 * Converts certificate files between PEM, DER, PKCS#7 and PFX encodings. Load reads a file,
 * identifies its encoding with DetectFormat, and fills a LoadedCertificates holder with every
 * certificate found, recording the detected format. The static To* methods serialize certificates
 * back out. AttachPrivateKey pairs a certificate with a key from a PEM file, and
 * ExportPrivateKeyPem writes an RSA or ECDSA key as PKCS#8 PEM. Load and AttachPrivateKey default
 * to exportable key flags, so ToPfx and ExportPrivateKeyPem can later write the key out.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CertVault.Core.Services;

/// <summary>
/// Result of Load: the certificates read from one file, plus the format name that DetectFormat
/// reported for it.
/// </summary>
public sealed class LoadedCertificates
{
    public X509Certificate2Collection Certificates { get; } = [];
    public string SourceFormat { get; set; } = "Unknown";
    /// <summary>
    /// True when at least one certificate in the collection carries a key, and false for an empty
    /// collection.
    /// </summary>
    public bool HasPrivateKey => Certificates.Cast<X509Certificate2>().Any(c => c.HasPrivateKey);
}

public class CertificateConverterService
{
    public static readonly string[] SupportedOutputFormats = ["PEM", "DER (.cer)", "PKCS#7 (.p7b)", "PFX (.pfx)"];

    /// <summary>
    /// Returns "PEM", "PKCS#7", "PFX", "DER" or "Unknown". Null or empty input, and bytes the
    /// platform cannot classify, give "Unknown" rather than an exception.
    /// </summary>
    public static string DetectFormat(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return "Unknown";
        // Only the first 4096 bytes are scanned for a PEM armor line. Non-ASCII bytes decode to
        // '?' and cannot form the marker, so binary input falls through to the content-type probe.
        string header = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
        if (header.Contains("-----BEGIN", StringComparison.Ordinal))
            return header.Contains("BEGIN PKCS7", StringComparison.Ordinal) ? "PKCS#7" : "PEM";
        try
        {
            switch (X509Certificate2.GetCertContentType(bytes))
            {
                case X509ContentType.Pfx: return "PFX";
                // Serialized certificate stores are reported as PKCS#7, so Load sends them down
                // the same collection Import path.
                case X509ContentType.SerializedCert:
                case X509ContentType.Pkcs7: return "PKCS#7";
                case X509ContentType.Cert: return "DER";
                default: return "Unknown";
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "Unknown";
        }
    }

    public LoadedCertificates Load(string path, string? password = null, X509KeyStorageFlags? storageFlags = null)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("File not found", path);

        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length == 0) throw new System.Security.Cryptography.CryptographicException("The file is empty.");

        // The detected format string chooses the parser, and any value other than the four handled
        // ones throws.
        var result = new LoadedCertificates { SourceFormat = DetectFormat(bytes) };
        switch (result.SourceFormat)
        {
            case "PEM":
                string pem = Encoding.UTF8.GetString(bytes);
                result.Certificates.ImportFromPem(pem.AsSpan());
                // ImportFromPem only takes CERTIFICATE blocks, so a key-only PEM ends here with
                // this specific message.
                if (result.Certificates.Count == 0) throw new System.Security.Cryptography.CryptographicException("No CERTIFICATE blocks were found in the PEM file.");
                break;
            case "PFX":
                // The default flags keep the key out of any persistent key store and leave it
                // exportable. A caller-supplied value replaces both settings.
                var flags = storageFlags ?? (X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
                foreach (var cert in X509CertificateLoader.LoadPkcs12Collection(bytes, password, flags, null))
                    result.Certificates.Add(cert);
                break;
            case "PKCS#7":
                result.Certificates.Import(bytes);
                break;
            case "DER":
                result.Certificates.Add(X509CertificateLoader.LoadCertificate(bytes));
                break;
            default:
                throw new System.Security.Cryptography.CryptographicException("Unrecognized certificate format.");
        }

        // Catches PFX and PKCS#7 containers that parsed but held no certificates. PEM input was
        // already checked above.
        if (result.Certificates.Count == 0) throw new System.Security.Cryptography.CryptographicException("No certificates were found in the file.");
        return result;
    }

    public static X509Certificate2 AttachPrivateKey(X509Certificate2 certificate, string privateKeyPemPath, string? keyPassword)
    {
        if (!File.Exists(privateKeyPemPath)) throw new FileNotFoundException("Private key file not found", privateKeyPemPath);
        string certPem = certificate.ExportCertificatePem();
        string keyText = File.ReadAllText(privateKeyPemPath);

        X509Certificate2 combined;
        // Encryption is detected by the ENCRYPTED PRIVATE KEY label text alone. Any other key PEM
        // goes to the unencrypted path.
        if (keyText.Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal))
        {
            if (string.IsNullOrEmpty(keyPassword))
                throw new System.Security.Cryptography.CryptographicException("The private key is encrypted. Provide its password.");
            combined = X509Certificate2.CreateFromEncryptedPem(certPem.AsSpan(), keyText.AsSpan(), keyPassword.AsSpan());
        }
        else
        {
            combined = X509Certificate2.CreateFromPem(certPem.AsSpan(), keyText.AsSpan());
        }

        // The combined certificate is round-tripped through PFX bytes and reloaded as exportable
        // and ephemeral, matching Load's defaults. The intermediate object is disposed once its
        // bytes are taken.
        byte[] pfx = combined.Export(X509ContentType.Pfx, "tmp");
        combined.Dispose();
        return X509CertificateLoader.LoadPkcs12(pfx, "tmp", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }

    /// <summary>
    /// Appends one CERTIFICATE block per input certificate, each followed by a line break. An empty
    /// sequence yields an empty string, and private keys are never written.
    /// </summary>
    public static string ToPem(IEnumerable<X509Certificate2> certificates)
    {
        var sb = new StringBuilder();
        foreach (var cert in certificates)
            sb.AppendLine(cert.ExportCertificatePem());
        return sb.ToString();
    }

    /// <summary>
    /// Encodes just this one certificate, with no chain and no key.
    /// </summary>
    public static byte[] ToDer(X509Certificate2 certificate) =>
        certificate.Export(X509ContentType.Cert);

    /// <summary>
    /// Bundles all given certificates into one PKCS#7 blob. This container carries certificates but
    /// no private keys.
    /// </summary>
    public static byte[] ToP7b(IEnumerable<X509Certificate2> certificates)
    {
        var collection = new X509Certificate2Collection();
        foreach (var c in certificates) collection.Add(c);
        return collection.Export(X509ContentType.Pkcs7) ?? throw new System.Security.Cryptography.CryptographicException("Failed to build PKCS#7 bundle.");
    }

    /// <summary>
    /// Unlike ToP7b, this includes the private keys of certificates that have them. A null or empty
    /// password therefore throws before any export.
    /// </summary>
    public static byte[] ToPfx(IEnumerable<X509Certificate2> certificates, string password)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("A PFX password is required.", nameof(password));
        var collection = new X509Certificate2Collection();
        foreach (var c in certificates) collection.Add(c);
        return collection.Export(X509ContentType.Pfx, password) ?? throw new System.Security.Cryptography.CryptographicException("Failed to build PFX.");
    }

    public static string ExportPrivateKeyPem(X509Certificate2 certificate, string? encryptWithPassword = null)
    {
        if (!certificate.HasPrivateKey) throw new System.Security.Cryptography.CryptographicException("The certificate has no private key.");
        // Encryption settings for the password case: AES-256-CBC, SHA-256 and 100,000 iterations.
        // They are built up front even when no password is given.
        var pbe = new System.Security.Cryptography.PbeParameters(
            System.Security.Cryptography.PbeEncryptionAlgorithm.Aes256Cbc,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            100_000);

        // RSA is tried first, then ECDSA. Each key object is disposed when its block exits, after
        // the PEM string has been produced, and a key of any other algorithm reaches the final
        // throw.
        using (var rsa = certificate.GetRSAPrivateKey())
        {
            if (rsa != null)
                return string.IsNullOrEmpty(encryptWithPassword)
                    ? rsa.ExportPkcs8PrivateKeyPem()
                    : rsa.ExportEncryptedPkcs8PrivateKeyPem(encryptWithPassword.AsSpan(), pbe);
        }

        using (var ecdsa = certificate.GetECDsaPrivateKey())
        {
            if (ecdsa != null)
                return string.IsNullOrEmpty(encryptWithPassword)
                    ? ecdsa.ExportPkcs8PrivateKeyPem()
                    : ecdsa.ExportEncryptedPkcs8PrivateKeyPem(encryptWithPassword.AsSpan(), pbe);
        }

        throw new System.Security.Cryptography.CryptographicException("Unsupported private key algorithm. RSA and ECDSA keys are supported.");
    }
}
