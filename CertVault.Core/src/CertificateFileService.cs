/*
 * Loads every certificate from a file, choosing the parser by file extension rather than content:
 * .pfx and .p12 as a password-protected bundle, .cer and .der as one binary certificate, and
 * anything else as PEM text holding one or more CERTIFICATE blocks.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace CertVault.Core.Services;

public class CertificateFileService
{
    public async Task<IReadOnlyList<X509Certificate2>> LoadCertificatesFromFileAsync(
        string path,
        string? password = null,
        KeyStorageMode storageMode = KeyStorageMode.Ephemeral)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("File not found", path);

        string ext = Path.GetExtension(path).ToLowerInvariant();
        byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);

        try
        {
            if (ext is ".pfx" or ".p12")
            {
                // Persisted mode stores the key in the user key store and keeps it there, while
                // ephemeral mode keeps it in memory only. Both modes allow export.
                X509KeyStorageFlags flags = storageMode == KeyStorageMode.Persisted
                    ? X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                    : X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.Exportable;

                // A null password is passed as an empty string.
                string pfxPassword = password ?? string.Empty;
                var collection = new X509Certificate2Collection();
                collection.Import(bytes, pfxPassword, flags);
                return collection.Cast<X509Certificate2>().ToList();
            }

            if (ext is ".cer" or ".der")
            {
                var cert = new X509Certificate2(bytes);
                return new List<X509Certificate2> { cert };
            }

            // Try PEM
            string content = Encoding.UTF8.GetString(bytes);
            var certs = new List<X509Certificate2>();
            // The non-greedy, single-line match picks out each CERTIFICATE block separately and
            // ignores other block types. A malformed base64 body throws FormatException.
            foreach (Match m in Regex.Matches(content, @"-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline))
            {
                string base64 = m.Groups[1].Value.Replace("\r", "").Replace("\n", "").Trim();
                byte[] der = Convert.FromBase64String(base64);
                certs.Add(new X509Certificate2(der));
            }

            if (certs.Count > 0) return certs;
            throw new InvalidOperationException("Unsupported certificate format or empty file");
        }
        finally
        {
            // Runs after the certificates are constructed, so clearing the buffer does not affect
            // them. It also runs when parsing throws.
            Array.Clear(bytes, 0, bytes.Length);
        }
    }
}
