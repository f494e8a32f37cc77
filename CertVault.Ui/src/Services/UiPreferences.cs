using System.ComponentModel;

namespace CertVault.Ui.Services;

/// <summary>
/// Observable mirror of UI-relevant preferences. Bindings subscribe to
/// PropertyChanged and update live whenever AppSettingsService raises SettingsChanged.
/// </summary>
public sealed class UiPreferences : INotifyPropertyChanged
{
    public static UiPreferences Instance { get; } = new();

    /// <summary>
    /// Subscribes for the whole process and never unsubscribes, which suits a singleton.
    /// </summary>
    private UiPreferences()
    {
        AppSettingsService.SettingsChanged += _ =>
        {
            // Only ShowSecurityBanners is raised; a new property here also needs its own
            // notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSecurityBanners)));
        };
    }

    public bool ShowSecurityBanners => AppSettingsService.Current.ShowSecurityBanners;

    public event PropertyChangedEventHandler? PropertyChanged;
}
