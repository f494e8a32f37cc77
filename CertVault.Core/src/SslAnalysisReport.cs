/*
 * Holds one host and port's negotiated protocol, cipher, certificate chain, per-protocol support
 * flags, findings, score and grade in settable properties; collections are get-only, so callers
 * fill them in place.
 */
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public sealed class SslAnalysisReport
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// Text fields start as "-" rather than empty until a value is assigned.
    /// </summary>
    public string NegotiatedProtocol { get; set; } = "-";
    public string CipherSuite { get; set; } = "-";
    public bool HostnameMatches { get; set; }
    public bool ChainTrusted { get; set; }
    public X509Certificate2? ServerCertificate { get; set; }
    public List<X509Certificate2> ServerChain { get; } = new();
    public Dictionary<string, bool> ProtocolSupport { get; } = new();
    public List<string> UntestedProtocols { get; } = new();
    public List<CheckResult> Findings { get; } = new();
    public int Score { get; set; }
    public string Grade { get; set; } = "-";
    public int DaysToExpiry { get; set; }
}
