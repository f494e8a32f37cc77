/*
 * Sends a uniquely named self-signed PFX through the current user's personal store with
 * CertificateStoreService: import, list, find, public export and removal. The finally block
 * removes the certificate even when an assertion fails. The checks after it confirm that a second
 * Remove returns false and that Find returns null.
 */
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class StoreTests
{
    [Fact]
    public void ImportsListsFindsExportsAndRemovesInCurrentUserMy()
    {
        using var folder = new TempFolder();
        // A fresh GUID in the subject keeps this certificate apart from anything else already in
        // the user's store.
        var cert = TestCertificates.SelfSigned("CN=CertVault Store Test " + Guid.NewGuid().ToString("N"));
        var path = folder.Write("store.pfx", cert.Export(X509ContentType.Pfx, "pw"));
        var service = new CertificateStoreService();
        const StoreLocation location = StoreLocation.CurrentUser;

        try
        {
            Assert.Equal(1, service.Import(location, StoreName.My, path, "pw"));

            var listed = Assert.Single(service.List(location, StoreName.My), i => i.Thumbprint == cert.Thumbprint);
            Assert.True(listed.HasPrivateKey);
            Assert.Equal("Valid", listed.State);

            using var found = service.Find(location, StoreName.My, cert.Thumbprint);
            Assert.NotNull(found);
            // Find is expected to return a copy without the private key, even though List reports
            // that the stored certificate has one.
            Assert.False(found.HasPrivateKey);
            Assert.Equal(cert.RawData, service.ExportPublic(location, StoreName.My, cert.Thumbprint));
        }
        finally
        {
            Assert.True(service.Remove(location, StoreName.My, cert.Thumbprint));
        }

        Assert.False(service.Remove(location, StoreName.My, cert.Thumbprint));
        Assert.Null(service.Find(location, StoreName.My, cert.Thumbprint));
    }
}
