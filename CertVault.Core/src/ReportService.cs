/*
 * Turns X.509 certificates from a certificate store, a list or a folder of files into flat report
 * rows, then renders those rows as a summary, CSV text or a standalone HTML page. ToRow is the
 * single place where expiry state, key description and issue flags are worked out, and
 * FromCertificates, FromStore and FromFolder all go through it. Summarize, BuildHtml and the CSS
 * classes depend on the exact State strings "Expired", "Expiring" and "Valid" that ToRow produces.
 * ScanFolder adds file counts and cross-file duplicate detection on top of FromFolder.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CertVault.Core.Services;

public sealed record ReportRow(
    string Source,
    string Subject,
    string Issuer,
    string Thumbprint,
    DateTime NotBefore,
    DateTime NotAfter,
    int DaysLeft,
    string State,
    string KeyInfo,
    string SignatureAlgorithm,
    bool HasPrivateKey,
    string Issues);

public sealed record ReportSummary(
    int Total,
    int Expired,
    int Expiring,
    int WithIssues,
    int WithPrivateKey);

public sealed record FolderScanResult(
    IReadOnlyList<ReportRow> Rows,
    IReadOnlyList<string> Skipped,
    int TotalFiles,
    int CertificateFiles,
    int PfxFiles,
    int CsrFiles,
    IReadOnlyList<string> Duplicates);

public class ReportService
{
    /// <summary>
    /// Only files with these extensions are passed to the loader, matched case-insensitively. CSR
    /// extensions are not in this list, so CSR files are counted by ScanFolder but never loaded.
    /// </summary>
    private static readonly string[] CertificateExtensions = { ".cer", ".crt", ".pem", ".der", ".pfx", ".p12", ".p7b" };
    public static IReadOnlyList<string> SupportedFileExtensions => CertificateExtensions;
    private static readonly string[] CsrExtensions = { ".csr", ".req" };

    public FolderScanResult ScanFolder(string folder, bool recurse)
    {
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"Folder not found: {folder}");

        // The file list is enumerated here for the counts, and FromFolder enumerates it again on
        // its own, so the totals and the rows come from two separate directory walks.
        var all = Directory.EnumerateFiles(folder, "*", recurse
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly).ToList();

        var certRows = FromFolder(folder, recurse, out var skipped);

        // A thumbprint counts as a duplicate only when it shows up under two or more different
        // sources. The same certificate listed twice inside one file is not reported.
        var duplicates = certRows
            .GroupBy(r => r.Thumbprint)
            .Where(g => g.Select(r => r.Source).Distinct().Count() > 1)
            .Select(g => $"{g.First().Subject} appears in: {string.Join(", ", g.Select(r => r.Source).Distinct())}")
            .ToList();

        static bool HasExtension(string f, string[] exts) =>
            exts.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase);

        return new FolderScanResult(
            certRows,
            skipped,
            all.Count,
            all.Count(f => HasExtension(f, CertificateExtensions)),
            all.Count(f => HasExtension(f, new[] { ".pfx", ".p12" })),
            all.Count(f => HasExtension(f, CsrExtensions)),
            duplicates);
    }

    /// <summary>
    /// WithIssues includes every expired row, because ToRow always adds "Expired" to Issues when
    /// the state is expired.
    /// </summary>
    public static ReportSummary Summarize(IReadOnlyCollection<ReportRow> rows) => new(
        rows.Count,
        rows.Count(r => r.State == "Expired"),
        rows.Count(r => r.State == "Expiring"),
        rows.Count(r => r.Issues.Length > 0),
        rows.Count(r => r.HasPrivateKey));

    public static string BuildCsv(IEnumerable<ReportRow> rows)
    {
        var sb = new StringBuilder();
        // The header has twelve columns, and each one matches a field in the row array below, in
        // the same order.
        sb.AppendLine("Source,Subject,Issuer,Thumbprint,NotBefore,NotAfter,DaysLeft,State,Key,SignatureAlgorithm,HasPrivateKey,Issues");
        foreach (var r in rows)
        {
            // Every field goes through Csv, so every field ends up quoted. Dates use the invariant
            // yyyy-MM-dd format so the output does not depend on the machine's culture.
            sb.AppendLine(string.Join(",", new[]
            {
                Csv(r.Source), Csv(r.Subject), Csv(r.Issuer), Csv(r.Thumbprint),
                Csv(r.NotBefore.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Csv(r.NotAfter.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Csv(r.DaysLeft.ToString(CultureInfo.InvariantCulture)),
                Csv(r.State), Csv(r.KeyInfo), Csv(r.SignatureAlgorithm),
                Csv(r.HasPrivateKey ? "Yes" : "No"), Csv(r.Issues)
            }));
        }
        return sb.ToString();
    }

    public static string BuildHtml(IReadOnlyList<ReportRow> rows, string title)
    {
        var s = Summarize(rows);
        // Every value that comes from a certificate or from the caller is HTML-encoded, and null
        // becomes empty text.
        static string E(string? v) => WebUtility.HtmlEncode(v ?? string.Empty);
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{E(title)}</title>");
        sb.AppendLine("<style>" +
            "body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#1b1f29}" +
            "h1{margin:0 0 4px}.muted{color:#5b6577;font-size:13px}" +
            ".cards{display:flex;gap:12px;margin:20px 0}.card{border:1px solid #e4e8ef;border-radius:10px;padding:12px 18px}" +
            ".card b{display:block;font-size:24px}" +
            "table{border-collapse:collapse;width:100%;font-size:13px}" +
            "th,td{border-bottom:1px solid #e4e8ef;padding:8px;text-align:left;vertical-align:top}" +
            "th{background:#f3f5f9}.Expired{color:#d13438;font-weight:600}.Expiring{color:#c27803;font-weight:600}" +
            ".Valid{color:#168a3c}.mono{font-family:Consolas,monospace;word-break:break-all}" +
            "</style></head><body>");
        sb.AppendLine($"<h1>{E(title)}</h1>");
        sb.AppendLine($"<div class=\"muted\">Generated {E(DateTime.Now.ToString("f", CultureInfo.InvariantCulture))} by Quaneren CertVault</div>");
        sb.AppendLine("<div class=\"cards\">" +
            $"<div class=\"card\"><b>{s.Total}</b>Certificates</div>" +
            $"<div class=\"card\"><b>{s.Expired}</b>Expired</div>" +
            $"<div class=\"card\"><b>{s.Expiring}</b>Expiring in 30 days</div>" +
            $"<div class=\"card\"><b>{s.WithIssues}</b>With issues</div></div>");
        sb.AppendLine("<table><thead><tr><th>Subject</th><th>Issuer</th><th>Expires</th><th>State</th>" +
            "<th>Key</th><th>Issues</th><th>Thumbprint</th><th>Source</th></tr></thead><tbody>");
        foreach (var r in rows)
        {
            sb.AppendLine($"<tr>" +
                $"<td>{E(r.Subject)}</td><td>{E(r.Issuer)}</td>" +
                $"<td>{E(r.NotAfter.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))} ({r.DaysLeft} d)</td>" +
                $"<td class=\"{E(r.State)}\">{E(r.State)}</td>" +
                $"<td>{E(r.KeyInfo)}<br><span class=\"muted\">{E(r.SignatureAlgorithm)}</span></td>" +
                $"<td>{E(r.Issues)}</td><td class=\"mono\">{E(r.Thumbprint)}</td><td>{E(r.Source)}</td></tr>");
        }
        sb.AppendLine("</tbody></table></body></html>");
        return sb.ToString();
    }

    public IReadOnlyList<ReportRow> FromCertificates(IEnumerable<X509Certificate2> certificates, string source)
    {
        // Capturing one instant means every row in a call is measured against the same time. Rows
        // are then ordered by NotAfter, so the soonest expiry comes first.
        var now = DateTime.Now;
        return certificates.Select(c => ToRow(c, source, now)).OrderBy(r => r.NotAfter).ToList();
    }

    public IReadOnlyList<ReportRow> FromStore(StoreLocation location, StoreName name)
    {
        using var store = new X509Store(name, location);
        // OpenExistingOnly makes this call fail if the store does not exist, rather than creating
        // it.
        store.Open(OpenFlags.OpenExistingOnly);
        var certs = store.Certificates.Cast<X509Certificate2>().ToList();
        try
        {
            return FromCertificates(certs, $"{location}\\{name}");
        }
        finally
        {
            // The rows hold only strings and values copied out earlier, so disposing the
            // certificates afterwards does not affect the returned list.
            foreach (var c in certs) c.Dispose();
        }
    }

    public IReadOnlyList<ReportRow> FromFolder(string folder, bool recurse, out IReadOnlyList<string> skipped)
    {
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"Folder not found: {folder}");

        var skippedList = new List<string>();
        var rows = new List<ReportRow>();
        var converter = new CertificateConverterService();

        var search = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(folder, "*", search)
            .Where(f => CertificateExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
        {
            try
            {
                var loaded = converter.Load(file).Certificates.Cast<X509Certificate2>().ToList();
                // The source is the path relative to the scanned folder, for example "sub\a.pem".
                rows.AddRange(FromCertificates(loaded, Path.GetRelativePath(folder, file)));
                foreach (var c in loaded) c.Dispose();
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException
                or ArgumentException or FormatException or InvalidOperationException)
            {
                // Only the file name is recorded, not its relative path. Exceptions of any type
                // not listed above propagate to the caller.
                skippedList.Add(Path.GetFileName(file));
            }
        }

        skipped = skippedList;
        // This sorts again because FromCertificates orders rows only within one file.
        return rows.OrderBy(r => r.NotAfter).ToList();
    }

    private static ReportRow ToRow(X509Certificate2 c, string source, DateTime now)
    {
        // Floor rounds toward the past. For example, 36 hours left gives 1.5, which becomes 1. An
        // expiry 12 hours ago gives -0.5, which becomes -1 and makes the certificate "Expired".
        // Zero through 30 days left counts as "Expiring", and 31 or more counts as "Valid".
        var daysLeft = (int)Math.Floor((c.NotAfter - now).TotalDays);
        var state = daysLeft < 0 ? "Expired" : daysLeft <= 30 ? "Expiring" : "Valid";

        string keyInfo;
        var issues = new List<string>();
        // The ECDSA key is requested only when there is no RSA key, and both keys are disposed
        // when the block ends.
        using (var rsa = c.GetRSAPublicKey())
        using (var ecdsa = rsa == null ? c.GetECDsaPublicKey() : null)
        {
            if (rsa != null)
            {
                keyInfo = $"RSA {rsa.KeySize}";
                // For example, a 1024-bit RSA key is flagged. A 256-bit ECDSA key, as with P-256,
                // passes the check below.
                if (rsa.KeySize < 2048) issues.Add("Weak RSA key");
            }
            else if (ecdsa != null)
            {
                keyInfo = $"ECDSA {ecdsa.KeySize}";
                if (ecdsa.KeySize < 256) issues.Add("Weak ECDSA curve");
            }
            else
            {
                // Keys that are neither RSA nor ECDSA are described only by their algorithm name
                // and get no strength check.
                keyInfo = c.PublicKey.Oid.FriendlyName ?? "Unknown";
            }
        }

        var sigAlg = c.SignatureAlgorithm.FriendlyName ?? c.SignatureAlgorithm.Value ?? "Unknown";
        // This is a substring test on the friendly name, so a name such as "sha1RSA" is flagged.
        // When only the dotted OID value is available, it never matches.
        if (sigAlg.Contains("sha1", StringComparison.OrdinalIgnoreCase) ||
            sigAlg.Contains("md5", StringComparison.OrdinalIgnoreCase))
            issues.Add("Weak signature algorithm");
        if (state == "Expired") issues.Add("Expired");
        // Self-signed is decided by comparing the subject and issuer text only. No signature is
        // verified.
        if (string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase)) issues.Add("Self-signed");

        return new ReportRow(source, c.Subject, c.Issuer, c.Thumbprint, c.NotBefore, c.NotAfter,
            daysLeft, state, keyInfo, sigAlg, c.HasPrivateKey, string.Join("; ", issues));
    }

    public static string Csv(string value)
    {
        // Null input becomes an empty quoted field.
        var v = value ?? string.Empty;
        // Neutralise spreadsheet formula injection: a field starting with =,+,-,@ (or a
        // tab/CR) is executed by Excel/Sheets as a formula when the CSV is double-clicked. A plain
        // signed whole number, such as the days left of an expired certificate, stays a number.
        if (v.Length > 0 && v[0] is '=' or '+' or '-' or '@' or '\t' or '\r'
            && !int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
            v = "'" + v;
        // Embedded quotes are doubled, so a"b becomes "a""b". A leading "-5" stays as it is, while
        // "-abc" becomes "'-abc" before quoting.
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }
}
