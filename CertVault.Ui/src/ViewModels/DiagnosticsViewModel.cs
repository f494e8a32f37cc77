using System.Collections.ObjectModel;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Services;

namespace CertVault.Ui.ViewModels;

/// <summary>Runs the system health checks and shows the application's diagnostics log.</summary>
public class DiagnosticsViewModel : ViewModelBase
{
    private bool _isBusy;

    public DiagnosticsViewModel()
    {
        // CanExecute is false while IsBusy is set, so a second run cannot be started from the
        // button during the first.
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => !IsBusy);
    }

    protected override string ModuleName => "Diagnostics";

    public ObservableCollection<CheckItemViewModel> Results { get; } = new();

    /// <summary>Newest first.</summary>
    public ObservableCollection<DiagnosticEntry> LogEntries { get; } = new();

    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    public ICommand RefreshCommand { get; }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        Status = "Running health checks...";
        try
        {
            var results = await new SystemHealthService(DiagnosticsClient.DataDirectory).RunAsync();
            // Old results are cleared only after the new checks return, so a run that throws
            // leaves the previous results on screen.
            Results.Clear();
            foreach (var result in results)
            {
                Results.Add(CheckItemViewModel.From(result));
            }
            // Example: five results with one Fail and two Warn give "5 checks: 1 failed, 2
            // warning(s)."
            Status = $"{results.Count} checks: {results.Count(r => r.Status == CheckStatus.Fail)} failed, " +
                     $"{results.Count(r => r.Status == CheckStatus.Warn)} warning(s).";
        }
        catch (Exception ex)
        {
            Status = "Health checks failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Reloaded last, so the log also shows this run's own status lines.
            LogEntries.Clear();
            // GetEntries is reversed so the newest entry comes first, as LogEntries promises.
            foreach (var entry in DiagnosticsClient.GetEntries().Reverse())
            {
                LogEntries.Add(entry);
            }
        }
    }
}
