/*
 * Edits the application settings and theme. The constructor copies AppSettingsService.Current into
 * the bindable properties. ApplyTheme and ResetDefaults apply the theme through ThemeService,
 * write the properties back through SaveCurrent, and then reload the interval and warning days
 * from the stored settings. Every Status change is also logged to DiagnosticsClient.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using CertVault.Ui.Services;
using IOPath = System.IO.Path;

namespace CertVault.Ui.ViewModels;

public class SettingsViewModel : INotifyPropertyChanged
{
    public ObservableCollection<ThemeMode> ThemeOptions { get; } = new() { ThemeMode.System, ThemeMode.Light, ThemeMode.Dark };
    public ICommand ApplyThemeCommand { get; }
    public ICommand ResetDefaultsCommand { get; }
    public ICommand OpenDataFolderCommand { get; }

    /// <summary>
    /// Field initializers run before the constructor, so the theme comes from ThemeService.Current.
    /// The two integers stay 0 until the constructor copies in the stored settings.
    /// </summary>
    private ThemeMode _selectedTheme = ThemeService.Current;
    private string _status = "Ready";
    private bool _showSecurityBanners = true;
    private bool _enableExpiryBackgroundMonitoring;
    private bool _enableScheduledExpiryChecks;
    private int _expiryCheckIntervalMinutes;
    private int _expiryWarningDays;

    public SettingsViewModel()
    {
        var settings = AppSettingsService.Current;
        ShowSecurityBanners = settings.ShowSecurityBanners;
        EnableExpiryBackgroundMonitoring = settings.EnableExpiryBackgroundMonitoring;
        EnableScheduledExpiryChecks = settings.EnableScheduledExpiryChecks;
        ExpiryCheckIntervalMinutes = settings.ExpiryCheckIntervalMinutes;
        ExpiryWarningDays = settings.ExpiryWarningDays;

        ApplyThemeCommand = new RelayCommand(_ => ApplyTheme());
        ResetDefaultsCommand = new RelayCommand(_ => ResetDefaults());
        OpenDataFolderCommand = new RelayCommand(_ => OpenDataFolder());
    }

    public ThemeMode SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            // Setters in this class raise PropertyChanged on every assignment, even when the value
            // is unchanged.
            _selectedTheme = value;
            OnPropertyChanged(nameof(SelectedTheme));
        }
    }

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
            DiagnosticsClient.LogStatus("Settings", value);
        }
    }

    public bool ShowSecurityBanners
    {
        get => _showSecurityBanners;
        set
        {
            _showSecurityBanners = value;
            OnPropertyChanged(nameof(ShowSecurityBanners));
        }
    }

    /// <summary>
    /// Read on every access and never announced through PropertyChanged.
    /// </summary>
    public string DataFolder => DiagnosticsClient.DataDirectory;

    public bool EnableExpiryBackgroundMonitoring
    {
        get => _enableExpiryBackgroundMonitoring;
        set { _enableExpiryBackgroundMonitoring = value; OnPropertyChanged(nameof(EnableExpiryBackgroundMonitoring)); }
    }
    public bool EnableScheduledExpiryChecks
    {
        get => _enableScheduledExpiryChecks;
        set { _enableScheduledExpiryChecks = value; OnPropertyChanged(nameof(EnableScheduledExpiryChecks)); }
    }
    public int ExpiryCheckIntervalMinutes
    {
        get => _expiryCheckIntervalMinutes;
        set { _expiryCheckIntervalMinutes = value; OnPropertyChanged(nameof(ExpiryCheckIntervalMinutes)); }
    }
    public int ExpiryWarningDays
    {
        get => _expiryWarningDays;
        set { _expiryWarningDays = value; OnPropertyChanged(nameof(ExpiryWarningDays)); }
    }

    private void SaveCurrent()
    {
        // The theme is not part of this object. It is persisted separately by ThemeService.Apply
        // with persist set to true.
        AppSettingsService.Save(new AppSettings
        {
            ShowSecurityBanners = ShowSecurityBanners,
            EnableExpiryBackgroundMonitoring = EnableExpiryBackgroundMonitoring,
            EnableScheduledExpiryChecks = EnableScheduledExpiryChecks,
            ExpiryCheckIntervalMinutes = ExpiryCheckIntervalMinutes,
            ExpiryWarningDays = ExpiryWarningDays
        });

        // Interval and warning days are read back after saving, so the fields show what the
        // service holds, not only what was typed.
        var saved = AppSettingsService.Current;
        ExpiryCheckIntervalMinutes = saved.ExpiryCheckIntervalMinutes;
        ExpiryWarningDays = saved.ExpiryWarningDays;
    }

    private void ApplyTheme()
    {
        ThemeService.Apply(SelectedTheme, persist: true);
        // The status text is built after SaveCurrent, so it shows the read-back values.
        SaveCurrent();
        Status = $"Settings applied. Theme: {SelectedTheme}, check interval {ExpiryCheckIntervalMinutes} min, warning {ExpiryWarningDays} days.";
    }

    private void ResetDefaults()
    {
        // Properties are set first because SaveCurrent builds its settings from them. For example,
        // the stored interval becomes 15 minutes and the warning 30 days, unless the service
        // returns different values on read-back.
        SelectedTheme = ThemeMode.System;
        ShowSecurityBanners = true;
        EnableExpiryBackgroundMonitoring = true;
        EnableScheduledExpiryChecks = true;
        ExpiryCheckIntervalMinutes = 15;
        ExpiryWarningDays = 30;
        ThemeService.Apply(SelectedTheme, persist: true);
        SaveCurrent();
        Status = "Settings reset to defaults";
    }

    private void OpenDataFolder()
    {
        try
        {
            // Creating the folder first gives Explorer an existing path to open. The path is
            // quoted so spaces do not split it, and any failure is shown in Status.
            Directory.CreateDirectory(DataFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{DataFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status = $"Could not open the data folder: {ex.Message}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The caller name is only a fallback, since the setters above pass the property name
    /// explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
