/*
 * Packages certificates and private keys into password-protected PFX files and checks whether a
 * PEM private key belongs to a certificate. Each public method validates its arguments and file
 * existence first, then does the loading, export and file write inside Task.Run, so callers await
 * the blocking work. The PEM-pair builder puts the leaf with its key into a collection and appends
 * intermediates read by LoadCertificatesFromFiles. It uses ContainsThumbprint to keep any
 * certificate from appearing twice. Exported PFX bytes are cleared after the write attempt whether
 * it succeeds or not.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CertVault.Core.Services;

/// <summary>
/// Outcome of a pair check; a mismatch or unreadable key is reported here with IsMatch false rather
/// than thrown.
/// </summary>
public sealed class PfxPairValidationResult
{
    public bool IsMatch { get; set; }
    public string Message { get; set; } = string.Empty;
    public string KeyAlgorithm { get; set; } = string.Empty;
    public string CertificatePublicKeyAlgorithm { get; set; } = string.Empty;
}

public class PfxCreationService
{
    /// <summary>
    /// Identifies the key's algorithm by trying RSA then ECDSA import, then compares the key's
    /// exported SubjectPublicKeyInfo byte for byte with the certificate's. Argument and
    /// missing-file errors are thrown from the async method, so they surface when the returned task
    /// is awaited.
    /// </summary>
    public async Task<PfxPairValidationResult> ValidateCertificatePrivateKeyPairAsync(
        string certificatePath,
        string privateKeyPemPath,
        string privateKeyPassword)
    {
        if (string.IsNullOrWhiteSpace(certificatePath))
        {
            throw new ArgumentNullException(nameof(certificatePath));
        }

        if (string.IsNullOrWhiteSpace(privateKeyPemPath))
        {
            throw new ArgumentNullException(nameof(privateKeyPemPath));
        }

        if (!File.Exists(certificatePath))
        {
            throw new FileNotFoundException("Certificate file not found", certificatePath);
        }

        if (!File.Exists(privateKeyPemPath))
        {
            throw new FileNotFoundException("Private key file not found", privateKeyPemPath);
        }

        return await Task.Run<PfxPairValidationResult>(() =>
        {
            // LoadCertificate accepts PEM or a binary certificate file; the key file must be PEM
            // text.
            var cert = LoadCertificate(certificatePath);
            var keyPem = File.ReadAllText(privateKeyPemPath);

            var rsa = TryLoadRsa(keyPem, privateKeyPassword);
            if (rsa is not null)
            {
                var certRsa = cert.GetRSAPublicKey();
                // An RSA key against a non-RSA certificate short-circuits with the certificate's
                // algorithm name for display.
                if (certRsa is null)
                {
                    return new PfxPairValidationResult
                    {
                        IsMatch = false,
                        Message = "Certificate public key algorithm is not RSA.",
                        KeyAlgorithm = "RSA",
                        CertificatePublicKeyAlgorithm = cert.PublicKey.Oid?.FriendlyName ?? cert.PublicKey.Oid?.Value ?? "Unknown"
                    };
                }

                var keyPublic = rsa.ExportSubjectPublicKeyInfo();
                var certPublic = certRsa.ExportSubjectPublicKeyInfo();
                // FixedTimeEquals also returns false when the two encodings differ in length.
                var same = CryptographicOperations.FixedTimeEquals(keyPublic, certPublic);

                return new PfxPairValidationResult
                {
                    IsMatch = same,
                    Message = same ? "Certificate and private key match (RSA)." : "Certificate and private key do not match.",
                    KeyAlgorithm = "RSA",
                    CertificatePublicKeyAlgorithm = "RSA"
                };
            }

            var ecdsa = TryLoadEcdsa(keyPem, privateKeyPassword);
            if (ecdsa is not null)
            {
                var certEcdsa = cert.GetECDsaPublicKey();
                if (certEcdsa is null)
                {
                    return new PfxPairValidationResult
                    {
                        IsMatch = false,
                        Message = "Certificate public key algorithm is not ECDSA.",
                        KeyAlgorithm = "ECDSA",
                        CertificatePublicKeyAlgorithm = cert.PublicKey.Oid?.FriendlyName ?? cert.PublicKey.Oid?.Value ?? "Unknown"
                    };
                }

                var keyPublic = ecdsa.ExportSubjectPublicKeyInfo();
                var certPublic = certEcdsa.ExportSubjectPublicKeyInfo();
                var same = CryptographicOperations.FixedTimeEquals(keyPublic, certPublic);

                return new PfxPairValidationResult
                {
                    IsMatch = same,
                    Message = same ? "Certificate and private key match (ECDSA)." : "Certificate and private key do not match.",
                    KeyAlgorithm = "ECDSA",
                    CertificatePublicKeyAlgorithm = "ECDSA"
                };
            }

            // Reached only when neither import succeeded, which also covers an encrypted key with
            // a missing or wrong password.
            return new PfxPairValidationResult
            {
                IsMatch = false,
                Message = "Unsupported or unreadable private key format. Supported: RSA/ECDSA PEM.",
                KeyAlgorithm = "Unknown",
                CertificatePublicKeyAlgorithm = cert.PublicKey.Oid?.FriendlyName ?? cert.PublicKey.Oid?.Value ?? "Unknown"
            };
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a PFX from a PEM certificate and PEM key plus optional intermediate files. The key
    /// password is used only when the plain load fails; pfxPassword may be empty but not null.
    /// </summary>
    public async Task CreateFromPemFilesAsync(
        string certificatePemPath,
        string privateKeyPemPath,
        string? privateKeyPassword,
        string outputPfxPath,
        string pfxPassword,
        IEnumerable<string>? intermediateCertificatePaths = null)
    {
        if (string.IsNullOrWhiteSpace(certificatePemPath))
        {
            throw new ArgumentNullException(nameof(certificatePemPath));
        }

        if (string.IsNullOrWhiteSpace(privateKeyPemPath))
        {
            throw new ArgumentNullException(nameof(privateKeyPemPath));
        }

        if (string.IsNullOrWhiteSpace(outputPfxPath))
        {
            throw new ArgumentNullException(nameof(outputPfxPath));
        }

        if (pfxPassword is null)
        {
            throw new ArgumentNullException(nameof(pfxPassword));
        }

        if (!File.Exists(certificatePemPath))
        {
            throw new FileNotFoundException("Certificate file not found", certificatePemPath);
        }

        if (!File.Exists(privateKeyPemPath))
        {
            throw new FileNotFoundException("Private key file not found", privateKeyPemPath);
        }

        await Task.Run(() =>
        {
            X509Certificate2 cert;
            try
            {
                // The unencrypted load is attempted first; any CryptographicException from it
                // sends control to the encrypted path.
                cert = X509Certificate2.CreateFromPemFile(certificatePemPath, privateKeyPemPath);
            }
            catch (CryptographicException)
            {
                // With no key password there is nothing to retry with, so any such failure is
                // reported as an encrypted key.
                if (string.IsNullOrEmpty(privateKeyPassword))
                {
                    throw new CryptographicException("Private key appears encrypted. Provide a key password.");
                }

                cert = X509Certificate2.CreateFromEncryptedPemFile(certificatePemPath, privateKeyPassword, privateKeyPemPath);
            }

            // The leaf goes in first, so it also takes part in the thumbprint check, and an
            // intermediate file that repeats it is not added again.
            var collection = new X509Certificate2Collection { cert };

            if (intermediateCertificatePaths is not null)
            {
                foreach (var intermediateCert in LoadCertificatesFromFiles(intermediateCertificatePaths))
                {
                    if (!ContainsThumbprint(collection, intermediateCert))
                    {
                        collection.Add(intermediateCert);
                    }
                }
            }

            // The null-coalescing throw turns a null export into a CryptographicException.
            var pfxBytes = collection.Export(X509ContentType.Pfx, pfxPassword)
                           ?? throw new CryptographicException("Failed to build PFX package.");

            try
            {
                File.WriteAllBytes(outputPfxPath, pfxBytes);
            }
            finally
            {
                // Clearing in finally wipes the buffer even when the write throws; the exception
                // still propagates.
                Array.Clear(pfxBytes, 0, pfxBytes.Length);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one certificate as a PFX; what the package holds depends on what the X509Certificate2
    /// carries.
    /// </summary>
    public async Task CreateFromCertificateAsync(
        X509Certificate2 certificate,
        string outputPfxPath,
        string pfxPassword)
    {
        if (certificate is null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }

        if (string.IsNullOrWhiteSpace(outputPfxPath))
        {
            throw new ArgumentNullException(nameof(outputPfxPath));
        }

        if (pfxPassword is null)
        {
            throw new ArgumentNullException(nameof(pfxPassword));
        }

        await Task.Run(() =>
        {
            var pfxBytes = certificate.Export(X509ContentType.Pfx, pfxPassword);
            try
            {
                File.WriteAllBytes(outputPfxPath, pfxBytes);
            }
            finally
            {
                Array.Clear(pfxBytes, 0, pfxBytes.Length);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as CreateFromCertificateAsync but exports the given collection as is, with no
    /// thumbprint deduplication.
    /// </summary>
    public async Task CreateFromCertificateCollectionAsync(
        X509Certificate2Collection collection,
        string outputPfxPath,
        string pfxPassword)
    {
        if (collection is null)
        {
            throw new ArgumentNullException(nameof(collection));
        }

        if (string.IsNullOrWhiteSpace(outputPfxPath))
        {
            throw new ArgumentNullException(nameof(outputPfxPath));
        }

        if (pfxPassword is null)
        {
            throw new ArgumentNullException(nameof(pfxPassword));
        }

        await Task.Run(() =>
        {
            var pfxBytes = collection.Export(X509ContentType.Pfx, pfxPassword);
            try
            {
                File.WriteAllBytes(outputPfxPath, pfxBytes);
            }
            finally
            {
                Array.Clear(pfxBytes, 0, pfxBytes.Length);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Linear, case-insensitive thumbprint scan; adding n certificates through it costs on the
    /// order of n² comparisons.
    /// </summary>
    public static bool ContainsThumbprint(X509Certificate2Collection collection, X509Certificate2 certificate)
    {
        foreach (var item in collection)
        {
            if (string.Equals(item.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads each path into certificates and merges them, dropping duplicates by thumbprint across
    /// all files. Blank entries are skipped, and a missing file or a file yielding no certificate
    /// throws. An empty path list gives an empty collection.
    /// </summary>
    public static X509Certificate2Collection LoadCertificatesFromFiles(IEnumerable<string> paths)
    {
        var collection = new X509Certificate2Collection();

        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Intermediate certificate file not found", path);
            }

            var loaded = new X509Certificate2Collection();
            var rawBytes = File.ReadAllBytes(path);
            // The ASCII view is only for marker sniffing; non-ASCII bytes become '?' and do not
            // affect the search.
            var text = Encoding.ASCII.GetString(rawBytes);

            if (text.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("BEGIN PKCS7", StringComparison.OrdinalIgnoreCase))
            {
                // A file with both markers takes the PEM certificate route, which imports every
                // CERTIFICATE block in the text.
                if (text.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase))
                {
                    loaded.ImportFromPem(text);
                }
                else
                {
                    // PKCS7 text without certificate blocks is handed to the collection's Import
                    // as raw bytes.
                    loaded.Import(rawBytes);
                }
            }
            else
            {
                try
                {
                    // Binary input is first read as one certificate; if that throws, the
                    // collection's Import gets the bytes, which can read formats holding several
                    // certificates.
                    loaded.Add(X509CertificateLoader.LoadCertificate(rawBytes));
                }
                catch (CryptographicException)
                {
                    loaded.Import(rawBytes);
                }
            }

            if (loaded.Count == 0)
            {
                throw new CryptographicException($"No certificates found in '{Path.GetFileName(path)}'.");
            }

            foreach (var cert in loaded)
            {
                if (!ContainsThumbprint(collection, cert))
                {
                    collection.Add(cert);
                }
            }
        }

        return collection;
    }

    /// <summary>
    /// Picks PEM parsing when the text contains a certificate marker, else loads the file as a
    /// binary certificate.
    /// </summary>
    private static X509Certificate2 LoadCertificate(string certificatePath)
    {
        var certText = File.ReadAllText(certificatePath);
        if (certText.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase))
        {
            return X509Certificate2.CreateFromPem(certText);
        }

        return X509CertificateLoader.LoadCertificateFromFile(certificatePath);
    }

    /// <summary>
    /// Returns an RSA instance owned by the caller, or null when import fails for any reason: wrong
    /// key type, bad format, or wrong or missing password.
    /// </summary>
    private static RSA? TryLoadRsa(string pem, string? password)
    {
        try
        {
            var rsa = RSA.Create();
            if (string.IsNullOrEmpty(password)) rsa.ImportFromPem(pem);
            else rsa.ImportFromEncryptedPem(pem, password);
            return rsa;
        }
        catch { return null; }
    }

    /// <summary>
    /// ECDSA counterpart of TryLoadRsa with the same null-on-any-failure rule.
    /// </summary>
    private static ECDsa? TryLoadEcdsa(string pem, string? password)
    {
        try
        {
            var ec = ECDsa.Create();
            if (string.IsNullOrEmpty(password)) ec.ImportFromPem(pem);
            else ec.ImportFromEncryptedPem(pem, password);
            return ec;
        }
        catch { return null; }
    }

}
