/*
 * Holds a name, a stored value and a separate display text, with no behavior of its own.
 */
using CertVault.Core.Services;

namespace CertVault.Ui.ViewModels;

public sealed class VaultItem
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string DisplayValue { get; set; } = string.Empty;
}
