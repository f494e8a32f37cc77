/*
 * Starts the WPF application: installs crash handlers that write a fatal log file, applies the
 * saved theme, then branches on the command line. With --expiry-check it runs one expiry check and
 * exits without a window. Otherwise it shows the main window, starts the background expiry monitor
 * once that window has loaded, and keeps the scheduled expiry task in line with the settings at
 * launch and on each settings change. OnExit removes the settings handler and stops the monitor.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CertVault.Ui.Services;

namespace RaldeVel;

public partial class App : Application
{
    /// <summary>
    /// Created with the App; Start waits for the main window's Loaded event, and Stop runs in
    /// OnExit.
    /// </summary>
    private readonly ExpiryBackgroundMonitorService _expiryBackgroundMonitor = new(15);
    private readonly ExpiryScheduledTaskService _expiryScheduledTaskService = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        // Hooked before base.OnStartup so UI-thread exceptions during startup are caught; Handled
        // keeps the app alive unless the main window has not loaded yet, in which case it exits
        // with code -1.
        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticsClient.Error("App", $"Unhandled exception: {args.Exception.Message}");
            var logPath = LogFatal("DispatcherUnhandledException", args.Exception);
            var mainWindowReady = MainWindow?.IsLoaded == true;
            var message = mainWindowReady
                ? $"That action failed: {args.Exception.Message}\n\nThe application keeps running. Details: {logPath}"
                : $"Quaneren CertVault encountered an unexpected error.\nLog: {logPath}";
            var title = mainWindowReady ? "Quaneren CertVault" : "Startup Error";
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
            if (!mainWindowReady)
            {
                Shutdown(-1);
            }
        };

        // Exceptions from other threads can only be logged here; the process still terminates.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception ?? new Exception("Unknown unhandled exception");
            LogFatal("AppDomainUnhandledException", ex);
        };

        base.OnStartup(e);

        ThemeService.Initialize();
        DiagnosticsClient.Info("App", "Quaneren CertVault started.");

        // The argument match ignores case; this path skips the window and the scheduled-task
        // setup, though OnExit still runs.
        if (e.Args.Any(a => string.Equals(a, "--expiry-check", StringComparison.OrdinalIgnoreCase)))
        {
            _expiryBackgroundMonitor.CheckAndNotifyNow(showNoticeWhenUpdated: true, eventOnly: false);
            Shutdown();
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        main.Loaded += (_, _) =>
        {
            _expiryBackgroundMonitor.Start();
        };
        main.Show();
        // Subscribing and then applying the current settings makes the task state match the saved
        // settings from launch onward.
        AppSettingsService.SettingsChanged += OnSettingsChanged;
        ApplyScheduledTaskSettings(AppSettingsService.Current);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppSettingsService.SettingsChanged -= OnSettingsChanged;
        _expiryBackgroundMonitor.Stop();
        base.OnExit(e);
    }

    private void OnSettingsChanged(AppSettings settings)
    {
        ApplyScheduledTaskSettings(settings);
    }

    /// <summary>
    /// Any failure, including a missing executable path, leaves the task as it was and never
    /// reaches the user.
    /// </summary>
    private void ApplyScheduledTaskSettings(AppSettings settings)
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return;
            }

            if (settings.EnableScheduledExpiryChecks)
            {
                _expiryScheduledTaskService.EnsureRegistered(exePath, settings.ExpiryCheckIntervalMinutes);
            }
            else
            {
                _expiryScheduledTaskService.EnsureRemoved();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the written path for the error dialog, or placeholder text if writing failed, so the
    /// handlers never throw from here.
    /// </summary>
    private static string LogFatal(string source, Exception ex)
    {
        try
        {
            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RaldeVel",
                "logs");
            Directory.CreateDirectory(baseDir);

            var file = Path.Combine(baseDir, $"fatal-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            var sb = new StringBuilder();
            sb.AppendLine($"Source: {source}");
            sb.AppendLine($"Time: {DateTime.Now:O}");
            sb.AppendLine(ex.ToString());
            File.WriteAllText(file, sb.ToString());
            return file;
        }
        catch
        {
            return "(failed to write log)";
        }
    }
}
