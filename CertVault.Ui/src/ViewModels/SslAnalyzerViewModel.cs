/*
 * Runs a TLS analysis of one host and port through SslAnalysisService and turns the returned
 * report into display strings and three observable lists for the view. AnalyzeAsync normalizes the
 * entered host and clears every earlier result. It then awaits the service and hands the report to
 * Show, which fills the grade, the certificate details, the protocol rows, the chain entries and
 * the findings. The report is kept in _report so the copy and save commands can reuse it.
 * CopyReport mixes report values with the display strings Show produced, so its output matches
 * what the view shows. A failure or timeout leaves the fields at their placeholders and changes
 * only the summary and status text.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using CertVault.Core.Services;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

public class SslAnalyzerViewModel : ViewModelBase
{
    private readonly SslAnalysisService _service = new();
    /// <summary>
    /// Last successful report. It is null before the first analysis, while one runs and after one
    /// fails, and the copy and save commands check it before acting.
    /// </summary>
    private SslAnalysisReport? _report;
    private string _host = "example.com";
    private int _port = 443;
    private int _timeoutSeconds = 8;
    private bool _checkRevocation = true;
    private bool _isBusy;
    private bool _hasResult;

    /// <summary>
    /// Placeholder texts shown before the first analysis. AnalyzeAsync puts the certificate fields
    /// back to "-" at the start of each run.
    /// </summary>
    private string _grade = "-";
    private string _gradeSeverity = "Info";
    private string _gradeSummary = "Enter a host name and press Analyze.";
    private string _negotiated = "-";
    private string _subject = "-";
    private string _issuer = "-";
    private string _validity = "-";
    private string _keyInfo = "-";
    private string _san = "-";

    public SslAnalyzerViewModel()
    {
        // Analyze is disabled while IsBusy is true. Save additionally needs at least one chain
        // certificate, since an empty chain leaves nothing to write.
        AnalyzeCommand = new RelayCommand(async _ => await AnalyzeAsync(), _ => !IsBusy);
        CopyReportCommand = new RelayCommand(_ => CopyReport(), _ => _report is not null);
        SaveChainCommand = new RelayCommand(_ => SaveChain(), _ => _report?.ServerChain.Count > 0);
    }

    protected override string ModuleName => "SSL Analyzer";

    /// <summary>Per-protocol support, TLS 1.3 first and then descending.</summary>
    public ObservableCollection<ProtocolRowViewModel> Protocols { get; } = new();

    public ObservableCollection<string> ChainItems { get; } = new();

    public ObservableCollection<CheckItemViewModel> Findings { get; } = new();

    public string Host
    {
        get => _host;
        set => Set(ref _host, value);
    }

    public int Port
    {
        get => _port;
        set => Set(ref _port, value);
    }

    public int TimeoutSeconds
    {
        get => _timeoutSeconds;
        // Values below 2 are raised to 2. Entering 0 stores 2 seconds, so the service never
        // receives a timeout shorter than that.
        set => Set(ref _timeoutSeconds, Math.Max(2, value));
    }

    public bool CheckRevocation
    {
        get => _checkRevocation;
        set => Set(ref _checkRevocation, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => Set(ref _isBusy, value);
    }

    public bool HasResult
    {
        get => _hasResult;
        set => Set(ref _hasResult, value);
    }

    public string Grade
    {
        get => _grade;
        set => Set(ref _grade, value);
    }

    public string Severity
    {
        get => _gradeSeverity;
        set => Set(ref _gradeSeverity, value);
    }

    public string GradeSummary
    {
        get => _gradeSummary;
        set => Set(ref _gradeSummary, value);
    }

    public string Negotiated
    {
        get => _negotiated;
        set => Set(ref _negotiated, value);
    }

    public string CertificateSubject
    {
        get => _subject;
        set => Set(ref _subject, value);
    }

    public string CertificateIssuer
    {
        get => _issuer;
        set => Set(ref _issuer, value);
    }

    public string Validity
    {
        get => _validity;
        set => Set(ref _validity, value);
    }

    public string KeyInfo
    {
        get => _keyInfo;
        set => Set(ref _keyInfo, value);
    }

    public string SubjectAlternativeNames
    {
        get => _san;
        set => Set(ref _san, value);
    }

    public System.Windows.Input.ICommand AnalyzeCommand { get; }
    public System.Windows.Input.ICommand CopyReportCommand { get; }
    public System.Windows.Input.ICommand SaveChainCommand { get; }

    private async Task AnalyzeAsync()
    {
        // The host is normalized before the empty check, so input such as "  /  " trims down to an
        // empty string and is rejected here.
        var host = NormalizeHost(Host);
        if (string.IsNullOrWhiteSpace(host))
        {
            Status = "Host is required.";
            return;
        }

        IsBusy = true;
        HasResult = false;
        // The previous report and its certificate details are dropped before the call, so the copy
        // and save commands never act on a result for another host.
        _report = null;
        Negotiated = CertificateSubject = CertificateIssuer = Validity = KeyInfo = SubjectAlternativeNames = "-";
        Protocols.Clear();
        ChainItems.Clear();
        Findings.Clear();
        GradeSummary = "Analyzing " + host + "...";
        Status = $"Analyzing {host}:{Port}...";

        try
        {
            var report = await _service.AnalyzeAsync(
                host, Port, TimeSpan.FromSeconds(TimeoutSeconds), CheckRevocation);

            _report = report;
            Show(report);
            Status = $"Analysis of {host}:{Port} completed. Grade {report.Grade}.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation coming out of the service is reported as a timeout, and the message
            // quotes the configured TimeoutSeconds.
            GradeSummary = "The endpoint did not answer in time.";
            Status = $"SSL analysis of {host}:{Port} failed: timed out after {TimeoutSeconds}s.";
        }
        catch (Exception ex) when (ex is SocketException or AuthenticationException or IOException or ArgumentException)
        {
            // The inner exception's message is shown when there is one, otherwise the outer
            // exception's own message.
            var reason = ex.InnerException?.Message ?? ex.Message;
            GradeSummary = "Could not complete the TLS handshake.";
            Status = $"SSL analysis of {host}:{Port} failed: {reason}";
        }
        finally
        {
            // Runs after success and after both handled failures, so Analyze is re-enabled in each
            // of those cases.
            IsBusy = false;
        }
    }

    private void Show(SslAnalysisReport r)
    {
        Grade = r.Grade;
        // Grades "A" and "B" map to Pass and "C" and "D" map to Warn. Any other grade string,
        // including an unexpected one, maps to Fail.
        Severity = r.Grade is "A" or "B" ? "Pass" : r.Grade is "C" or "D" ? "Warn" : "Fail";

        // These counts cover all findings in the report, whatever their order in the Findings
        // list.
        var problems = r.Findings.Count(f => f.Status == CheckStatus.Fail);
        var warnings = r.Findings.Count(f => f.Status == CheckStatus.Warn);
        GradeSummary = $"Score {r.Score}/100  |  {problems} problem(s), {warnings} warning(s)";

        Negotiated = r.NegotiatedProtocol + " / " + r.CipherSuite;

        var cert = r.ServerCertificate;
        if (cert is not null)
        {
            CertificateSubject = cert.Subject;
            CertificateIssuer = cert.Issuer;
            // A negative DaysToExpiry is shown as a positive age. For example, -5 becomes "expired
            // 5 days ago" and 12 becomes "12 days left".
            Validity = $"{cert.NotBefore:d} to {cert.NotAfter:d}  ({(r.DaysToExpiry >= 0 ? $"{r.DaysToExpiry} days left" : $"expired {-r.DaysToExpiry} days ago")})";

            // ECDSA is probed only when there is no RSA key. If neither key type is found, the
            // public key OID's friendly name is shown instead. Both key objects are disposed at
            // the end of the block.
            using var rsa = cert.GetRSAPublicKey();
            using var ecdsa = rsa is null ? cert.GetECDsaPublicKey() : null;
            KeyInfo = (rsa is not null ? $"RSA {rsa.KeySize}" : ecdsa is not null ? $"ECDSA {ecdsa.KeySize}" : cert.PublicKey.Oid.FriendlyName)
                      + "  |  " + cert.SignatureAlgorithm.FriendlyName;

            var san = cert.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension>().FirstOrDefault();
            // Only DNS names are listed. A missing extension, or one with no DNS entries, gives
            // "(none)".
            var names = san?.EnumerateDnsNames().ToList() ?? [];
            SubjectAlternativeNames = names.Count == 0 ? "(none)" : string.Join(", ", names);
        }

        // Names are sorted as strings in descending order, so "TLS 1.3" comes before "TLS 1.2" and
        // "TLS 1.2" before "TLS 1.0".
        foreach (var (name, supported) in r.ProtocolSupport.OrderByDescending(p => p.Key))
        {
            // Row severity works as follows. TLS 1.0 or 1.1 is Fail when accepted and Pass when
            // refused. Any other supported protocol is Pass. TLS 1.3 missing is Info, and any
            // other missing protocol, such as TLS 1.2, is Fail.
            var deprecated = name is "TLS 1.0" or "TLS 1.1";
            Protocols.Add(new ProtocolRowViewModel
            {
                Name = name,
                Text = supported ? "Supported" : deprecated ? "Not accepted" : "Not offered",
                // TLS 1.3 not being offered is a server configuration choice,
                // not automatically a problem. The legacy protocols are the
                // opposite: being accepted is the finding.
                Severity = deprecated ? supported ? "Fail" : "Pass" : supported ? "Pass" : name == "TLS 1.3" ? "Info" : "Fail"
            });
        }
        // Untested protocols are appended after all tested rows and are always marked Info.
        foreach (var name in r.UntestedProtocols)
        {
            Protocols.Add(new ProtocolRowViewModel { Name = name, Text = "Not testable here", Severity = "Info" });
        }

        foreach (var (c, i) in r.ServerChain.Select((c, i) => (c, i)))
        {
            // The first certificate is treated as the server's. Any later one whose subject equals
            // its issuer, ignoring case, is labeled Root, and the rest are labeled Intermediate.
            var role = i == 0 ? "Server" : string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase) ? "Root" : "Intermediate";
            ChainItems.Add($"{role}: {c.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)}  (expires {c.NotAfter:d})");
        }

        // Findings are sorted by the numeric value of CheckStatus, highest first.
        foreach (var finding in r.Findings.OrderByDescending(f => f.Status))
        {
            Findings.Add(CheckItemViewModel.From(finding));
        }

        // HasResult becomes true only after every field and list has been filled.
        HasResult = true;
    }

    private static string NormalizeHost(string input)
    {
        var value = (input ?? string.Empty).Trim();
        // Accept a pasted URL as well as a bare host name.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            return uri.Host;
        }
        // Input that is not an absolute URL keeps its text minus trailing slashes, so
        // "example.com/" becomes "example.com".
        return value.TrimEnd('/');
    }

    private void CopyReport()
    {
        if (_report is null)
        {
            return;
        }

        // The certificate lines reuse the display strings from Show, and the protocol lines come
        // from the visible rows, including untested ones. Findings are written in report order,
        // not in the sorted order of the Findings list.
        var r = _report;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("SSL Analysis Report - Quaneren CertVault");
        sb.AppendLine($"Endpoint: {r.Host}:{r.Port}");
        sb.AppendLine($"Grade: {r.Grade} (score {r.Score}/100)");
        sb.AppendLine($"Negotiated: {r.NegotiatedProtocol} / {r.CipherSuite}");
        sb.AppendLine($"Subject: {CertificateSubject}");
        sb.AppendLine($"Issuer: {CertificateIssuer}");
        sb.AppendLine($"Validity: {Validity}");
        sb.AppendLine($"Key: {KeyInfo}");
        sb.AppendLine($"SAN: {SubjectAlternativeNames}");
        sb.AppendLine();
        sb.AppendLine("Protocols:");
        foreach (var p in Protocols)
        {
            sb.AppendLine($"  {p.Name}: {p.Text}");
        }
        sb.AppendLine();
        sb.AppendLine("Findings:");
        foreach (var f in r.Findings)
        {
            // The remediation text is appended only when it is non-empty.
            sb.AppendLine($"  [{f.Status}] {f.Name}: {f.Detail}" + (string.IsNullOrEmpty(f.Remediation) ? "" : " Fix: " + f.Remediation));
        }

        System.Windows.Clipboard.SetText(sb.ToString());
        Status = "SSL report copied.";
    }

    private void SaveChain()
    {
        // This guard repeats the command's enable condition, so a direct call with no chain does
        // nothing.
        if (_report is null || _report.ServerChain.Count == 0)
        {
            return;
        }

        // The suggested file name comes from the analyzed host, for example
        // "example.com-chain.pem".
        var dialog = new SaveFileDialog { Filter = "PEM (*.pem)|*.pem", FileName = _report.Host + "-chain.pem" };
        // ShowDialog returns a nullable bool, and both false and null count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The whole chain is written to one PEM file, in ServerChain order with the server
            // certificate first.
            File.WriteAllText(dialog.FileName, CertificateConverterService.ToPem(_report.ServerChain));
            Status = $"Saved {_report.ServerChain.Count} certificate(s) to {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Save failed: " + ex.Message;
        }
    }
}
