/*
 * Runs a fixed series of environment checks and returns each outcome as a CheckResult. RunAsync
 * first runs the synchronous local probes: the runtime, the TLS build, elevation, both My stores
 * and the data folder. It then runs the network probes, which use a static HttpClient and a raw
 * TCP connect. Most probes catch their own failures and turn them into Warn or Fail results, so
 * one failing check does not stop the rest. The network probes rethrow only when the caller's
 * token was cancelled. The only instance state is the data directory path given to the
 * constructor.
 */
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public class SystemHealthService
{
    private readonly string _dataDirectory;

    public SystemHealthService(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }

    public async Task<IReadOnlyList<CheckResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        // The results come back in this order, and every local check finishes before any network
        // call starts.
        var results = new List<CheckResult>
        {
            CheckRuntime(),
            CheckTlsSupport(),
            CheckAdministrator(),
            CheckStore(StoreLocation.CurrentUser),
            CheckStore(StoreLocation.LocalMachine),
            CheckDataDirectory()
        };
        // On success this adds one or two entries, because the clock entry appears only when the
        // server sends a Date header; when offline it always adds two.
        results.AddRange(await CheckInternetAndClockAsync(cancellationToken).ConfigureAwait(false));
        results.Add(await CheckRevocationEndpointAsync(cancellationToken).ConfigureAwait(false));
        return results;
    }

    private static CheckResult CheckRuntime()
    {
        var detail = System.Runtime.InteropServices.RuntimeInformation.OSDescription + " | " +
                     System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        return new CheckResult("Operating system and runtime", CheckStatus.Info, detail);
    }

    private static CheckResult CheckTlsSupport()
    {
        // .NET cannot report negotiable TLS protocols directly. TLS 1.3 requires Windows 11 / Server 2022.
        var build = Environment.OSVersion.Version.Build;
        // On non-Windows systems this is always false and gives Warn. On Windows, for example,
        // build 19045 gives Warn and build 22621 gives Pass.
        var tls13 = OperatingSystem.IsWindows() && build >= 20348;
        return tls13
            ? new CheckResult("TLS 1.3 support", CheckStatus.Pass, "This Windows build supports TLS 1.2 and TLS 1.3.")
            : new CheckResult("TLS 1.3 support", CheckStatus.Warn, "This Windows build supports TLS 1.2 only; TLS 1.3 endpoints cannot be negotiated.",
                "Upgrade to Windows 11 or Windows Server 2022 to analyze TLS 1.3 endpoints.");
    }

    private static CheckResult CheckAdministrator()
    {
        try
        {
            // WindowsIdentity is Windows-only, so other platforms return here before it is
            // touched.
            if (!OperatingSystem.IsWindows())
            {
                return new CheckResult("Administrator rights", CheckStatus.Info, "Not applicable on this platform.");
            }
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            var admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            return admin
                ? new CheckResult("Administrator rights", CheckStatus.Pass, "Running elevated. LocalMachine stores are writable.")
                : new CheckResult("Administrator rights", CheckStatus.Info, "Not elevated. CurrentUser stores are fully available; LocalMachine stores are read-only.",
                    "Run Quaneren CertVault as Administrator to install into or remove from LocalMachine stores.");
        }
        catch (Exception ex)
        {
            // A failed lookup is reported as Warn, not Fail, because it does not block the other
            // checks.
            return new CheckResult("Administrator rights", CheckStatus.Warn, "Could not determine elevation: " + ex.Message);
        }
    }

    private static CheckResult CheckStore(StoreLocation location)
    {
        var name = $"Certificate store access ({location}\\My)";
        try
        {
            using var store = new X509Store(StoreName.My, location);
            // OpenExistingOnly keeps a missing store from being created; an open failure then
            // surfaces as the Fail result below.
            store.Open(OpenFlags.OpenExistingOnly);
            return new CheckResult(name, CheckStatus.Pass, $"{store.Certificates.Count} certificate(s) readable.");
        }
        catch (Exception ex)
        {
            return new CheckResult(name, CheckStatus.Fail, ex.Message, "Check Windows permissions and that the certificate store service is available.");
        }
    }

    private CheckResult CheckDataDirectory()
    {
        try
        {
            // Creates any missing parent folders and does nothing if the folder already exists.
            Directory.CreateDirectory(_dataDirectory);
            // The random GUID suffix keeps the probe from colliding with an existing file or with
            // a concurrent run.
            var probe = Path.Combine(_dataDirectory, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            // If this delete throws, the whole check reports Fail even though the write succeeded.
            File.Delete(probe);
            return new CheckResult("Application data folder", CheckStatus.Pass, _dataDirectory + " is writable.");
        }
        catch (Exception ex)
        {
            return new CheckResult("Application data folder", CheckStatus.Fail, ex.Message,
                "Settings, watchlists and logs cannot be saved. Check permissions on " + _dataDirectory + ".");
        }
    }

    /// <summary>
    /// Shared by every call. The six-second limit applies per request, and hitting it raises
    /// TaskCanceledException without the caller's token being cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    private static async Task<List<CheckResult>> CheckInternetAndClockAsync(CancellationToken ct)
    {
        var list = new List<CheckResult>();
        try
        {
            // HEAD fetches only headers. SendAsync does not throw on an error status, so any HTTP
            // response, even a 404, counts as connectivity.
            using var request = new HttpRequestMessage(HttpMethod.Head, "https://www.microsoft.com/");
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            list.Add(new CheckResult("Internet connectivity (HTTPS)", CheckStatus.Pass, "Outbound HTTPS works."));

            var serverDate = response.Headers.Date;
            if (serverDate.HasValue)
            {
                // Duration() drops the sign, so a clock that is ahead or behind is judged alike.
                // For example, a server time of 12:00:00 and a local time of 12:07:30 is 7.5
                // minutes, which is over 5 and gives Fail, reported as about 8 minutes.
                var offset = DateTimeOffset.UtcNow - serverDate.Value;
                var magnitude = offset.Duration();
                list.Add(magnitude > TimeSpan.FromMinutes(5)
                    ? new CheckResult("System clock", CheckStatus.Fail,
                        $"Clock differs from network time by about {magnitude.TotalMinutes:0} minutes.",
                        "Fix the date/time and time zone. A wrong clock makes valid certificates appear expired or not yet valid.")
                    : new CheckResult("System clock", CheckStatus.Pass, $"Clock is within {Math.Max(1, magnitude.TotalSeconds):0} s of network time."));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Only a cancellation by the caller propagates. An HttpClient timeout also lands here,
            // but with ct not cancelled, so it becomes a Warn result.
            if (ct.IsCancellationRequested) throw;
            list.Add(new CheckResult("Internet connectivity (HTTPS)", CheckStatus.Warn, "No outbound HTTPS: " + ex.Message,
                "Offline mode works for local files. SSL analysis, AIA chain fetch and revocation checks need internet or a proxy."));
            // Without a network time to compare against, the clock is marked Info rather than
            // Fail.
            list.Add(new CheckResult("System clock", CheckStatus.Info, "Not verified (offline). Make sure the local date and time are correct."));
        }
        return list;
    }

    private static async Task<CheckResult> CheckRevocationEndpointAsync(CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            // The linked source cancels on either the caller's token or the five-second limit; the
            // catch tells them apart by checking ct.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(TimeSpan.FromSeconds(5));
            // This only opens a TCP connection on port 80; no HTTP request is sent and no CRL is
            // downloaded.
            await client.ConnectAsync("crl.microsoft.com", 80, linked.Token).ConfigureAwait(false);
            return new CheckResult("CRL / OCSP reachability", CheckStatus.Pass, "crl.microsoft.com:80 is reachable.");
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            if (ct.IsCancellationRequested) throw;
            return new CheckResult("CRL / OCSP reachability", CheckStatus.Warn, "Cannot reach crl.microsoft.com:80.",
                "Allow outbound HTTP (port 80) to CRL/OCSP responders or switch revocation mode to Offline/No check.");
        }
    }
}

public enum CheckStatus
{
    Pass,
    Info,
    Warn,
    Fail
}
