/*
 * Reduces certificates, PEM private keys and PEM signing requests to a common KeyFingerprint whose
 * Sha256 is the SHA-256 of the DER SubjectPublicKeyInfo, so items of different kinds can be
 * checked for holding the same key pair. Each From method loads its input, exports the public key
 * in that one encoding and passes it through Hash. The algorithm label and display name ride along
 * for presentation only. Compare then takes any mix of fingerprints and reports a match when every
 * hash is equal.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public sealed record KeyMatchResult(bool AllMatch, IReadOnlyList<KeyFingerprint> Items, string Message);

public class KeyMatchService
{
    public KeyFingerprint FromCertificateFile(string path, string? password = null)
    {
        // One certificate of the loaded set is fingerprinted: the one holding the private key (the
        // leaf of a PFX, whose chain entries may come first), else the first.
        var certs = new CertificateConverterService().Load(path, password);
        return FromCertificate(certs.Certificates.FirstOrDefault(c => c.HasPrivateKey) ?? certs.Certificates[0]);
    }

    public static KeyFingerprint FromCertificate(X509Certificate2 cert)
    {
        // Hashing the SubjectPublicKeyInfo rather than the whole certificate makes a certificate,
        // its key file and its CSR yield the same value.
        var spki = cert.PublicKey.ExportSubjectPublicKeyInfo();
        return new KeyFingerprint("Certificate", AlgorithmOf(cert), Hash(spki), cert.GetNameInfo(X509NameType.SimpleName, false));
    }

    public KeyFingerprint FromPrivateKeyFile(string path, string? password = null)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Private key file not found", path);
        var text = File.ReadAllText(path);

        // RSA import is tried first; an EC key makes it fail and return null, so control falls
        // through to the ECDSA attempt. A null from either using declaration is simply not
        // disposed.
        using var rsa = TryRsa(text, password);
        if (rsa is not null)
        {
            return new KeyFingerprint("Private key", $"RSA {rsa.KeySize}", Hash(rsa.ExportSubjectPublicKeyInfo()), Path.GetFileName(path));
        }
        using var ec = TryEc(text, password);
        if (ec is not null)
        {
            return new KeyFingerprint("Private key", $"ECDSA {ec.KeySize}", Hash(ec.ExportSubjectPublicKeyInfo()), Path.GetFileName(path));
        }

        // The encrypted hint is given only when no password was passed; a wrong password lands on
        // the general message below.
        if (text.Contains("ENCRYPTED", StringComparison.Ordinal) && string.IsNullOrEmpty(password))
            throw new CryptographicException("The private key is encrypted. Provide its password.");
        throw new CryptographicException("Unsupported or unreadable private key. RSA/ECDSA PEM (PKCS#8 or traditional) is supported.");
    }

    public KeyFingerprint FromCsrFile(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("CSR file not found", path);
        var req = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(path), HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default);
        var spki = req.PublicKey.ExportSubjectPublicKeyInfo();
        var algo = req.PublicKey.Oid.FriendlyName ?? req.PublicKey.Oid.Value ?? "Unknown";
        return new KeyFingerprint("CSR", algo, Hash(spki), req.SubjectName.Name);
    }

    public static KeyMatchResult Compare(System.Collections.Generic.IEnumerable<KeyFingerprint> items)
    {
        var list = items.ToList();
        if (list.Count < 2) return new KeyMatchResult(false, list, "Select at least two items to compare.");
        // Hex from Hash is uppercase, so the ignore-case comparison matters only for fingerprints
        // built elsewhere. For example, three items with two equal hashes give distinct = 2 and no
        // match.
        var distinct = list.Select(i => i.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return distinct == 1
            ? new KeyMatchResult(true, list, "All items share the same public key.")
            : new KeyMatchResult(false, list, "The public keys differ. These items do not belong together.");
    }

    private static string AlgorithmOf(X509Certificate2 cert)
    {
        using var rsa = cert.GetRSAPublicKey();
        if (rsa is not null) return $"RSA {rsa.KeySize}";
        var ec = cert.GetECDsaPublicKey();
        // The EC key is disposed in finally after KeySize is read, also when the OID fallback is
        // returned.
        try { return ec is not null ? $"ECDSA {ec.KeySize}" : cert.PublicKey.Oid.FriendlyName ?? "Unknown"; }
        finally { ec?.Dispose(); }
    }

    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private static RSA? TryRsa(string pem, string? password)
    {
        try { var rsa = RSA.Create(); if (string.IsNullOrEmpty(password)) rsa.ImportFromPem(pem); else rsa.ImportFromEncryptedPem(pem, password); return rsa; }
        catch { return null; }
    }
    private static ECDsa? TryEc(string pem, string? password)
    {
        try { var ec = ECDsa.Create(); if (string.IsNullOrEmpty(password)) ec.ImportFromPem(pem); else ec.ImportFromEncryptedPem(pem, password); return ec; }
        catch { return null; }
    }
}
