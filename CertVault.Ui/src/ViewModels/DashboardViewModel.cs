using System.Windows.Input;
using CertVault.Ui.Services;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// The start page: certificates loaded in Inspect and the expiry watchlist at a glance, counted by
/// the same code as the background expiry monitor.
/// </summary>
public class DashboardViewModel : ViewModelBase
{
    private int _loadedCount;
    private int _trackedCount;
    private int _expiredCount;
    private int _expiringCount;
    private int _warningDays;

    public DashboardViewModel()
    {
        RefreshCommand = new RelayCommand(_ => Refresh());
        // The counts are read once here and do not follow later changes until RefreshCommand runs
        // again.
        Refresh();
    }

    protected override string ModuleName => "Dashboard";

    public int LoadedCount { get => _loadedCount; set => Set(ref _loadedCount, value); }
    public int TrackedCount { get => _trackedCount; set => Set(ref _trackedCount, value); }
    public int ExpiredCount { get => _expiredCount; set => Set(ref _expiredCount, value); }
    public int ExpiringCount { get => _expiringCount; set => Set(ref _expiringCount, value); }
    public int WarningDays { get => _warningDays; set => Set(ref _warningDays, value); }

    public ICommand RefreshCommand { get; }

    private void Refresh()
    {
        var counts = ExpiryBackgroundMonitorService.Count();
        // LoadedCount is what Inspect holds. A loaded certificate need not be on the watchlist, so
        // it can differ from TrackedCount.
        LoadedCount = CertificateContext.Certificates.Count;
        TrackedCount = counts.Tracked;
        ExpiredCount = counts.Expired;
        ExpiringCount = counts.Expiring;
        WarningDays = AppSettingsService.Current.ExpiryWarningDays;
        // Status is built last, from the properties just set, so the summary line matches the
        // numbers shown.
        Status = $"{LoadedCount} loaded, {TrackedCount} watched: {ExpiredCount} expired, {ExpiringCount} expiring within {WarningDays} days.";
    }
}
