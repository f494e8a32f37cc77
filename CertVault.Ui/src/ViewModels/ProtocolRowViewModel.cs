/*
 * Data row pairing a name and text with a severity, Info by default.
 */
namespace CertVault.Ui.ViewModels;

public sealed class ProtocolRowViewModel
{
    public string Name { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Severity { get; set; } = "Info";
}
