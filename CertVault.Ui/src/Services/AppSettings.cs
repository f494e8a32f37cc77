using System.Text.Json;

namespace CertVault.Ui.Services;

/// <summary>
/// User preferences; the initial values are the defaults that Settings' Reset restores.
/// </summary>
public sealed class AppSettings
{
    public bool ShowSecurityBanners { get; set; } = true;
    public bool EnableExpiryBackgroundMonitoring { get; set; } = true;
    public bool EnableScheduledExpiryChecks { get; set; } = true;
    public int ExpiryCheckIntervalMinutes { get; set; } = 15;
    public int ExpiryWarningDays { get; set; } = 30;
}

/// <summary>
/// Keeps the settings in settings.json under the data folder and tells listeners when they change.
/// </summary>
public static class AppSettingsService
{
    private static readonly string SettingsFile = Path.Combine(DiagnosticsClient.DataDirectory, "settings.json");

    /// <summary>
    /// Read once; a missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Current { get; private set; } = Load();

    public static event Action<AppSettings>? SettingsChanged;

    /// <summary>
    /// Keeps the interval within what a minute-based scheduled task accepts (1 to 1439) and the
    /// warning at one day or more, so callers read the stored values back from Current.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        settings.ExpiryCheckIntervalMinutes = Math.Clamp(settings.ExpiryCheckIntervalMinutes, 1, 1439);
        settings.ExpiryWarningDays = Math.Max(1, settings.ExpiryWarningDays);
        Directory.CreateDirectory(DiagnosticsClient.DataDirectory);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        Current = settings;
        SettingsChanged?.Invoke(settings);
    }

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
            }
        }
        catch
        {
        }

        return new AppSettings();
    }
}
