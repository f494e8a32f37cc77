namespace CertVault.Ui.Services;

/// <summary>
/// The certificates loaded in Inspect and the one selected there, for the pages that work on them.
/// The Inspect page keeps both in step.
/// </summary>
public static class CertificateContext
{
    private static X509Certificate2? _selected;

    public static IReadOnlyList<X509Certificate2> Certificates { get; set; } = [];

    public static X509Certificate2? GetSelected() => _selected;

    public static void SetSelected(X509Certificate2? certificate) => _selected = certificate;
}
