/*
 * Builds a certificate inventory from one of three sources, lists it, and saves it as CSV or HTML.
 * GenerateAsync reads the chosen source, fills the bindable Rows collection and the private _rows
 * list, and writes a count summary. Store and folder reads run on a worker through Task.Run. The
 * save commands are enabled by _rows and build their text from it, so they export the last
 * successful generation.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Services;
using IOPath = System.IO.Path;

namespace CertVault.Ui.ViewModels;

public class ReportsViewModel : ViewModelBase
{
    private readonly ReportService _service = new();
    /// <summary>
    /// Snapshot of the last generated report. The save commands read it at save time and stay
    /// disabled while it is empty.
    /// </summary>
    private IReadOnlyList<ReportRow> _rows = Array.Empty<ReportRow>();

    public string[] Modes { get; } =
    [
        "Certificates loaded in Inspect",
        "Windows certificate store",
        "Folder of certificate files",
    ];
    public ObservableCollection<ReportRow> Rows { get; } = [];
    public StoreLocation[] Locations { get; } = [StoreLocation.CurrentUser, StoreLocation.LocalMachine];
    public StoreName[] StoreNames { get; } =
    [
        StoreName.My, StoreName.Root, StoreName.CertificateAuthority,
        StoreName.AuthRoot, StoreName.TrustedPeople, StoreName.TrustedPublisher,
    ];

    /// <summary>
    /// These strings must match the Modes entries exactly because SelectedMode is compared by
    /// string equality. Any mode that matches neither ModeLoaded nor ModeStore is handled as a
    /// folder scan.
    /// </summary>
    private const string ModeLoaded = "Certificates loaded in Inspect";
    private const string ModeStore = "Windows certificate store";
    private const string ModeFolder = "Folder of certificate files";

    private string _selectedMode = "Certificates loaded in Inspect";
    private StoreLocation _selectedLocation = StoreLocation.CurrentUser;
    private StoreName _selectedStore = StoreName.My;
    private string _folderPath = string.Empty;
    private bool _includeSubfolders = true;
    private string _title = "Certificate Inventory Report";
    private string _summary = "Choose a source and press Generate.";
    private bool _isBusy;

    protected override string ModuleName => "Reports";

    public string SelectedMode
    {
        get => _selectedMode;
        set
        {
            // UseStore and UseFolder are computed from SelectedMode, so they are re-announced
            // here, but only when Set reports that the value changed.
            if (!Set(ref _selectedMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(UseStore));
            OnPropertyChanged(nameof(UseFolder));
        }
    }
    public bool UseStore => SelectedMode == ModeStore;
    public bool UseFolder => SelectedMode == ModeFolder;

    public StoreLocation SelectedLocation { get => _selectedLocation; set => Set(ref _selectedLocation, value); }
    public StoreName SelectedStore { get => _selectedStore; set => Set(ref _selectedStore, value); }
    public string FolderPath { get => _folderPath; set => Set(ref _folderPath, value); }
    public bool IncludeSubfolders { get => _includeSubfolders; set => Set(ref _includeSubfolders, value); }
    public string ReportTitle { get => _title; set => Set(ref _title, value); }
    public string Summary { get => _summary; set => Set(ref _summary, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    public ICommand BrowseFolderCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand SaveCsvCommand { get; }
    public ICommand SaveHtmlCommand { get; }

    public ReportsViewModel()
    {
        BrowseFolderCommand = new RelayCommand(_ => BrowseFolder());
        GenerateCommand = new RelayCommand(async _ => await GenerateAsync(), _ => !IsBusy);
        // CSV is written with a UTF-8 byte order mark and HTML without one. Both builders read
        // _rows and ReportTitle when Save runs, not when the command is created.
        SaveCsvCommand = new RelayCommand(_ => Save("CSV (*.csv)|*.csv", "certificate-report.csv",
            () => ReportService.BuildCsv(_rows), new UTF8Encoding(true)), _ => _rows.Count > 0);
        SaveHtmlCommand = new RelayCommand(_ => Save("HTML (*.html)|*.html", "certificate-report.html",
            () => ReportService.BuildHtml(_rows, ReportTitle), new UTF8Encoding(false)), _ => _rows.Count > 0);
    }

    private void BrowseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Select a folder containing certificate files" };
        if (dialog.ShowDialog() == true)
        {
            FolderPath = dialog.FolderName;
        }
    }

    private async Task GenerateAsync()
    {
        // Both row stores are cleared before any work, so a run that fails or returns early leaves
        // nothing to show or save.
        IsBusy = true;
        Rows.Clear();
        _rows = Array.Empty<ReportRow>();
        try
        {
            // Inputs are copied to locals so the worker lambdas below never read bound properties,
            // and later edits cannot change a run in progress.
            var mode = SelectedMode;
            var location = SelectedLocation;
            var store = SelectedStore;
            var folder = FolderPath;
            var recurse = IncludeSubfolders;

            var skippedNote = string.Empty;
            IReadOnlyList<ReportRow> rows;
            if (mode == ModeLoaded)
            {
                var certs = CertificateContext.Certificates.ToList();
                if (certs.Count == 0)
                {
                    Summary = "No certificates are loaded in Inspect.";
                    Status = Summary;
                    return;
                }
                rows = _service.FromCertificates(certs, "Inspect");
            }
            else if (mode == ModeStore)
            {
                rows = await Task.Run(() => _service.FromStore(location, store));
            }
            else
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    Summary = "Select a folder first.";
                    Status = Summary;
                    return;
                }
                // The local must be definitely assigned before the lambda assigns it through out.
                // After the await it holds the list that FromFolder produced.
                IReadOnlyList<string> skipped = Array.Empty<string>();
                rows = await Task.Run(() => _service.FromFolder(folder, recurse, out skipped));
                if (skipped.Count > 0)
                {
                    // For example, three skipped files append "  |  3 file(s) skipped (unreadable
                    // or password-protected)" to the summary.
                    skippedNote = $"  |  {skipped.Count} file(s) skipped (unreadable or password-protected)";
                }
            }

            // When started on the UI thread, code after the await resumes there, which is where
            // the bound Rows collection is filled.
            _rows = rows;
            foreach (var row in rows)
            {
                Rows.Add(row);
            }

            var summary = ReportService.Summarize(rows.ToList());
            // With 12 certificates, 2 expired, 1 expiring and 3 with issues, this reads "12
            // certificate(s)  |  2 expired  |  1 expiring in 30 days  |  3 with issues", followed
            // by any skipped note.
            Summary =
                $"{summary.Total} certificate(s)  |  {summary.Expired} expired  |  " +
                $"{summary.Expiring} expiring in 30 days  |  {summary.WithIssues} with issues" + skippedNote;
            Status = $"Report generated: {Summary}";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Summary = "Could not generate the report.";
            Status = $"Report failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Calls build only after the user confirms a path, then writes the text with the given
    /// encoding. Cancelling writes nothing, and IO or access failures are reported in Status.
    /// </summary>
    private void Save(string filter, string fileName, Func<string> build, Encoding encoding)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = fileName };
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
