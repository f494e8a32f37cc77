/*
 * Builds a TLS report for a remote host. One permissive handshake captures the certificate, the
 * chain and the validation errors. Separate handshakes, one per protocol, then find which TLS
 * versions the server accepts. A rejected protocol is listed as untested when a loopback handshake
 * shows the local stack cannot speak it, and that loopback result is cached for the process. If a
 * certificate was captured, findings are built from the diagnostics service, the hostname and
 * chain results, an optional online revocation check and the probes, and Grade turns all findings
 * into a 0–100 score and a letter.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

/// <summary>
/// One finding in a report. Grade matches on Name and Status, and on the "Expires in" prefix of
/// Detail, so changing these strings changes the score.
/// </summary>
public sealed record CheckResult(string Name, CheckStatus Status, string Detail, string Remediation = "");

/// <summary>
/// Holds no per-call state apart from the diagnostics helper, so one instance can serve many
/// AnalyzeAsync calls; the static capability cache is shared by all instances.
/// </summary>
public class SslAnalysisService
{
    /// <summary>
    /// Certificate-level checks whose results BuildFindings filters and merges into the report.
    /// </summary>
    private readonly CertificateDiagnosticsService _certChecks = new();

    // Negotiation capability for protocols the local stack supports: cached per process.
    private static readonly Dictionary<SslProtocols, bool> LocalCapability = new();
    /// <summary>
    /// Lets only one loopback capability test run at a time, so each protocol is tested once and
    /// the dictionary is never written concurrently.
    /// </summary>
    private static readonly SemaphoreSlim LocalCapabilityLock = new(1, 1);

    /// <summary>
    /// Analyzes the live TLS configuration of a host. Never throws for a reachable but
    /// misconfigured server.
    /// </summary>
    public async Task<SslAnalysisReport> AnalyzeAsync(string host, int port, TimeSpan timeout, bool checkRevocation, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host is required.", nameof(host));
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // The trimmed host is what goes into the report, and the probes later read it back from
        // there for SNI and connecting.
        host = host.Trim();

        var report = new SslAnalysisReport { Host = host, Port = port };

        // Phase 1: one full handshake that negotiates the best protocol the local stack
        // supports, and captures the certificate + chain.
        SslPolicyErrors policyErrors = SslPolicyErrors.None;
        var chainStatuses = new List<X509ChainStatus>();

        // The timeout covers this connect and handshake together; each probe gets its own fresh
        // timeout later.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(timeout);

            using var client = new TcpClient();
            // Connect failures and timeouts here are not caught and propagate to the caller; only
            // handshake rejections become findings.
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);

            using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, chain, errors) =>
                {
                    // The handshake runs inside this method's own await, so the callback writes
                    // the captured locals and report before AnalyzeAsync reads them.
                    policyErrors = errors;
                    if (cert is not null) report.ServerCertificate = new X509Certificate2(cert);
                    if (chain is not null)
                    {
                        chainStatuses.AddRange(chain.ChainStatus);
                        foreach (var element in chain.ChainElements)
                            report.ServerChain.Add(new X509Certificate2(element.Certificate));
                    }
                    return true; // never abort mid-handshake; findings are captured and reported
                });

            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, cts.Token).ConfigureAwait(false);

                report.NegotiatedProtocol = ssl.SslProtocol.ToString();
                report.CipherSuite = ssl.NegotiatedCipherSuite.ToString();
            }
            catch (AuthenticationException ex)
            {
                // A server that accepts none of the protocols or cipher suites offered here still
                // gets a report: the failed handshake is its finding, and the probes below still run.
                report.Findings.Add(new CheckResult("TLS handshake", CheckStatus.Fail, ex.InnerException?.Message ?? ex.Message,
                    "Enable TLS 1.2 or newer, with current cipher suites, on the server."));
            }
        }

        // These two flags come only from the callback; if it never ran, policyErrors is still
        // None.
        report.HostnameMatches = !policyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch);
        report.ChainTrusted = !policyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors);

        // Phase 2: probe each individual protocol to learn which ones the server accepts.
        await ProbeProtocolsAsync(report, timeout, ct).ConfigureAwait(false);

        if (report.ServerCertificate is not null)
        {
            // Example: NotAfter 2.7 days ahead gives 2, and 0.3 days past gives -1, because Floor
            // rounds toward negative infinity.
            report.DaysToExpiry = (int)Math.Floor((report.ServerCertificate.NotAfter - DateTime.Now).TotalDays);
            // BuildFindings is synchronous and may block on online revocation fetches, so it runs
            // on the thread pool; the token only stops it from starting.
            await Task.Run(() => BuildFindings(report, chainStatuses, checkRevocation), ct).ConfigureAwait(false);
        }

        // Grade runs even without a certificate, so a failed handshake alone still gets scored.
        Grade(report);
        return report;
    }

    private static async Task ProbeProtocolsAsync(SslAnalysisReport report, TimeSpan timeout, CancellationToken ct)
    {
        // Run probes concurrently; a rejected protocol only counts when the local stack can negotiate it.
        // A rejection is only meaningful when your stack speaks the protocol:
        // otherwise the probe reports on YOUR machine, not on the server.
        var tasks = new (string Name, SslProtocols Protocol)[]
        {
            ("TLS 1.3", SslProtocols.Tls13),
            ("TLS 1.2", SslProtocols.Tls12),
            ("TLS 1.1", SslProtocols.Tls11),
            ("TLS 1.0", SslProtocols.Tls),
        }.Select(async p => (p.Name, p.Protocol, Accepted: await TryProtocolAsync(report.Host, report.Port, p.Protocol, timeout, ct).ConfigureAwait(false))).ToList();

        // ToList has already started all four probes; WhenAll returns results in the array's
        // order, not in order of completion.
        foreach (var r in await Task.WhenAll(tasks).ConfigureAwait(false))
        {
            // The loopback test runs only for rejected protocols, since an accepted one proves
            // local support.
            bool untested = !r.Accepted && !await CanNegotiateLocallyAsync(r.Protocol).ConfigureAwait(false);
            if (untested)
            {
                report.UntestedProtocols.Add(r.Name);
                continue;
            }
            // Only tested protocols get a key, so BuildFindings treats a missing key as "no
            // result", not as rejected.
            report.ProtocolSupport[r.Name] = r.Accepted;
        }
    }

    /// <summary>
    /// True when the local TLS stack can genuinely offer the protocol. Verified by
    /// negotiating with an in-process server on the loopback: a stack that merely
    /// tolerates the requested value but cannot speak it is reported as not negotiable.
    /// </summary>
    private static async Task<bool> CanNegotiateLocallyAsync(SslProtocols protocol)
    {
        await LocalCapabilityLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Both successful and failed outcomes are cached, so each protocol is tested at most
            // once per process.
            if (LocalCapability.TryGetValue(protocol, out bool known)) return known;

            bool ok = false;
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Reloads the self-signed certificate from a PKCS#12 export with password "x", so the
            // server side gets a certificate object loaded together with its private key.
            using var serverCert = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx, "x"), "x", X509KeyStorageFlags.Exportable);

            // Port 0 lets the OS choose a free loopback port, which is then read back from the
            // listener.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

                // The server side must run concurrently with the client handshake below, since
                // each waits for the other's messages.
                var server = Task.Run(async () =>
                {
                    using var accepted = await listener.AcceptTcpClientAsync(cts.Token).ConfigureAwait(false);
                    using var ssl = new SslStream(accepted.GetStream());
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = serverCert,
                        EnabledSslProtocols = protocol,
                    }, cts.Token).ConfigureAwait(false);
                });

                using var client = new TcpClient();
                await client.ConnectAsync(System.Net.IPAddress.Loopback, port, cts.Token).ConfigureAwait(false);
                using var clientSsl = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
                await clientSsl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "localhost",
                    EnabledSslProtocols = protocol,
                }, cts.Token).ConfigureAwait(false);
                // Awaiting the server confirms both sides finished; any exception from either
                // side, including the 5-second timeout, leads to false in the catch.
                await server.ConfigureAwait(false);
                ok = true;
            }
            catch { ok = false; }
            finally { listener.Stop(); }

            LocalCapability[protocol] = ok;
            return ok;
        }
        finally { LocalCapabilityLock.Release(); }
    }

    private static async Task<bool> TryProtocolAsync(string host, int port, SslProtocols protocol, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            // Certificate errors are ignored here because a probe only asks whether the protocol
            // is accepted.
            using var ssl = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = protocol,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    private void BuildFindings(SslAnalysisReport report, List<X509ChainStatus> chainStatuses, bool checkRevocation)
    {
        var cert = report.ServerCertificate!;
        var findings = report.Findings;

        // Certificate-level findings (validity, signature, key strength, SAN) reuse the diagnostics engine.
        findings.AddRange(_certChecks.Analyze(cert, report.ServerChain.Skip(1), checkRevocation: false)
            .Where(f => f.Name is not ("Trust chain" or "Private key" or "Certificate type")));

        findings.Add(report.HostnameMatches
            ? new CheckResult("Hostname match", CheckStatus.Pass, $"The certificate is valid for {report.Host}.")
            : new CheckResult("Hostname match", CheckStatus.Fail, $"The certificate is NOT valid for {report.Host}.", "Issue a certificate whose SAN lists this hostname."));

        if (report.ChainTrusted)
        {
            findings.Add(new CheckResult("Trust chain", CheckStatus.Pass, $"Server chain validates to a trusted root ({report.ServerChain.Count} certificate(s))."));
        }
        else
        {
            // Distinct status names are joined, for example "PartialChain; NotTimeValid";
            // PartialChain alone decides which remediation text is used.
            var reason = chainStatuses.Count > 0 ? string.Join("; ", chainStatuses.Select(s => s.Status.ToString()).Distinct()) : "Chain validation failed.";
            bool incomplete = chainStatuses.Any(s => s.Status == X509ChainStatusFlags.PartialChain);
            findings.Add(new CheckResult("Trust chain", CheckStatus.Fail, reason,
                incomplete ? "The server does not send its intermediate certificate. Configure the server to send the full chain (use Chain Builder to create fullchain.pem)."
                           : "Install the issuing CA as trusted, or replace the certificate with one from a trusted CA."));
        }

        if (checkRevocation) findings.Add(CheckRevocation(cert, report.ServerChain));

        foreach (var name in report.UntestedProtocols)
            findings.Add(new CheckResult($"{name} check", CheckStatus.Info,
                $"{name} could not be tested: Windows on this PC does not allow it, so the result says nothing about the server.",
                "Test the endpoint from another machine or with an external scanner if this protocol matters."));

        // Only TLS 1.0 and 1.1 get pass or fail findings here; TLS 1.2 and 1.3 are handled below.
        foreach (var (proto, ok) in report.ProtocolSupport)
        {
            if (proto is "TLS 1.0" or "TLS 1.1")
                findings.Add(ok
                    ? new CheckResult($"{proto} support", CheckStatus.Fail, $"{proto} is accepted. It is deprecated and insecure.", $"Disable {proto} on the server.")
                    : new CheckResult($"{proto} support", CheckStatus.Pass, $"{proto} is not accepted."));
        }

        // tls13 is false when TLS 1.3 was untested, so a rejected TLS 1.2 still triggers the fail
        // below.
        if (report.ProtocolSupport.TryGetValue("TLS 1.3", out bool tls13))
            findings.Add(tls13
                ? new CheckResult("TLS 1.3 support", CheckStatus.Pass, "TLS 1.3 is supported.")
                : new CheckResult("TLS 1.3 support", CheckStatus.Info, "The server does not offer TLS 1.3.", "Enable TLS 1.3 on the server for better security and speed."));

        if (report.ProtocolSupport.TryGetValue("TLS 1.2", out bool tls12) && !tls12 && !tls13)
            findings.Add(new CheckResult("TLS 1.2 support", CheckStatus.Fail, "Neither TLS 1.2 nor TLS 1.3 is accepted.", "Enable TLS 1.2 or newer."));
    }

    private static CheckResult CheckRevocation(X509Certificate2 cert, IReadOnlyList<X509Certificate2> serverChain)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
            // The issuers the server sent are added to the extra store, so the chain can be built
            // without fetching intermediates.
            foreach (var extra in serverChain.Skip(1)) chain.ChainPolicy.ExtraStore.Add(extra);
            chain.Build(cert);

            // Revoked takes precedence over unknown status. Other chain problems, such as an
            // untrusted root, still give Pass here, because trust is reported as a separate
            // finding.
            if (chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.Revoked))
                return new CheckResult("Revocation (OCSP/CRL)", CheckStatus.Fail, "The certificate has been REVOKED.", "Replace the certificate immediately.");
            if (chain.ChainStatus.Any(s => s.Status is X509ChainStatusFlags.RevocationStatusUnknown or X509ChainStatusFlags.OfflineRevocation))
                return new CheckResult("Revocation (OCSP/CRL)", CheckStatus.Warn, "Revocation status could not be determined (responder unreachable).", "Check outbound access to the CA's OCSP/CRL endpoints.");
            return new CheckResult("Revocation (OCSP/CRL)", CheckStatus.Pass, "The certificate is not revoked.");
        }
        catch (Exception ex)
        {
            // An exception while checking gives a Warn rather than aborting the report.
            return new CheckResult("Revocation (OCSP/CRL)", CheckStatus.Warn, $"Revocation check failed: {ex.Message}");
        }
    }

    private static void Grade(SslAnalysisReport report)
    {
        int score = 100;
        bool hardFail = false;
        foreach (var f in report.Findings)
        {
            if (f.Status == CheckStatus.Fail)
            {
                // Example: TLS 1.0 accepted (-15), one Warn (-5) and no TLS 1.3 (-5) gives 75, a
                // C. A lone "Expires in" validity fail gives 40, which is already an F from the
                // score alone.
                score -= f.Name switch
                {
                    "Validity period" => 60,
                    "Hostname match" => 50,
                    "Revocation (OCSP/CRL)" => 70,
                    "Trust chain" => 35,
                    "Signature algorithm" => 30,
                    "Key strength" => 25,
                    "Subject Alternative Name" => 25,
                    "TLS 1.0 support" or "TLS 1.1 support" => 15,
                    _ => 15,
                };
                // A failed validity check whose detail starts with "Expires in" only costs points;
                // every other failure of validity, hostname, revocation or the handshake forces an F
                // whatever the score.
                if (f.Name is "Validity period" or "Hostname match" or "Revocation (OCSP/CRL)" or "TLS handshake" && !f.Detail.StartsWith("Expires in", StringComparison.Ordinal))
                    hardFail = true;
            }
            else if (f.Status == CheckStatus.Warn)
            {
                score -= 5;
            }
            else if (f.Name == "TLS 1.3 support" && f.Status == CheckStatus.Info)
            {
                score -= 5;
            }
        }
        // Many failures can push the score below zero, so it is clamped to 0–100 before it is
        // stored.
        score = Math.Max(0, Math.Min(100, score));
        report.Score = score;
        // Thresholds are 90/80/70/55 for A/B/C/D; hardFail overrides any score.
        report.Grade = hardFail ? "F" : score >= 90 ? "A" : score >= 80 ? "B" : score >= 70 ? "C" : score >= 55 ? "D" : "F";
    }
}
