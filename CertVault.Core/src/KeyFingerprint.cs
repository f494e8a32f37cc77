namespace CertVault.Core.Services;

/// <summary>Describes a key by kind, algorithm and SHA-256 fingerprint.</summary>
public sealed record KeyFingerprint(
	string Kind,
	string Algorithm,
	string Sha256,
	string Description);
