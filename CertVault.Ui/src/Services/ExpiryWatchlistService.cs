/*
 * Keeps a JSON list of tracked certificates under the roaming application data folder.
 * ExpiryTrackedCertificate is one entry, built from a loaded certificate or a store certificate,
 * and carries the certificate bytes in Base64 and a normalized thumbprint key.
 * ExpiryWatchlistService reads the whole file, merges new entries into it by that key, and
 * rewrites it sorted by subject. Clear deletes the file.
 */
using System.IO;
using System.Text.Json;

namespace CertVault.Ui.Services;

public sealed class ExpiryTrackedCertificate
{
    public string Thumbprint { get; set; } = string.Empty;
    public string SubjectHint { get; set; } = string.Empty;
    public string Source { get; set; } = "Loaded";
    public string? StoreLocation { get; set; }
    public string? StoreName { get; set; }
    public string? RawDataBase64 { get; set; }

    /// <summary>
    /// Stores only the DER bytes of the certificate, with no private key, as Base64; the store
    /// fields stay null.
    /// </summary>
    public static ExpiryTrackedCertificate FromLoadedCertificate(X509Certificate2 cert)
    {
        return new ExpiryTrackedCertificate
        {
            Thumbprint = cert.Thumbprint ?? string.Empty,
            SubjectHint = cert.Subject ?? string.Empty,
            Source = "Loaded",
            RawDataBase64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert))
        };
    }

    /// <summary>
    /// Source records where the entry came from; for example, CurrentUser and My give
    /// "Store:CurrentUser\My".
    /// </summary>
    public static ExpiryTrackedCertificate FromStoreCertificate(
        X509Certificate2 cert,
        StoreLocation location,
        StoreName name)
    {
        return new ExpiryTrackedCertificate
        {
            Thumbprint = cert.Thumbprint ?? string.Empty,
            SubjectHint = cert.Subject ?? string.Empty,
            Source = $"Store:{location}\\{name}",
            StoreLocation = location.ToString(),
            StoreName = name.ToString(),
            RawDataBase64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert))
        };
    }

    /// <summary>
    /// Strips spaces and upper-cases, so "ab cd 12" and "ABCD12" both give the key ABCD12; a null
    /// thumbprint gives an empty key.
    /// </summary>
    public string GetIdentityKey()
    {
        return (Thumbprint ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
    }
}

public sealed class ExpiryWatchlistService
{
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RaldeVel");

    private static readonly string WatchlistFile = Path.Combine(SettingsDir, "expiry-watchlist.json");

    /// <summary>
    /// Returns an empty list when the file is missing, unreadable or not valid JSON, so a corrupt
    /// file reads as an empty watchlist. With throwIfUnreadable, a file that exists but cannot be
    /// read (locked, no access) throws instead, so it is never mistaken for an empty one.
    /// </summary>
    public List<ExpiryTrackedCertificate> GetTrackedCertificates(bool throwIfUnreadable = false)
    {
        try
        {
            if (!File.Exists(WatchlistFile))
            {
                return [];
            }

            var json = File.ReadAllText(WatchlistFile);
            return JsonSerializer.Deserialize<List<ExpiryTrackedCertificate>>(json) ?? [];
        }
        catch (Exception ex) when (!(throwIfUnreadable && ex is IOException or UnauthorizedAccessException))
        {
            return [];
        }
    }

    public int AddOrUpdateRange(IEnumerable<ExpiryTrackedCertificate> items)
    {
        // ToDictionary throws if the saved file already holds two entries with the same key. A file
        // that cannot be read throws too, so Save below never rewrites it with the new items alone.
        var existing = GetTrackedCertificates(throwIfUnreadable: true)
            .ToDictionary(c => c.GetIdentityKey(), c => c, StringComparer.OrdinalIgnoreCase);

        // Counts every accepted item, whether it updated an entry or added one; items skipped for
        // a blank thumbprint do not count.
        var updated = 0;
        // A null sequence still rewrites the file, re-sorted, holding only the existing entries.
        foreach (var item in items ?? Array.Empty<ExpiryTrackedCertificate>())
        {
            if (string.IsNullOrWhiteSpace(item.Thumbprint))
            {
                continue;
            }

            var key = item.GetIdentityKey();

            // The stored thumbprint is kept; a key repeated within items updates the entry that
            // its first occurrence added.
            if (existing.TryGetValue(key, out var current))
            {
                current.SubjectHint = item.SubjectHint;
                current.Source = item.Source;
                current.StoreLocation = item.StoreLocation;
                current.StoreName = item.StoreName;
                current.RawDataBase64 = item.RawDataBase64;
                updated++;
            }
            else
            {
                existing[key] = item;
                updated++;
            }
        }

        // The whole file is rewritten, ordered by subject with case ignored.
        Save(existing.Values.OrderBy(v => v.SubjectHint, StringComparer.OrdinalIgnoreCase).ToList());
        return updated;
    }

    /// <summary>
    /// Failures to delete are ignored, so the file may remain.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(WatchlistFile))
            {
                File.Delete(WatchlistFile);
            }
        }
        catch
        {
        }
    }

    private static void Save(List<ExpiryTrackedCertificate> items)
    {
        // Creates the folder on the first save; the write replaces the file's whole contents.
        Directory.CreateDirectory(SettingsDir);

        var json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(WatchlistFile, json);
    }
}
