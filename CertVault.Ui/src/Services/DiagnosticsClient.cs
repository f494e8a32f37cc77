using CertVault.Core.Services;

namespace CertVault.Ui.Services;

public sealed record DiagnosticEntry(DateTime Time, DiagnosticLevel Level, string Source, string Message)
{
    public override string ToString() => $"{Time:yyyy-MM-dd HH:mm:ss} [{Level}] {Source}: {Message}";
}

/// <summary>
/// The application's log: entries are kept in memory for the Diagnostics page and appended to
/// diagnostics.log in the data folder. Callable from any thread; logging never throws.
/// </summary>
public static class DiagnosticsClient
{
    private static readonly object Gate = new();
    private static readonly List<DiagnosticEntry> Entries = new();

    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVel");

    private static readonly string LogFile = Path.Combine(DataDirectory, "diagnostics.log");

    public static IReadOnlyList<DiagnosticEntry> GetEntries()
    {
        lock (Gate)
        {
            return Entries.ToList();
        }
    }

    public static void Info(string source, string message) => Log(DiagnosticLevel.Info, source, message);

    public static void Warn(string source, string message) => Log(DiagnosticLevel.Warning, source, message);

    public static void Error(string source, string message) => Log(DiagnosticLevel.Error, source, message);

    /// <summary>
    /// Every page's Status setter calls this, so status texts must never carry secrets.
    /// </summary>
    public static void LogStatus(string module, string status) => Info(module, status);

    private static void Log(DiagnosticLevel level, string source, string message)
    {
        var entry = new DiagnosticEntry(DateTime.Now, level, source, message);
        lock (Gate)
        {
            Entries.Add(entry);
            try
            {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(LogFile, entry + Environment.NewLine);
            }
            catch
            {
                // The in-memory entry is kept even when the file cannot be written.
            }
        }
    }
}
