/*
 * Runs SystemHealthService for a folder path that does not exist yet and for a path taken by a
 * file. It checks the data-folder result for both runs and the CurrentUser\My store-access result
 * for the first.
 */
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class DiagnosticsTests
{
    [Fact]
    public async Task DataFolderCheckPassesForFolderAndFailsForFile()
    {
        using var folder = new TempFolder();
        // The data folder is not created here; the passing run is expected to create it.
        var dataFolder = Path.Combine(folder.Path, "data");
        var blocked = folder.Write("blocked", "a file where the folder should be");

        // On Linux My exists only once a certificate has been added to it; it stays when that is removed.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            var probe = TestCertificates.SelfSigned("CN=store probe");
            store.Open(OpenFlags.ReadWrite);
            store.Add(probe);
            store.Remove(probe);
        }

        // Both services run concurrently. WhenAll keeps the order of its inputs, so index 0 is the
        // folder case and index 1 the blocked case.
        var results = await Task.WhenAll(new SystemHealthService(dataFolder).RunAsync(), new SystemHealthService(blocked).RunAsync());

        Assert.Equal(CheckStatus.Pass, results[0].Single(r => r.Name == "Application data folder").Status);
        Assert.True(Directory.Exists(dataFolder));
        Assert.Equal(CheckStatus.Fail, results[1].Single(r => r.Name == "Application data folder").Status);
        Assert.Equal(CheckStatus.Pass, results[0].Single(r => r.Name == "Certificate store access (CurrentUser\\My)").Status);
    }
}
