using System.Windows;
using System.Windows.Threading;

namespace CertVault.Ui.Services;

/// <summary>How many watchlist entries there are, and how many of them are expired or expiring.</summary>
public readonly record struct ExpiryCounts(int Tracked, int Expired, int Expiring);

/// <summary>
/// Checks the expiry watchlist while the app runs (and once for the headless --expiry-check), logs
/// a warning when tracked certificates are expired or expiring, and tells the user.
/// </summary>
public sealed class ExpiryBackgroundMonitorService
{
    private readonly DispatcherTimer _timer;
    private ExpiryCounts? _lastNotice;

    public ExpiryBackgroundMonitorService(int intervalMinutes)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(intervalMinutes) };
        _timer.Tick += (_, _) => CheckIfEnabled();
    }

    /// <summary>Checks at once, then on every tick; each check runs only while monitoring is enabled.</summary>
    public void Start()
    {
        CheckIfEnabled();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Days left are floored, as on the Expiry Monitoring page: below 0 is expired, 0 up to the
    /// warning days is expiring. Entries without a readable stored certificate count only as
    /// tracked.
    /// </summary>
    public static ExpiryCounts Count()
    {
        var tracked = new ExpiryWatchlistService().GetTrackedCertificates();
        var warningDays = AppSettingsService.Current.ExpiryWarningDays;
        var now = DateTime.Now;
        int expired = 0, expiring = 0;
        foreach (var entry in tracked)
        {
            try
            {
                using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(entry.RawDataBase64 ?? string.Empty));
                var daysLeft = (int)Math.Floor((cert.NotAfter - now).TotalDays);
                if (daysLeft < 0) expired++;
                else if (daysLeft <= warningDays) expiring++;
            }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
            {
            }
        }

        return new ExpiryCounts(tracked.Count, expired, expiring);
    }

    /// <summary>
    /// eventOnly logs without a notice; showNoticeWhenUpdated shows the notice only when the counts
    /// differ from the last one shown.
    /// </summary>
    public void CheckAndNotifyNow(bool showNoticeWhenUpdated, bool eventOnly)
    {
        var counts = Count();
        if (counts.Expired + counts.Expiring == 0)
        {
            return;
        }

        var message = $"{counts.Expired} tracked certificate(s) expired and {counts.Expiring} expiring within " +
                      $"{AppSettingsService.Current.ExpiryWarningDays} days.";
        DiagnosticsClient.Warn("Expiry Monitor", message);
        if (eventOnly || (showNoticeWhenUpdated && _lastNotice == counts))
        {
            return;
        }

        _lastNotice = counts;
        MessageBox.Show(message + "\n\nOpen Expiry Monitoring for details.", "Quaneren CertVault",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void CheckIfEnabled()
    {
        if (AppSettingsService.Current.EnableExpiryBackgroundMonitoring)
        {
            CheckAndNotifyNow(showNoticeWhenUpdated: true, eventOnly: false);
        }
    }
}
