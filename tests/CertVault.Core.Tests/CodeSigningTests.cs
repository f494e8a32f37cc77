/*
 * Checks that CodeSigningService recognises the code-signing EKU. It also checks that SignAsync
 * rejects bad options with exceptions, using a small script in a temp folder as the file to sign.
 */
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class CodeSigningTests
{
    [Fact]
    public void DetectsCodeSigningEku()
    {
        // 1.3.6.1.5.5.7.3.3 is the code-signing EKU. The server-auth EKU on the second certificate
        // must not count as code signing.
        var signing = TestCertificates.SelfSigned("CN=Signer", configure: r => TestCertificates.AddEku(r, "1.3.6.1.5.5.7.3.3"));
        var server = TestCertificates.SelfSigned("CN=server.example", configure: r => TestCertificates.AddEku(r, "1.3.6.1.5.5.7.3.1"));

        Assert.True(CodeSigningService.HasCodeSigningEku(signing));
        Assert.False(CodeSigningService.HasCodeSigningEku(server));
    }

    [Fact]
    public async Task SignRefusesBadArgumentsBeforeRunningPowerShell()
    {
        using var folder = new TempFolder();
        var file = folder.Write("tool.ps1", "Write-Output 1");
        var service = new CodeSigningService();

        // Each call breaks one rule while the rest stay valid: a missing target file, an MD5 hash,
        // an ftp timestamp URL, no certificate source at all, and a PFX path that does not exist.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            service.SignAsync(new SigningOptions { FilePath = Path.Combine(folder.Path, "missing.exe"), StoreThumbprint = "AB" }));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            service.SignAsync(new SigningOptions { FilePath = file, StoreThumbprint = "AB", HashAlgorithm = "MD5" }));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            service.SignAsync(new SigningOptions { FilePath = file, StoreThumbprint = "AB", TimestampUrl = "ftp://timestamp.example" }));
        // Only FilePath is set here, so the message must ask for either a PFX file or a store
        // certificate.
        var neither = await Assert.ThrowsAsync<ArgumentException>(() => service.SignAsync(new SigningOptions { FilePath = file }));
        Assert.StartsWith("Select a PFX file or a certificate from the store.", neither.Message);
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            service.SignAsync(new SigningOptions { FilePath = file, PfxPath = Path.Combine(folder.Path, "missing.pfx") }));
    }
}
