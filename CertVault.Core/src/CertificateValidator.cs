/*
 * Builds an X509 chain for one certificate under a chosen revocation mode and reduces the outcome
 * to a ChainValidationResult. The result holds the build's pass or fail, the trimmed chain-level
 * status messages, and each chain element as DER bytes with its names and messages. The blocking
 * build runs on the thread pool, so a cancellation token can end the wait early.
 */
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

/// <summary>Builds the chain the same way a TLS client would.</summary>
public class CertificateValidator : ICertificateValidator
{
    public async Task<ChainValidationResult> ValidateAsync(
        X509Certificate2 certificate,
        RevocationMode revocationMode = RevocationMode.Online,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var chain = new X509Chain();
        // Any enum value other than Online or Offline falls through to NoCheck, so revocation is
        // skipped for it.
        chain.ChainPolicy.RevocationMode = revocationMode switch
        {
            RevocationMode.Online => X509RevocationMode.Online,
            RevocationMode.Offline => X509RevocationMode.Offline,
            _ => X509RevocationMode.NoCheck
        };
        // EntireChain checks revocation for every element, including the root, not just the leaf.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        // NoFlag suppresses no status, so any chain problem makes Build return false and IsValid
        // false.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

        try
        {
            // X509Chain.Build() takes no CancellationToken, so run it off-thread
            // and let the caller stop waiting for it.
            var buildTask = Task.Run(() => chain.Build(certificate), CancellationToken.None);
            // The delay task never completes on its own and finishes only when the token is
            // cancelled, so WhenAny returns something other than buildTask only on cancellation.
            if (await Task.WhenAny(buildTask, Task.Delay(Timeout.Infinite, cancellationToken))
                .ConfigureAwait(false) != buildTask)
            {
                // The build task is not awaited here and may still be running when the chain is
                // reset and disposed; failures from either call are swallowed so the cancellation
                // exception is the one that surfaces.
                try { chain.Reset(); } catch { }
                try { chain.Dispose(); } catch { }
                throw new OperationCanceledException(cancellationToken);
            }

            var builtSuccessfully = buildTask.Result;
            // Cancellation that arrives after the build finished but before this point still ends
            // in OperationCanceledException rather than a result.
            cancellationToken.ThrowIfCancellationRequested();

            var errors = chain.ChainStatus?
                .Select(s => s.StatusInformation?.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!)
                .ToArray() ?? Array.Empty<string>();

            // Each element is exported to raw DER so the result holds plain bytes instead of
            // certificate objects that the chain's disposal would affect.
            var elements = chain.ChainElements.Cast<X509ChainElement>()
                .Select(e => new ChainElementResult
                {
                    PublicCertRaw = e.Certificate.Export(X509ContentType.Cert),
                    Subject = e.Certificate.Subject,
                    Issuer = e.Certificate.Issuer,
                    Thumbprint = e.Certificate.Thumbprint,
                    StatusMessages = e.ChainElementStatus?
                        .Select(s => s.StatusInformation?.Trim())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s!)
                        .ToArray() ?? Array.Empty<string>()
                })
                .ToArray();

            return new ChainValidationResult
            {
                IsValid = builtSuccessfully,
                Errors = errors,
                ChainElements = elements
            };
        }
        finally
        {
            // Runs on every path, including after the cancel branch already disposed the chain; a
            // second disposal's exception is ignored.
            try { chain.Dispose(); } catch { }
        }
    }
}
