using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public sealed record StoreCertificateInfo(
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTime NotBefore,
    DateTime NotAfter,
    int DaysLeft,
    bool HasPrivateKey,
    string FriendlyName)
{
    /// <summary>
    /// Day counts are floored, so a certificate expiring later today is 0 and still Expiring; only
    /// a past NotAfter gives a negative count.
    /// </summary>
    public string State => DaysLeft < 0 ? "Expired" : DaysLeft <= 30 ? "Expiring" : "Valid";
}

/// <summary>
/// Reads and writes Windows certificate stores.
/// </summary>
public class CertificateStoreService
{
    public IReadOnlyList<StoreCertificateInfo> List(StoreLocation location, StoreName name)
    {
        using var store = new X509Store(name, location);
        // OpenExistingOnly makes a missing store throw instead of creating an empty one.
        store.Open(OpenFlags.OpenExistingOnly);
        var now = DateTime.Now;
        var items = new List<StoreCertificateInfo>();
        foreach (var cert in store.Certificates)
        {
            // Each certificate from the store collection is a new object, so it is disposed here
            // once its fields have been copied.
            using (cert)
            {
                items.Add(new StoreCertificateInfo(
                    cert.Thumbprint, cert.Subject, cert.Issuer,
                    cert.NotBefore, cert.NotAfter,
                    (int)Math.Floor((cert.NotAfter - now).TotalDays),
                    cert.HasPrivateKey, cert.FriendlyName));
            }
        }

        // Sorted by expiry so the soonest-expiring certificates come first.
        return items.OrderBy(i => i.NotAfter).ToList();
    }

    /// <summary>Finds by thumbprint. The caller owns and disposes the result.</summary>
    public X509Certificate2? Find(StoreLocation location, StoreName name, string thumbprint)
    {
        using var store = new X509Store(name, location);
        store.Open(OpenFlags.OpenExistingOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (found.Count == 0)
        {
            return null;
        }

        // Only the first match is kept; its bytes are copied before every handle returned by Find
        // is disposed.
        var raw = found[0].RawData;
        foreach (var cert in found)
        {
            cert.Dispose();
        }

        // The reloaded copy holds only the public certificate bytes, so the result never carries
        // the store's private key.
        return X509CertificateLoader.LoadCertificate(raw);
    }

    public byte[] ExportPublic(StoreLocation location, StoreName name, string thumbprint)
    {
        using var cert = Find(location, name, thumbprint)
                         ?? throw new CryptographicException("Certificate not found in the store.");
        return cert.Export(X509ContentType.Cert);
    }

    /// <summary>Imports a .pfx or PEM into a store. Needs rights for that store.</summary>
    public int Import(StoreLocation location, StoreName name, string path, string? password)
    {
        // Exportable: the whole point of this app is to move material around. PersistKeySet: without
        // it Windows deletes the PFX's key file once the loaded certificate is disposed or finalized,
        // and the stored certificate is left without a usable key.
        var flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                    | (location == StoreLocation.LocalMachine
                        ? X509KeyStorageFlags.MachineKeySet
                        : X509KeyStorageFlags.UserKeySet);

        var loaded = new CertificateConverterService().Load(path, password, flags);
        using var store = new X509Store(name, location);
        store.Open(OpenFlags.ReadWrite);
        // Every certificate in the file is added, not only the one with the key; the return value
        // is that full count.
        store.AddRange(loaded.Certificates);
        return loaded.Certificates.Count;
    }

    public bool Remove(StoreLocation location, StoreName name, string thumbprint)
    {
        using var store = new X509Store(name, location);
        store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (found.Count == 0)
        {
            return false;
        }

        // All matches are removed, so duplicate entries with the same thumbprint go together.
        store.RemoveRange(found);
        foreach (var cert in found)
        {
            cert.Dispose();
        }

        return true;
    }
}
