/*
 * Signs and verifies Authenticode signatures on Windows by running inline PowerShell scripts in a
 * child process and turning their compressed JSON output into a SignatureInfo. SignAsync validates
 * its options first: the file must exist, the hash must be on an allow-list, a PFX or a store
 * thumbprint must be given, and any timestamp URL must be http(s). It then hands the values to the
 * script through environment variables. VerifyAsync passes only the file path. Both use
 * RunPowerShellAsync, which applies a 90-second limit on top of the caller's token, and
 * ParseSignature. GetStoreSigningCertificates lists current-user certificates that qualify for
 * signing.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CertVault.Core.Services;

/// <summary>Outcome of an Authenticode signature.</summary>
public sealed record SignatureInfo(string Status, string StatusMessage,
    string? SignerSubject, string? SignerThumbprint, string? TimestampSubject)
{
    /// <summary>
    /// This depends only on a signer subject being present, not on Status, so a file can be signed
    /// yet not valid.
    /// </summary>
    public bool IsSigned => !string.IsNullOrEmpty(SignerSubject);
    /// <summary>
    /// The comparison is ordinal and case-sensitive against the text of PowerShell's status value.
    /// </summary>
    public bool IsValid => Status == "Valid";
}

/// <summary>Inputs for signing a file.</summary>
public sealed class SigningOptions
{
    public string FilePath { get; set; } = string.Empty;
    /// <summary>Certificate taken from the current user's personal store (by thumbprint).</summary>
    public string? StoreThumbprint { get; set; }
    /// <summary>Or a .pfx file, used instead of the store.</summary>
    public string? PfxPath { get; set; }
    /// <summary>Password for the .pfx; not needed for the store certificate.</summary>
    public string? PfxPassword { get; set; }
    /// <summary>
    /// When this is blank, no timestamp server is passed to the signing cmdlet.
    /// </summary>
    public string? TimestampUrl { get; set; }
    /// <summary>
    /// This is case-insensitive, because SignAsync upper-cases it before checking AllowedHashes;
    /// null falls back to SHA256.
    /// </summary>
    public string HashAlgorithm { get; set; } = "SHA256";
}

/// <summary>
/// Authenticode code signing. Signing and verification are delegated to PowerShell.
/// </summary>
public class CodeSigningService
{
    private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
    /// <summary>
    /// The hash name reaches the script only after it matches one of these entries.
    /// </summary>
    private static readonly string[] AllowedHashes = ["SHA256", "SHA384", "SHA512", "SHA1"];

    /// <summary>Certificates in the current user's store that carry the code-signing EKU.</summary>
    public IReadOnlyList<X509Certificate2> GetStoreSigningCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // This throws if the store does not exist instead of creating it.
        store.Open(OpenFlags.OpenExistingOnly);
        var now = DateTime.Now;
        // A certificate is kept only if it has a private key, its validity window covers now
        // (NotBefore inclusive, NotAfter exclusive) and it has a code-signing EKU; one with no EKU
        // extension at all is excluded.
        return store.Certificates
            .Cast<X509Certificate2>()
            .Where(c => c.HasPrivateKey && c.NotAfter > now && c.NotBefore <= now && HasCodeSigningEku(c))
            .OrderBy(c => c.Subject)
            .ToList();
    }

    /// <summary>True when the certificate carries the code-signing Enhanced Key Usage (1.3.6.1.5.5.7.3.3).</summary>
    public static bool HasCodeSigningEku(X509Certificate2 cert) =>
        cert.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .Any(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
                .Any(o => o.Value == CodeSigningOid));

    /// <summary>
    /// Every validation failure throws before any process starts, and a non-valid signing status is
    /// returned in the result rather than thrown.
    /// </summary>
    public async Task<SignatureInfo> SignAsync(SigningOptions options, CancellationToken ct = default)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!File.Exists(options.FilePath))
            throw new FileNotFoundException("File to sign not found", options.FilePath);

        // For example, "sha384" becomes "SHA384" and passes, while "MD5" is rejected.
        var hash = (options.HashAlgorithm ?? "SHA256").ToUpperInvariant();
        if (Array.IndexOf(AllowedHashes, hash) < 0)
            throw new ArgumentException("Unsupported hash algorithm.", nameof(options));

        // When both are set, the PFX takes precedence; the script also checks CV_PFX first.
        var usePfx = !string.IsNullOrWhiteSpace(options.PfxPath);
        if (!usePfx && string.IsNullOrWhiteSpace(options.StoreThumbprint))
            throw new ArgumentException("Select a PFX file or a certificate from the store.", nameof(options));
        if (usePfx && !File.Exists(options.PfxPath))
            throw new FileNotFoundException("PFX file not found", options.PfxPath);

        if (!string.IsNullOrWhiteSpace(options.TimestampUrl))
        {
            // A relative value or a non-http scheme such as ftp is rejected.
            if (!Uri.TryCreate(options.TimestampUrl, UriKind.Absolute, out var tsUrl)
                || (tsUrl.Scheme != Uri.UriSchemeHttp && tsUrl.Scheme != Uri.UriSchemeHttps))
                throw new ArgumentException("The timestamp server must be an http(s) URL.", nameof(options));
        }

        // Arguments travel by environment variables, not string interpolation, so a password
        // containing quotes or a space can't break out of the script.
        var env = new Dictionary<string, string?>
        {
            ["CV_FILE"] = options.FilePath,
            ["CV_PFX"] = usePfx ? options.PfxPath : null,
            ["CV_PFX_PASS"] = options.PfxPassword ?? string.Empty,
            ["CV_THUMB"] = options.StoreThumbprint,
            ["CV_TS"] = options.TimestampUrl,
            ["CV_HASH"] = hash
        };

        // CV_PFX is null when no PFX is used, so the child process lacks that variable and the
        // script reads the store. The Stop preference makes cmdlet errors terminating, so the
        // process reports failure instead of printing partial JSON.
        var json = await RunPowerShellAsync(@"
$ErrorActionPreference = 'Stop'
if ($env:CV_PFX) {
  $cert = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new($env:CV_PFX, $env:CV_PFX_PASS)
} else {
  $cert = Get-Item -LiteralPath ('Cert:\CurrentUser\My\' + $env:CV_THUMB)
}
$p = @{ LiteralPath = $env:CV_FILE; Certificate = $cert; HashAlgorithm = $env:CV_HASH }
if ($env:CV_TS) { $p.TimestampServer = $env:CV_TS }
$r = Set-AuthenticodeSignature @p
[pscustomobject]@{
  Status = $r.Status.ToString()
  StatusMessage = $r.StatusMessage
  SignerSubject = if ($r.SignerCertificate) { $r.SignerCertificate.Subject } else { $null }
  SignerThumbprint = if ($r.SignerCertificate) { $r.SignerCertificate.Thumbprint } else { $null }
  TimestampSubject = if ($r.TimeStamperCertificate) { $r.TimeStamperCertificate.Subject } else { $null }
} | ConvertTo-Json -Compress", env, ct).ConfigureAwait(false);

        return ParseSignature(json);
    }

    public async Task<SignatureInfo> VerifyAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("File not found", filePath);

        // The file is only read here; when no signer certificate is reported, the returned
        // IsSigned is false.
        var json = await RunPowerShellAsync(@"
$ErrorActionPreference = 'Stop'
$r = Get-AuthenticodeSignature -LiteralPath $env:CV_FILE
[pscustomobject]@{
  Status = $r.Status.ToString()
  StatusMessage = $r.StatusMessage
  SignerSubject = if ($r.SignerCertificate) { $r.SignerCertificate.Subject } else { $null }
  SignerThumbprint = if ($r.SignerCertificate) { $r.SignerCertificate.Thumbprint } else { $null }
  TimestampSubject = if ($r.TimeStamperCertificate) { $r.TimeStamperCertificate.Subject } else { $null }
} | ConvertTo-Json -Compress", new Dictionary<string, string?> { ["CV_FILE"] = filePath }, ct).ConfigureAwait(false);

        return ParseSignature(json);
    }

    private static SignatureInfo ParseSignature(string json)
    {
        // Trim drops the trailing newline that PowerShell writes; output that is not JSON makes
        // Parse throw JsonException.
        using var doc = JsonDocument.Parse(json.Trim());
        var root = doc.RootElement;
        // This yields null when the property is missing, is JSON null or is not a string.
        static string? S(string name, JsonElement e) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // A missing Status becomes "Unknown" and a missing message becomes empty.
        return new SignatureInfo(S("Status", root) ?? "Unknown", S("StatusMessage", root) ?? string.Empty,
            S("SignerSubject", root), S("SignerThumbprint", root), S("TimestampSubject", root));
    }

    private static async Task<string> RunPowerShellAsync(string script,
        Dictionary<string, string?> environment, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Authenticode signing is only available on Windows.");

        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // multi-line script needs no quoting.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var psi = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each item separately; -NoProfile keeps user profile scripts from
        // running first.
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-EncodedCommand");
        psi.ArgumentList.Add(encoded);
        foreach (var (key, value) in environment)
        {
            // A null value removes any inherited variable of that name, so a CV_PFX left in the
            // parent's environment cannot redirect the script.
            if (value is null) psi.Environment.Remove(key);
            else psi.Environment[key] = value;
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Could not start PowerShell.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on whichever comes first, the caller's cancellation or 90
        // seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(90));

        // Read both pipes concurrently so neither the stdout nor the stderr buffer can
        // fill up and deadlock the child process.
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);

        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed on cancellation or timeout; a failed kill, such as
            // after the process has already exited, is ignored before the exception is rethrown.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        // The reads are awaited only after exit, when both streams are complete.
        var output = await stdout.ConfigureAwait(false);
        var errors = await stderr.ConfigureAwait(false);
        // For example, exit code 1 with stderr "bad\nmore" yields the message "bad".
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            throw new InvalidOperationException(FirstLine(errors) ?? "The signing engine returned no result.");
        return output;
    }

    /// <summary>
    /// TrimEntries strips the \r of CRLF lines; null or blank text returns null, so the caller's
    /// fallback message is used.
    /// </summary>
    private static string? FirstLine(string? text) =>
        text?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
}
