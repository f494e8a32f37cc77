/*
 * Plain mutable data holder for one certificate's fields and derived assessments, with no behavior
 * of its own; whatever fills it sets each property directly.
 */
using System;

namespace CertVault.Ui.ViewModels;

public class CertificateDetail
{
    /// <summary>
    /// String properties start as empty strings rather than null, so bindings show blank text until
    /// populated.
    /// </summary>
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public string SignatureAlgorithm { get; set; } = string.Empty;
    public string PublicKeyAlgorithm { get; set; } = string.Empty;
    public bool HasPrivateKey { get; set; }
    /// <summary>
    /// Nullable, so a size that was never set stays null rather than reading as zero.
    /// </summary>
    public int? PublicKeySize { get; set; }
    public string EnhancedKeyUsages { get; set; } = string.Empty;
    public string KeyUsages { get; set; } = string.Empty;
    public string SubjectAlternativeNames { get; set; } = string.Empty;
    public string AuthorityInfoAccess { get; set; } = string.Empty;
    public string CrlDistributionPoints { get; set; } = string.Empty;
    public bool IsSslCertificate { get; set; }
    public bool IsCodeSigningCertificate { get; set; }
    public bool IsEmailProtectionCertificate { get; set; }
    public bool IsEncryptionCertificate { get; set; }
    public string FriendlyName { get; set; } = string.Empty;
    /// <summary>
    /// PrimaryPurpose, PurposeConfidenceLabel, RiskLevel, WarningSummary and EnforcementPolicy have
    /// non-empty defaults, so an unpopulated object still reads as General, Low, Info, no issues
    /// and Not specified.
    /// </summary>
    public string PrimaryPurpose { get; set; } = "General";
    public string PurposeSummary { get; set; } = string.Empty;
    public string PurposeDetectionDetails { get; set; } = string.Empty;
    public int PurposeConfidenceScore { get; set; }
    public string PurposeConfidenceLabel { get; set; } = "Low";
    /// <summary>
    /// DaysToExpiry, IsExpired and IsNotYetValid are independent settable values; nothing here
    /// keeps them consistent with NotBefore and NotAfter.
    /// </summary>
    public int DaysToExpiry { get; set; }
    public bool IsExpired { get; set; }
    public bool IsNotYetValid { get; set; }
    public string RiskLevel { get; set; } = "Info";
    public string WarningSummary { get; set; } = "No common issues detected";
    public string EnforcementPolicy { get; set; } = "Not specified";
    public string EnhancedKeyUsagesOids { get; set; } = string.Empty;
    public string CertificatePolicies { get; set; } = string.Empty;
    public bool IsSmimeCapable { get; set; }
    public bool IsCspmCapable { get; set; }
    public string SubjectHistory { get; set; } = string.Empty;
    public string IssuerHistory { get; set; } = string.Empty;
    public string StoreCompatibility { get; set; } = string.Empty;
}
