/*
 * Loads a single certificate from a file. A .pfx or .p12 file is opened with a password and key
 * storage flags chosen from storageMode; any other extension goes straight to the byte-array
 * constructor.
 */
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public class CertificateLoader : ICertificateLoader
{
    public async Task<X509Certificate2> LoadFromFileAsync(string path, string? password = null, KeyStorageMode storageMode = KeyStorageMode.Ephemeral)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Certificate file not found", path);

        byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        var flags = X509KeyStorageFlags.EphemeralKeySet;
        // Neither mode sets Exportable here, unlike CertificateFileService.
        if (storageMode == KeyStorageMode.Persisted) flags = X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet;

        try
        {
            if (Path.GetExtension(path).Equals(".pfx", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(path).Equals(".p12", StringComparison.OrdinalIgnoreCase))
            {
                // Only a null password is rejected; an empty string is passed through to the
                // constructor.
                if (password is null) throw new System.Security.Cryptography.CryptographicException("PFX requires a password");
                return new X509Certificate2(bytes, password, flags);
            }

            return new X509Certificate2(bytes);
        }
        finally
        {
            // best-effort zeroing of in-memory bytes
            if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
        }
    }
}
