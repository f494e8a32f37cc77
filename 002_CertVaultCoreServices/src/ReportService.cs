using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertVault.Core.Models;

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

/// <summary>
/// Totals for one inventory run; Expired, Expiring and WithIssues count separate conditions, so one
/// certificate can add to more than one of them.
/// </summary>
public sealed record ReportSummary(
    int Total,
    int Expired,
    int Expiring,
    int WithIssues,
    int WithPrivateKey);

/// <summary>
/// Outcome of a folder scan; the file counts here describe the folder, while Rows holds only the
/// certificates that were read.
/// </summary>
public sealed record FolderScanResult(
    IReadOnlyList<ReportRow> Rows,
    IReadOnlyList<string> Skipped,
    int TotalFiles,
    int CertificateFiles,
    int PfxFiles,
    int CsrFiles,
    IReadOnlyList<string> Duplicates);
