namespace CertVault.Core.Services;

/// <summary>
/// The facts DscService reads off one Digital Signature Certificate, copied so the certificate
/// itself can be disposed.
/// </summary>
public sealed record DscCertificateInfo(
	string Thumbprint,
	string SubjectCommonName,
	string SubjectOrganization,
	string Email,
	string IssuerName,
	string IssuerCommonName,
	DateTime NotBefore,
	DateTime NotAfter,
	int DaysLeft,
	string KeyProvider,
	bool OnHardwareToken,
	bool HasPrivateKey,
	bool IsIndianCa,
	string Purposes,
	string PolicyOids)
{
	public string HolderName => SubjectCommonName;

	public string Organization => SubjectOrganization;

	public string Storage => !HasPrivateKey ? "No private key" : OnHardwareToken ? "Hardware token" : "Software";

	/// <summary>
	/// The same thresholds as DscService.Evaluate: below 0 is Expired, 0 to 30 inclusive is Expiring.
	/// </summary>
	public string State => DaysLeft < 0 ? "Expired" : DaysLeft <= 30 ? "Expiring" : "Valid";
}
