namespace CertVault.Core.Services;

/// <summary>
/// A registered cryptographic provider, flagged when its name marks it as USB token or smart card
/// middleware.
/// </summary>
public sealed record CryptoProviderInfo(string Name, bool IsTokenMiddleware);
