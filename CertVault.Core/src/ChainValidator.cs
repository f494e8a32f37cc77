/*
 * Holds the outcome of a certificate chain validation: an overall flag, error texts and
 * per-element details, with arrays and strings defaulting to empty rather than null.
 */
namespace CertVault.Core.Services;

public class ChainValidationResult {
	public bool IsValid { get; set; }

	public string[] Errors { get; set; } = new string[0];

	public ChainElementResult[] ChainElements { get; set; } = new ChainElementResult[0];
}

public class ChainElementResult {
	public byte[] PublicCertRaw { get; set; } = new byte[0];

	public string Subject { get; set; } = string.Empty;

	public string Issuer { get; set; } = string.Empty;

	public string Thumbprint { get; set; } = string.Empty;

	public string[] StatusMessages { get; set; } = new string[0];
}
