using CertVault.Core.Services;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// One finding for a list; Severity is the CheckStatus name (Pass, Info, Warn or Fail).
/// </summary>
public sealed class CheckItemViewModel
{
    public string Name { get; set; } = string.Empty;
    public string Severity { get; set; } = "Info";
    public string Detail { get; set; } = string.Empty;
    public string Remediation { get; set; } = string.Empty;

    public static CheckItemViewModel From(CheckResult result) => new()
    {
        Name = result.Name,
        Severity = result.Status.ToString(),
        Detail = result.Detail,
        Remediation = result.Remediation
    };
}
