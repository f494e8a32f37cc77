/*
 * Drives the main window's navigation. It builds one NavigationItem per tool, each holding a view
 * model created once in the constructor, and exposes the selected item's view model as CurrentView
 * for the content area. A filtered collection view over the same items narrows the menu by
 * NavigationSearchText. Toolbar commands find a target view model in NavigationItems by type,
 * select its item so the view switches, and write StatusText. Open and validate also drive
 * InspectViewModel directly and update CurrentThumb and SecurityStatus. Because items are never
 * recreated, each tool keeps its state when the user navigates away and back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using CertVault.Ui.Views;
using CertVault.Ui.Services;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// One menu entry. ViewModel is the object shown as CurrentView when the entry is selected, and it
/// is a plain object until assigned.
/// </summary>
public class NavigationItem
{
    public string Title { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public object ViewModel { get; set; } = new();
}

public class MainWindowViewModel : INotifyPropertyChanged
{
    public string AppTitle => "Quaneren CertVault";
    /// <summary>
    /// Built on each read from AppInfo.Version with a leading "v".
    /// </summary>
    public string AppVersion => $"v{AppInfo.Version}";
    public ObservableCollection<NavigationItem> NavigationItems { get; } = new();
    public ICollectionView FilteredNavigationItems { get; }
    private NavigationItem? _selectedNavigationItem;
    /// <summary>
    /// Selecting the item already selected returns before any notification. Otherwise CurrentView
    /// follows the item's view model, and a null selection clears CurrentView.
    /// </summary>
    public NavigationItem? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            if (_selectedNavigationItem == value)
            {
                return;
            }

            _selectedNavigationItem = value;
            OnPropertyChanged();
            CurrentView = value?.ViewModel;
        }
    }

    private object? _currentView;
    /// <summary>
    /// Raises PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public object? CurrentView { get => _currentView; set { _currentView = value; OnPropertyChanged(); } }

    private string _statusText = "Ready";
    public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }
    private string _currentThumb = "-";
    public string CurrentThumb { get => _currentThumb; set { _currentThumb = value; OnPropertyChanged(); } }

    /// <summary>
    /// Unlike the other status properties, assigning this one raises no PropertyChanged.
    /// </summary>
    public string RevocationMode { get; set; } = "Online";

    private string _globalSearchText = string.Empty;
    private string _navigationSearchText = string.Empty;

    public string GlobalSearchText
    {
        get => _globalSearchText;
        set
        {
            // A null from a binding is stored as an empty string, so readers never see null.
            _globalSearchText = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public string NavigationSearchText
    {
        get => _navigationSearchText;
        set
        {
            _navigationSearchText = value ?? string.Empty;
            OnPropertyChanged();
            // Refresh re-runs FilterNavigation over all items, so the menu narrows with each
            // change to the search text.
            FilteredNavigationItems.Refresh();
        }
    }

    private string _securityStatus = "Secure";
    public string SecurityStatus { get => _securityStatus; set { _securityStatus = value; OnPropertyChanged(); } }

    public ICommand OpenCommand { get; }
    public ICommand ValidateCommand { get; }
    public ICommand CreatePfxCommand { get; }
    public ICommand OpenCsrCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenAboutCommand { get; }
    public ICommand OpenNotificationsCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand OpenExpiryMonitoringCommand { get; }
    public ICommand OpenDiagnosticsCommand { get; }
    public ICommand OpenCreatePfxCommand { get; }

    public MainWindowViewModel()
    {
        // Items are added in menu order, and index 0, Dashboard, becomes the initial selection
        // below.
        NavigationItems.Add(new NavigationItem { Title = "Dashboard", Icon = "\uE80F", ViewModel = new DashboardViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Inspect Certificate/PFX", Icon = "\uE8A5", ViewModel = new InspectViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "CSR Validation", Icon = "\uE73E", ViewModel = new CsrValidationViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Create CSR", Icon = "\uE8A5", ViewModel = new CreateCsrViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Create PFX", Icon = "\uE8C7", ViewModel = new CreatePfxViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Converter", Icon = "\uE8AB", ViewModel = new ConverterViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Chain Builder", Icon = "\uE71B", ViewModel = new ChainBuilderViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Key Matcher", Icon = "\uE8D7", ViewModel = new KeyMatcherViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Install/Import", Icon = "\uE946", ViewModel = new InstallViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Store Manager", Icon = "\uE8B7", ViewModel = new StoreManagerViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Export", Icon = "\uEDE1", ViewModel = new ExportViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Expiry Monitoring", Icon = "\uE823", ViewModel = new ExpiryMonitoringViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Diagnostics", Icon = "\uE9D9", ViewModel = new DiagnosticsViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "SSL Analyzer", Icon = "\uE943", ViewModel = new SslAnalyzerViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Code Signing", Icon = "\uE8A5", ViewModel = new CodeSigningViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Vault", Icon = "\uE72E", ViewModel = new VaultViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "DSC Tools", Icon = "\uE7BE", ViewModel = new DscToolsViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Batch Tools", Icon = "\uE8A9", ViewModel = new BatchToolsViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Reports", Icon = "\uE9F9", ViewModel = new ReportsViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "Settings", Icon = "\uE713", ViewModel = new SettingsViewModel() });
        NavigationItems.Add(new NavigationItem { Title = "About", Icon = "\uE897", ViewModel = new AboutViewModel() });

        // GetDefaultView returns the view WPF shares for NavigationItems, so a binding to the
        // collection itself goes through the same filter.
        FilteredNavigationItems = CollectionViewSource.GetDefaultView(NavigationItems);
        FilteredNavigationItems.Filter = FilterNavigation;

        // Runs after the filter is in place. Going through the property rather than the field
        // makes CurrentView the dashboard view model immediately.
        SelectedNavigationItem = NavigationItems[0];

        OpenCommand = new RelayCommand(async _ => await OpenCertificateAsync());
        ValidateCommand = new RelayCommand(async _ =>
        {
            // Validation runs only when an InspectViewModel exists and has a selected certificate;
            // otherwise only StatusText changes and the current view stays.
            var inspectVm = NavigationItems.Select(n => n.ViewModel).OfType<InspectViewModel>().FirstOrDefault();
            var selected = inspectVm?.GetSelectedRawCertificate();
            if (inspectVm is not null && selected is not null)
            {
                SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.ViewModel == inspectVm);
                // The Inspect view is selected before the await, so it is visible during
                // validation; StatusText copies ValidationStatus only after it completes.
                await inspectVm.ValidateSelectedCertificateAsync();
                SecurityStatus = "Checked";
                StatusText = inspectVm.ValidationStatus;
            }
            else
            {
                StatusText = "No certificate available to validate";
            }
        });
        CreatePfxCommand = new RelayCommand(_ =>
        {
            // This command and OpenCreatePfxCommand select the same item and differ only in status
            // text; only this one reports a missing view model.
            var createVm = NavigationItems.Select(n => n.ViewModel).OfType<CreatePfxViewModel>().FirstOrDefault();
            if (createVm is not null)
            {
                SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.ViewModel == createVm);
                StatusText = "Create PFX";
            }
            else
            {
                StatusText = "Create PFX view not available";
            }
        });

        OpenCsrCommand = new RelayCommand(_ =>
        {
            // With no CreateCsrViewModel registered, the command does nothing and leaves
            // StatusText unchanged.
            var csrVm = NavigationItems.Select(n => n.ViewModel).OfType<CreateCsrViewModel>().FirstOrDefault();
            if (csrVm is not null)
            {
                SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.ViewModel == csrVm);
                StatusText = "Create CSR";
            }
        });

        ExportCommand = new RelayCommand(_ =>
        {
            var exportItem = NavigationItems.FirstOrDefault(n => n.ViewModel is ExportViewModel);
            if (exportItem is not null)
            {
                SelectedNavigationItem = exportItem;
                StatusText = "Opened Export";
            }
        });

        OpenSettingsCommand = new RelayCommand(_ =>
        {
            var settingsItem = NavigationItems.FirstOrDefault(n => n.ViewModel is SettingsViewModel);
            if (settingsItem is not null)
            {
                SelectedNavigationItem = settingsItem;
                StatusText = "Opened Settings";
            }
        });

        OpenAboutCommand = new RelayCommand(_ =>
        {
            var aboutItem = NavigationItems.FirstOrDefault(n => n.ViewModel is AboutViewModel);
            if (aboutItem is not null)
            {
                SelectedNavigationItem = aboutItem;
                StatusText = "Opened About";
            }
        });

        OpenNotificationsCommand = new RelayCommand(_ =>
        {
            // Shows a fixed information message; no notification data is read.
            System.Windows.MessageBox.Show(System.Windows.Application.Current?.MainWindow, "No new notifications.", "Notifications", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        });

        ToggleThemeCommand = new RelayCommand(_ =>
        {
            // Any current mode other than Dark switches to Dark, and Dark switches to Light;
            // persist: true is passed on to ThemeService.Apply.
            var nextMode = ThemeService.Current == ThemeMode.Dark ? ThemeMode.Light : ThemeMode.Dark;
            ThemeService.Apply(nextMode, persist: true);
            StatusText = $"Theme switched to {nextMode}";
        });

        OpenExpiryMonitoringCommand = new RelayCommand(_ =>
        {
            var expiryItem = NavigationItems.FirstOrDefault(n => n.ViewModel is ExpiryMonitoringViewModel);
            if (expiryItem is not null)
            {
                SelectedNavigationItem = expiryItem;
                StatusText = "Opened Expiry Monitoring";
            }
        });

        OpenDiagnosticsCommand = new RelayCommand(_ =>
        {
            var diagnosticsItem = NavigationItems.FirstOrDefault(n => n.ViewModel is DiagnosticsViewModel);
            // The type pattern yields the typed view model needed for RefreshCommand. Execute runs
            // only when CanExecute(null) allows it, so opening Diagnostics here triggers a refresh
            // each time.
            if (diagnosticsItem?.ViewModel is DiagnosticsViewModel diagnosticsVm)
            {
                SelectedNavigationItem = diagnosticsItem;
                if (diagnosticsVm.RefreshCommand.CanExecute(null))
                {
                    diagnosticsVm.RefreshCommand.Execute(null);
                }

                StatusText = "Opened Diagnostics";
            }
        });

        OpenCreatePfxCommand = new RelayCommand(_ =>
        {
            var createPfxItem = NavigationItems.FirstOrDefault(n => n.ViewModel is CreatePfxViewModel);
            if (createPfxItem is not null)
            {
                SelectedNavigationItem = createPfxItem;
                StatusText = "Opened Create PFX";
            }
        });
    }

    /// <summary>
    /// Objects that are not NavigationItem are hidden, and a blank search shows everything.
    /// Otherwise the title must contain the text ignoring case; for example, "csr" keeps "CSR
    /// Validation" and "Create CSR".
    /// </summary>
    private bool FilterNavigation(object obj)
    {
        if (obj is not NavigationItem item)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(NavigationSearchText))
        {
            return true;
        }

        return item.Title.Contains(NavigationSearchText, StringComparison.OrdinalIgnoreCase);
    }

    private async Task OpenCertificateAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open certificate file",
            Filter = "Certificates|*.pfx;*.p12;*.cer;*.crt;*.der;*.pem|All files|*.*"
        };

        // A canceled file dialog returns with no state changed.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        string? password = null;
        var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // Unlike the install import, a canceled password prompt ends the open with a status
        // message instead of loading with a null password.
        if (ext is ".pfx" or ".p12")
        {
            var prompt = new PasswordPromptWindow { Owner = System.Windows.Application.Current.MainWindow };
            if (prompt.ShowDialog() == true)
            {
                password = prompt.Password;
            }
            else
            {
                StatusText = "Open canceled. PFX password was not provided.";
                return;
            }
        }

        var inspectVm = NavigationItems.Select(n => n.ViewModel).OfType<InspectViewModel>().FirstOrDefault();
        if (inspectVm is null)
        {
            return;
        }

        // Selecting before loading shows the Inspect view while the certificates load.
        SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.ViewModel == inspectVm);

        StatusText = "Loading certificate...";
        try
        {
            // Any exception from loading sets SecurityStatus to "Warning", and CurrentThumb keeps
            // its previous value.
            await inspectVm.LoadCertificatesFromPath(dlg.FileName, password);
            var selected = inspectVm.GetSelectedRawCertificate();
            // Uses the certificate Inspect selected after loading, or "-" when none;
            // SecurityStatus falls back to "Secure" when nothing was selected.
            CurrentThumb = selected?.Thumbprint ?? "-";
            StatusText = inspectVm.Status ?? "Ready";
            SecurityStatus = selected is not null ? "Loaded" : "Secure";
        }
        catch (Exception ex)
        {
            StatusText = "Failed to load: " + ex.Message;
            SecurityStatus = "Warning";
        }
    }

    /// <summary>
    /// Without an Inspect entry, this returns with nothing changed. Unlike OpenCertificateAsync, it
    /// loads the certificate before switching the view.
    /// </summary>
    public void OpenCertificateInInspect(X509Certificate2 certificate)
    {
        var inspectItem = NavigationItems.FirstOrDefault(n => n.ViewModel is InspectViewModel);
        if (inspectItem?.ViewModel is not InspectViewModel inspectVm)
        {
            return;
        }

        inspectVm.LoadCertificateForInspection(certificate);
        SelectedNavigationItem = inspectItem;
        CurrentThumb = certificate.Thumbprint ?? "-";
        SecurityStatus = "Loaded";
        StatusText = "Certificate opened from Expiry Monitoring";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument, C# supplies the calling member's name, so property setters raise their own
    /// name.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
