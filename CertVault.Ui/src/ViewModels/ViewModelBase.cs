using System.ComponentModel;
using System.Runtime.CompilerServices;
using CertVault.Ui.Services;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// Change notification and a Status that every page shows and sends to the diagnostics log under
/// its ModuleName.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    private string _status = "Ready";

    protected abstract string ModuleName { get; }

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged();
            DiagnosticsClient.LogStatus(ModuleName, value);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises the change; returns false when it was already equal.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
