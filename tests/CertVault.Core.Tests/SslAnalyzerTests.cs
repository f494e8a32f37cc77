/*
 * Runs SslAnalysisService against a real TLS server on a loopback port. It checks hostname
 * matching, trust, protocol support, findings, score and grade, then a server it cannot complete a
 * handshake with, and then a closed port. WithServerAsync owns the server: it starts a listener on
 * port 0, runs the accept loop in ServeAsync in the background, and passes the chosen port to the
 * test delegate. In its finally block it cancels, stops the listener and waits for every handshake
 * task, so no server work outlives the test.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class SslAnalyzerTests
{
    [Fact]
    public async Task GradesLocalServerWithSelfSignedLocalhostCertificate()
    {
        using var issued = TestCertificates.SelfSigned("CN=localhost", configure: r =>
        {
            // The SAN names localhost and the EKU OID is the TLS server authentication purpose, so
            // the hostname check passes and only trust fails.
            TestCertificates.AddDnsNames(r, "localhost");
            TestCertificates.AddEku(r, "1.3.6.1.5.5.7.3.1");
        });
        // SslProtocols.None leaves the choice of protocol versions to the operating system.
        await WithServerAsync(issued, SslProtocols.None, async port =>
        {
            var report = await new SslAnalysisService().AnalyzeAsync("localhost", port, TimeSpan.FromSeconds(10), checkRevocation: false);

            Assert.True(report.HostnameMatches);
            Assert.False(report.ChainTrusted);
            Assert.True(report.ProtocolSupport["TLS 1.2"]);
            Assert.Equal(issued.Thumbprint, report.ServerCertificate?.Thumbprint);
            Assert.Equal(CheckStatus.Pass, report.Findings.Single(f => f.Name == "Hostname match").Status);
            Assert.Equal(CheckStatus.Fail, report.Findings.Single(f => f.Name == "Trust chain").Status);
            // With trust failing, the score must stay at or below 65 and the grade at D; a
            // hostname mismatch pushes the grade down to F.
            Assert.InRange(report.Score, 0, 65);
            Assert.Equal("D", report.Grade);

            // The same server by address: the localhost certificate doesn't name it, which forces an F.
            var byAddress = await new SslAnalysisService().AnalyzeAsync("127.0.0.1", port, TimeSpan.FromSeconds(10), checkRevocation: false);
            Assert.False(byAddress.HostnameMatches);
            Assert.Equal(CheckStatus.Fail, byAddress.Findings.Single(f => f.Name == "Hostname match").Status);
            Assert.Equal("F", byAddress.Grade);
        });
    }

    [Fact]
    public async Task ServerWhoseProtocolThisStackRefusesGetsAnFReport()
    {
        using var issued = TestCertificates.SelfSigned("CN=localhost");
#pragma warning disable SYSLIB0039 // TLS 1.1 is what the server is stuck on
        // The server accepts only TLS 1.1, which the client side is expected to refuse. No
        // certificate is captured, and the handshake finding fails.
        await WithServerAsync(issued, SslProtocols.Tls11, async port =>
#pragma warning restore SYSLIB0039
        {
            var report = await new SslAnalysisService().AnalyzeAsync("localhost", port, TimeSpan.FromSeconds(10), checkRevocation: false);

            Assert.Null(report.ServerCertificate);
            Assert.Equal(CheckStatus.Fail, report.Findings.Single(f => f.Name == "TLS handshake").Status);
            Assert.False(report.ProtocolSupport["TLS 1.2"]);
            Assert.Equal("F", report.Grade);
        });
    }

    [Fact]
    public async Task ClosedPortThrowsSocketException()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system choose a free port. Stopping the listener at once leaves a port
        // that is very likely closed when the analyser connects.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        await Assert.ThrowsAnyAsync<SocketException>(() =>
            new SslAnalysisService().AnalyzeAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), checkRevocation: false));
    }

    /// <summary>Serves TLS with the certificate on a free loopback port while the test runs against it.</summary>
    private static async Task WithServerAsync(X509Certificate2 issued, SslProtocols protocols, Func<int, Task> test)
    {
        // Round-tripping through a password-protected PFX gives the server a certificate whose
        // private key comes from a loaded PKCS#12 rather than the ephemeral key made in memory,
        // which SslStream cannot use for a server on Windows.
        using var serverCertificate = X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pfx, "x"), "x");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The token also cancels itself after 60 seconds, which bounds the server loop if a test
        // hangs.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // This task is not awaited here: the accept loop has to run while the test connects to it.
        var server = ServeAsync(listener, serverCertificate, protocols, stop.Token);

        try
        {
            await test(((IPEndPoint)listener.LocalEndpoint).Port);
        }
        finally
        {
            stop.Cancel();
            listener.Stop();
            // The loop ends on cancellation or on the socket error that Stop causes, then waits
            // for any pending handshakes before this returns.
            await server;
        }
    }

    private static async Task ServeAsync(TcpListener listener, X509Certificate2 certificate, SslProtocols protocols, CancellationToken ct)
    {
        var handshakes = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
            // Each connection gets its own handshake task, so the loop goes straight back to
            // accepting the next client.
            handshakes.Add(Task.Run(async () =>
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    try { await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = protocols }, ct); }
                    catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException) { }
                }
            }));
        }
        await Task.WhenAll(handshakes);
    }
}
