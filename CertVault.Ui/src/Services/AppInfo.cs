namespace CertVault.Ui.Services;

public static class AppInfo
{
    /// <summary>The project's Version, as major.minor.patch.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
