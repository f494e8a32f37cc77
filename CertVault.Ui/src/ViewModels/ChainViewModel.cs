/*
 * Validates one certificate's chain with a selectable revocation mode and shows each chain
 * element's subject, thumbprint and status messages. A run uses the certificate passed to
 * ValidateCertificateAsync if one was set, otherwise the shared selection. It races the validator
 * against a cancellation wait and posts the results through the UI dispatcher. Every status change
 * is raised for binding and also logged to diagnostics.
 */
using CertVault.Core.Services;
using CertVault.Ui.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;


namespace CertVault.Ui.ViewModels;


/// <summary>
/// One row of the displayed chain, copied from a validator result element.
/// </summary>
public class ChainElementViewModel
{
    public string Subject { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public string[] StatusMessages { get; set; } = Array.Empty<string>();
}


public class ChainValidationViewModel : INotifyPropertyChanged
{
    private readonly ICertificateValidator _validator = new CertificateValidator();
    public ObservableCollection<ChainElementViewModel> ChainElements { get; } = new();
    private string _status = "Ready";
    private bool _isBusy;
    /// <summary>
    /// Exists only while a validation runs; outside a run, Cancel does nothing.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
            DiagnosticsClient.LogStatus("Chain Validation", value);
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
        }
    }
    /// <summary>
    /// A plain auto-property with no change notification. The three Set commands switch it and
    /// report the choice through Status.
    /// </summary>
    public RevocationMode RevocationMode { get; set; } = RevocationMode.Online;
    public ICommand ValidateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SetOnlineCommand { get; }
    public ICommand SetOfflineCommand { get; }
    public ICommand SetNoCheckCommand { get; }

    public ChainValidationViewModel()
    {
        ValidateCommand = new RelayCommand(async _ => await ValidateSelectedAsync(), _ => !IsBusy);
        CancelCommand = new RelayCommand(_ => Cancel());

        SetOnlineCommand = new RelayCommand(_ =>
        {
            RevocationMode = RevocationMode.Online;
            Status = "Revocation: Online";
        });

        SetOfflineCommand = new RelayCommand(_ =>
        {
            RevocationMode = RevocationMode.Offline;
            Status = "Revocation: Offline";
        });

        SetNoCheckCommand = new RelayCommand(_ =>
        {
            RevocationMode = RevocationMode.NoCheck;
            Status = "Revocation: No Check";
        });
    }

    /// <summary>
    /// When set, this takes priority over the shared selection and stays in effect for later runs
    /// of ValidateCommand.
    /// </summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2? CertificateToValidate { get; set; }

    public async Task ValidateCertificateAsync(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        CertificateToValidate = cert;
        await ValidateSelectedAsync();
    }

    private async Task ValidateSelectedAsync()
    {
        var selected = CertificateToValidate ?? CertificateContext.GetSelected();
        if (selected is null)
        {
            Status = "No certificate selected";
            return;
        }

        IsBusy = true;
        _cts = new System.Threading.CancellationTokenSource();
        Status = "Validating...";

        try
        {
            // The validator gets the default token, so cancelling only ends the wait. The delay
            // task completes as canceled, WhenAny returns it, and the run reports canceled without
            // awaiting the validator's task further.
            var validateTask = _validator.ValidateAsync(selected, RevocationMode, default);
            var cancelTask = Task.Delay(Timeout.Infinite, _cts.Token);
            var completed = await Task.WhenAny(validateTask, cancelTask).ConfigureAwait(false);

            if (completed == cancelTask)
                throw new OperationCanceledException(_cts.Token);

            var result = await validateTask.ConfigureAwait(false);

            // After ConfigureAwait(false) this code may resume off the UI thread, so collection
            // and status updates are sent to the dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ChainElements.Clear();
                foreach (var el in result.ChainElements)
                {
                    ChainElements.Add(new ChainElementViewModel
                    {
                        Subject = el.Subject,
                        Thumbprint = el.Thumbprint,
                        StatusMessages = el.StatusMessages
                    });
                }
                Status = result.IsValid ? "Chain valid" : "Chain invalid";
            });
        }
        catch (OperationCanceledException)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Status = "Validation canceled");
        }
        catch (Exception ex)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Status = $"Validation failed: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
            _cts = null;
        }
    }

    private void Cancel() => _cts?.Cancel();

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
