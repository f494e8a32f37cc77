/*
 * Scans a chosen folder for certificate-related files and exports the results as CSV or HTML.
 * Browse sets FolderPath, and the analyze command runs ReportService.ScanFolder on a worker
 * thread. It then copies the rows into Rows, duplicates and skipped files into Notes, and builds
 * two summary lines. The finished scan stays in _scan with _scannedFolder, and both save commands
 * read that stored result, so they work only after a scan has succeeded.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CertVault.Core.Services;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

public class BatchToolsViewModel : ViewModelBase
{
    private string _folderPath = string.Empty;
    private bool _includeSubfolders = true;
    private bool _isBusy;
    /// <summary>
    /// Null until a scan succeeds and reset to null when the next scan starts, so a failed scan
    /// leaves nothing to export.
    /// </summary>
    private FolderScanResult? _scan;
    /// <summary>
    /// Folder of the last successful scan; the HTML title uses it, so editing FolderPath afterwards
    /// does not rename the report.
    /// </summary>
    private string _scannedFolder = string.Empty;
    private string _fileSummary = "Pick a folder and press Scan.";
    private string _healthSummary = string.Empty;
    private readonly ReportService _service = new();

    public ObservableCollection<ReportRow> Rows { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();

    protected override string ModuleName => "Batch Tools";

    public string FolderPath { get => _folderPath; set => Set(ref _folderPath, value); }
    public bool IncludeSubfolders { get => _includeSubfolders; set => Set(ref _includeSubfolders, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string FileSummary { get => _fileSummary; set => Set(ref _fileSummary, value); }
    public string HealthSummary { get => _healthSummary; set => Set(ref _healthSummary, value); }

    public ICommand BrowseCommand { get; }
    public ICommand AnalyzeFolderCommand { get; }
    public ICommand SaveCsvCommand { get; }
    public ICommand SaveHtmlCommand { get; }

    public BatchToolsViewModel()
    {
        BrowseCommand = new RelayCommand(_ => Browse());
        // Disabled while a scan runs or the path is blank; IsBusy is what blocks a second
        // overlapping scan.
        AnalyzeFolderCommand = new RelayCommand(async _ => await ScanAsync(), _ => !IsBusy && !string.IsNullOrWhiteSpace(FolderPath));
        // The null-forgiving _scan! relies on the can-execute check below; CSV is written with a
        // UTF-8 byte order mark, HTML without one.
        SaveCsvCommand = new RelayCommand(_ => Save("CSV (*.csv)|*.csv", "batch-report.csv",
                () => ReportService.BuildCsv(_scan!.Rows), new UTF8Encoding(true)),
            _ => _scan is not null);
        SaveHtmlCommand = new RelayCommand(_ => Save("HTML (*.html)|*.html", "batch-report.html",
                () => ReportService.BuildHtml(_scan!.Rows, "Batch Certificate Scan - " + Path.GetFileName(_scannedFolder.TrimEnd('\\', '/'))), new UTF8Encoding(false)),
            _ => _scan is not null);
    }

    private void Browse()
    {
        var dialog = new OpenFolderDialog { Title = "Select folder for batch scan" };
        if (dialog.ShowDialog() == true)
        {
            FolderPath = dialog.FolderName;
        }
    }

    private async Task ScanAsync()
    {
        // Checked before IsBusy is set, so this early return never leaves the view stuck busy.
        if (!Directory.Exists(FolderPath))
        {
            Status = "Select a valid folder first.";
            return;
        }
        IsBusy = true;
        _scan = null;
        Rows.Clear();
        Notes.Clear();
        FileSummary = "Scanning...";
        HealthSummary = string.Empty;
        try
        {
            // Copied to locals so the worker thread reads a snapshot instead of bound values the
            // user may change mid-scan.
            var folder = FolderPath;
            var recurse = IncludeSubfolders;
            var result = await Task.Run(() => _service.ScanFolder(folder, recurse));
            _scan = result;
            _scannedFolder = folder;
            // After the await, execution is back on the captured context, the UI thread under WPF,
            // so the observable collections are filled there.
            foreach (var row in result.Rows) Rows.Add(row);

            FileSummary = $"{result.TotalFiles} file(s)  |  {result.CertificateFiles} certificate file(s)  |  {result.PfxFiles} PFX  |  {result.CsrFiles} CSR";
            var summary = ReportService.Summarize(result.Rows.ToList());
            HealthSummary = $"{summary.Total} certificate(s) read  |  {summary.Expired} expired  |  {summary.Expiring} expiring in 30 days  |  {summary.WithIssues} with issues  |  {summary.WithPrivateKey} with a private key";
            foreach (var dup in result.Duplicates) Notes.Add("Duplicate: " + dup);
            foreach (var skip in result.Skipped) Notes.Add("Skipped (unreadable or password-protected): " + skip);
            Status = $"Scan complete: {summary.Total} certificate(s), {summary.Expired} expired, {summary.Expiring} expiring soon.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            FileSummary = "Scan failed.";
            Status = "Scan failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Save(string filter, string fileName, Func<string> build, Encoding encoding)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName };
        // Cancelling returns before build runs, so the report text is only produced once a file
        // has been chosen.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            File.WriteAllText(dialog.FileName, build(), encoding);
            Status = "Report saved to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Save failed: " + ex.Message;
        }
    }
}
