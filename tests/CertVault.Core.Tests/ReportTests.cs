/*
 * Covers ReportService in three ways: scanning a folder into counts, rows, skipped names and
 * duplicates; turning certificates into rows with a state and issue text; and writing rows to CSV
 * and HTML. Certificate lifetimes are relative to the time the tests run, so the expected states
 * hold on any day.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class ReportTests
{
    private readonly ReportService _service = new();

    [Fact]
    public void ScanFolderCountsFilesDuplicatesAndUnreadable()
    {
        using var folder = new TempFolder();
        var ca = TestCertificates.Ca("CN=Scan CA");
        var leaf = TestCertificates.Issue(ca, "CN=scan.example");
        // The bundle yields two rows and leaf.der repeats the leaf, which makes the three rows and
        // the one duplicate subject the assertions expect.
        folder.Write("bundle.pem", CertificateConverterService.ToPem([leaf, ca]));
        folder.Write("leaf.der", leaf.Export(X509ContentType.Cert));
        folder.Write("broken.cer", "not a certificate");
        folder.Write("request.csr", "-----BEGIN CERTIFICATE REQUEST-----");
        folder.Write("readme.txt", "notes");
        Directory.CreateDirectory(Path.Combine(folder.Path, "sub"));
        folder.Write(Path.Combine("sub", "deep.cer"), TestCertificates.SelfSigned("CN=deep.example").ExportCertificatePem());

        // The assertions expect five top-level files: three counted as certificate files,
        // including broken.cer, which ends up in Skipped; the CSR counted with no row; and
        // readme.txt counted only in the total.
        var scan = _service.ScanFolder(folder.Path, recurse: false);

        Assert.Equal(5, scan.TotalFiles);
        Assert.Equal(3, scan.CertificateFiles);
        Assert.Equal(1, scan.CsrFiles);
        Assert.Equal(0, scan.PfxFiles);
        Assert.Equal(3, scan.Rows.Count);
        Assert.Equal(["broken.cer"], scan.Skipped);
        // Only the first 28 characters are compared, which is exactly "CN=scan.example appears in:
        // ", so the file list that follows is not pinned.
        Assert.Equal("CN=scan.example appears in: ", Assert.Single(scan.Duplicates)[..28]);
        Assert.DoesNotContain(scan.Rows, r => r.Subject == "CN=deep.example");

        var deep = _service.ScanFolder(folder.Path, recurse: true);
        Assert.Equal(6, deep.TotalFiles);
        Assert.Contains(deep.Rows, r => r.Subject == "CN=deep.example");

        var summary = ReportService.Summarize(scan.Rows.ToList());
        // No row is expired or close to expiry, because the certificates last 90 and 3650 days,
        // and exactly one row carries issues.
        Assert.Equal((3, 0, 0, 1), (summary.Total, summary.Expired, summary.Expiring, summary.WithIssues));
        Assert.Throws<DirectoryNotFoundException>(() => _service.ScanFolder(Path.Combine(folder.Path, "missing"), false));
    }

    [Fact]
    public void FromCertificatesGivesStatesAndIssues()
    {
        // With days -2 the certificate expired two days ago. The 10-day leaf is expected to count
        // as Expiring and the 200-day one as Valid.
        var expired = TestCertificates.SelfSigned("CN=expired.example", days: -2);
        var expiring = TestCertificates.Ca("CN=Expiring CA");
        var expiringLeaf = TestCertificates.Issue(expiring, "CN=expiring.example", days: 10);
        var weak = TestCertificates.Issue(expiring, "CN=weak.example", RSA.Create(1024), days: 200);

        // The input order is weak, expired, expiring, and the rows are expected back in a
        // different order.
        var rows = _service.FromCertificates([weak, expired, expiringLeaf], "test");

        Assert.Equal(["CN=expired.example", "CN=expiring.example", "CN=weak.example"], rows.Select(r => r.Subject));
        Assert.Equal(["Expired", "Expiring", "Valid"], rows.Select(r => r.State));
        Assert.Equal("Expired; Self-signed", rows[0].Issues);
        Assert.Equal("", rows[1].Issues);
        // A 1024-bit RSA key is flagged as an issue but leaves the state at Valid.
        Assert.Equal("Weak RSA key", rows[2].Issues);
        Assert.Equal("RSA 1024", rows[2].KeyInfo);
    }

    [Fact]
    public void CsvNeutralisesFormulasAndHtmlEncodes()
    {
        // The source starts with '=' and the subject holds quotes and tags, so one row tests
        // formula neutralising, CSV quoting and HTML encoding together.
        var row = new ReportRow("=cmd|' /C calc'!A0", "CN=\"Quoted\", O=<b>Org</b>", "CN=Issuer", "AB", DateTime.Today, DateTime.Today, 0,
            "Expiring", "RSA 2048", "sha256RSA", false, "");

        var csv = ReportService.BuildCsv([row]).Split(Environment.NewLine);
        Assert.StartsWith("Source,Subject,Issuer", csv[0]);
        // The leading '=' gets a single-quote prefix so spreadsheets do not run the cell as a
        // formula, and embedded quotes are doubled inside the quoted field.
        Assert.StartsWith("\"'=cmd|' /C calc'!A0\",\"CN=\"\"Quoted\"\", O=<b>Org</b>\"", csv[1]);

        // The title is HTML-encoded as well, so both the title and the subject must show escaped
        // angle brackets.
        var html = ReportService.BuildHtml([row], "<Inventory>");
        Assert.Contains("<title>&lt;Inventory&gt;</title>", html);
        Assert.Contains("&lt;b&gt;Org&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>Org", html);
    }
}
