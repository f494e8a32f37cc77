namespace CertVault.Core.Services;

/// <summary>
/// Snapshot of the signing environment on this machine.
/// </summary>
public sealed record TokenEnvironment(
	IReadOnlyList<CryptoProviderInfo> Providers,
	IReadOnlyList<string> Readers);
