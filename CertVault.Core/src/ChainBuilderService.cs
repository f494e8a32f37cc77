/*
 * Completes and orders certificate chains in two ways. Build lets X509Chain find issuers among
 * user-supplied certificates, system stores and, when allowed, AIA downloads. OrderBundle links a
 * pasted set offline by matching each certificate's issuer name to another's subject. Both fill a
 * ChainBuildResult with a leaf-first list, a root flag decided by name comparison alone, and
 * user-facing notes. ToPem turns any such list into concatenated PEM text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

/// <summary>
/// Both builders set IsComplete to the same value as RootIncluded.
/// </summary>
public sealed class ChainBuildResult
{
    /// <summary>Certificates in order, leaf first.</summary>
    public List<X509Certificate2> Ordered { get; } = new();

    /// <summary>True when the chain ends at a self-signed root.</summary>
    public bool RootIncluded { get; set; }

    /// <summary>True when the chain reaches a self-signed root.</summary>
    public bool IsComplete { get; set; }

    public List<string> Notes { get; } = new();
}

/// <summary>Finds issuers via extra stores and AIA, then orders a bundle leaf-first.</summary>
public class ChainBuilderService
{
    /// <param name="leaf">The certificate to complete the chain for.</param>
    /// <param name="provided">User-supplied certificates to search first.</param>
    /// <param name="allowOnlineFetch">Whether missing issuers may be downloaded via AIA.</param>
    public ChainBuildResult Build(X509Certificate2 leaf, IEnumerable<X509Certificate2>? provided, bool allowOnlineFetch)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        var result = new ChainBuildResult();
        // Thumbprints are hex strings, so case is ignored when matching them.
        var providedThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // An untrusted or unknown root does not stop the build, so the elements still show how far
        // issuers were found.
        chain.ChainPolicy.VerificationFlags =
            X509VerificationFlags.AllowUnknownCertificateAuthority;
        // When online fetch is off, only the extra store and local stores can supply issuers; the
        // timeout caps each AIA download at ten seconds.
        chain.ChainPolicy.DisableCertificateDownloads = !allowOnlineFetch;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);

        if (provided != null)
        {
            foreach (var c in provided)
            {
                providedThumbprints.Add(c.Thumbprint);
                chain.ChainPolicy.ExtraStore.Add(c);
            }
        }

        // The boolean from Build is ignored; the ordering comes from ChainElements whether or not
        // the chain validated.
        chain.Build(leaf);

        foreach (var element in chain.ChainElements)
        {
            result.Ordered.Add(element.Certificate);
        }

        // The last element is where issuer lookup stopped, so its names decide whether a root was
        // reached and which issuer is missing.
        var last = result.Ordered[^1];
        // A certificate counts as a root when its subject and issuer strings match, ignoring case;
        // its signature is not checked.
        result.RootIncluded = string.Equals(last.Subject, last.Issuer, StringComparison.OrdinalIgnoreCase);
        result.IsComplete = result.RootIncluded;

        // Report issuers that were not among the supplied certificates.
        foreach (var issuer in result.Ordered.Skip(1))
        {
            var name = issuer.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // Any issuer whose thumbprint was not among the provided certificates must have come
            // from a download or a local store.
            if (!providedThumbprints.Contains(issuer.Thumbprint))
            {
                result.Notes.Add($"Found '{name}' automatically (AIA download or the Windows certificate store).");
            }
        }

        if (!result.IsComplete)
        {
            // forIssuer: true gives the name of the certificate that issued the last element,
            // which is the one that could not be found.
            var missing = last.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
            result.Notes.Add(
                $"The chain stops at '{last.GetNameInfo(X509NameType.SimpleName, forIssuer: false)}'. " +
                $"The issuer '{missing}' could not be found" +
                (allowOnlineFetch ? " (AIA download failed or the AIA extension is missing)." : ". Enable online fetch or add the issuer certificate."));
        }

        return result;
    }

    /// <summary>
    /// Orders a set of certificates leaf-first by walking issuer links, without
    /// any network access. Used when a user pastes an unordered bundle.
    /// </summary>
    public ChainBuildResult OrderBundle(IEnumerable<X509Certificate2> certificates)
    {
        var result = new ChainBuildResult();
        var pool = new List<X509Certificate2>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in certificates)
        {
            // Duplicates are detected by thumbprint; the first copy is kept and each later copy
            // produces a note.
            if (seen.Add(c.Thumbprint))
            {
                pool.Add(c);
            }
            else
            {
                result.Notes.Add($"Removed duplicate certificate '{c.GetNameInfo(X509NameType.SimpleName, false)}'.");
            }
        }

        if (pool.Count == 0)
        {
            return result;
        }

        // The leaf is the certificate that is not the issuer of any other.
        var issuers = new HashSet<string>(
            pool.Where(c => !IsSelfSigned(c)).Select(c => c.Issuer),
            StringComparer.OrdinalIgnoreCase);

        // Example: leaf A issued by B, B issued by self-signed R. The issuers set is {B, R}, and A
        // is the only subject missing from it. If every subject is someone's issuer, the first
        // pooled certificate is used. A lone root yields an empty set and becomes the leaf.
        var leaf = pool.FirstOrDefault(c => !issuers.Contains(c.Subject)) ?? pool[0];

        // If several certificates share a subject, only the first one in pool order can be chosen
        // as an issuer.
        var bySubject = pool.GroupBy(c => c.Subject, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var current = leaf;
        var visited = new HashSet<string>();
        // The visited set ends the walk on a loop of issuer links; TryGetValue sets current to
        // null when no pooled certificate matches the issuer, which also ends it.
        while (current != null && visited.Add(current.Thumbprint))
        {
            result.Ordered.Add(current);
            if (IsSelfSigned(current))
            {
                result.RootIncluded = true;
                break;
            }

            bySubject.TryGetValue(current.Issuer, out current);
        }

        result.IsComplete = result.RootIncluded;

        // Any certificate the walk never reached, such as an unrelated or duplicate-subject
        // certificate, is left out of Ordered and reported.
        foreach (var c in pool.Where(c => !result.Ordered.Contains(c)))
        {
            result.Notes.Add($"'{c.GetNameInfo(X509NameType.SimpleName, false)}' is not part of the chain and was dropped.");
        }

        if (!result.IsComplete)
        {
            result.Notes.Add("The bundle has no root certificate or has a missing intermediate. " +
                             "Servers normally send leaf + intermediates only; this is fine unless a link is missing.");
        }

        return result;
    }

    /// <summary>
    /// Certificates are written in the order given, each PEM block followed by a line break, so
    /// passing Ordered yields a leaf-first bundle.
    /// </summary>
    public static string ToPem(IEnumerable<X509Certificate2> certificates)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var c in certificates)
        {
            builder.AppendLine(c.ExportCertificatePem());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Name comparison only, matching the root test used in Build.
    /// </summary>
    private static bool IsSelfSigned(X509Certificate2 c) =>
        string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase);
}
