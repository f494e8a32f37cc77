/*
 * Declares a cancellable asynchronous contract that validates a certificate's chain and returns a
 * ChainValidationResult.
 */
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public enum RevocationMode
{
    Offline,
    Online,
    NoCheck
}

public interface ICertificateValidator
{
    /// <summary>
    /// Revocation checking defaults to Online; the caller can pass Offline or NoCheck instead.
    /// </summary>
    Task<ChainValidationResult> ValidateAsync(
        X509Certificate2 certificate,
        RevocationMode revocationMode = RevocationMode.Online,
        CancellationToken cancellationToken = default);
}
