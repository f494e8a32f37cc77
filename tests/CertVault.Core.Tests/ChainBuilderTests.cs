/*
 * Checks two parts of ChainBuilderService. OrderBundle must sort an unordered bundle into leaf,
 * intermediate and root order and explain each certificate it drops. Build must complete a chain
 * from issuers it is given while online fetching is turned off.
 */
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class ChainBuilderTests
{
    private readonly ChainBuilderService _service = new();

    [Fact]
    public void OrdersShuffledBundleLeafFirstAndDropsExtras()
    {
        var root = TestCertificates.Ca("CN=Bundle Root");
        var intermediate = TestCertificates.Ca("CN=Bundle Intermediate", root);
        var leaf = TestCertificates.Issue(intermediate, "CN=bundle.example");
        var unrelated = TestCertificates.SelfSigned("CN=Unrelated");

        // The root appears twice and an unrelated self-signed certificate is mixed in. Both extras
        // must be left out of Ordered and explained in Notes.
        var result = _service.OrderBundle([root, leaf, intermediate, root, unrelated]);

        Assert.Equal([leaf.Thumbprint, intermediate.Thumbprint, root.Thumbprint], result.Ordered.Select(c => c.Thumbprint));
        Assert.True(result.IsComplete);
        Assert.Contains(result.Notes, n => n.StartsWith("Removed duplicate certificate 'Bundle Root'"));
        Assert.Contains(result.Notes, n => n.StartsWith("'Unrelated' is not part of the chain"));

        // With the root absent, the two certificates present are still ordered, but the chain is
        // reported incomplete.
        var withoutRoot = _service.OrderBundle([intermediate, leaf]);
        Assert.False(withoutRoot.IsComplete);
        Assert.Equal(2, withoutRoot.Ordered.Count);
    }

    [Fact]
    public void BuildCompletesChainFromProvidedIssuersWithoutFetching()
    {
        var root = TestCertificates.Ca("CN=Build Root");
        var intermediate = TestCertificates.Ca("CN=Build Intermediate", root);
        var leaf = TestCertificates.Issue(intermediate, "CN=build.example");

        // The issuers are passed root first, so the leaf-first result shows that Build links them
        // by issuer rather than by position.
        var complete = _service.Build(leaf, [root, intermediate], allowOnlineFetch: false);
        Assert.Equal([leaf.Thumbprint, intermediate.Thumbprint, root.Thumbprint], complete.Ordered.Select(c => c.Thumbprint));
        Assert.True(complete.IsComplete);
        Assert.Empty(complete.Notes);

        // With no issuers and no fetching, the note must name the missing intermediate and suggest
        // turning online fetch on.
        var partial = _service.Build(leaf, null, allowOnlineFetch: false);
        Assert.False(partial.IsComplete);
        Assert.Contains(partial.Notes, n => n.Contains("The issuer 'Build Intermediate' could not be found. Enable online fetch"));
    }
}
