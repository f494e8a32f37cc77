/*
 * Drives a chain-building screen: the user picks a leaf certificate file (or a bundle) plus
 * optional extra certificate files, then either sorts all supplied certificates into a chain or
 * builds a chain from the leaf, optionally fetching missing issuers online. File parsing and the
 * chain work run on a background task. The result is stored in _result, which fills the displayed
 * chain and notes and also enables the three save commands. Saving filters that stored chain by
 * whether the leaf and self-issued roots are wanted, then writes PEM or PKCS#7 output.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Services;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

public class ChainBuilderViewModel : ViewModelBase
{
    private readonly CertificateConverterService _converter = new();
    private readonly ChainBuilderService _service = new();

    private ChainBuildResult? _result;
    private string _leafPath = string.Empty;
    private string? _selectedAdditional;
    private bool _allowOnlineFetch = true;
    private bool _includeRoot;
    private bool _isBusy;
    private string _resultSummary = "Select a certificate and press Build Chain.";
    /// <summary>
    /// Path of the temporary PEM that UseLoaded writes for the in-memory selection; it becomes
    /// LeafPath.
    /// </summary>
    private string? _loadedSelectionTempLeaf;

    public ChainBuilderViewModel()
    {
        BrowseLeafCommand = new RelayCommand(_ => BrowseLeaf());
        // Enabled only while the shared context has a selected certificate.
        UseLoadedCommand = new RelayCommand(_ => UseLoaded(), _ => CertificateContext.GetSelected() is not null);
        AddAdditionalCommand = new RelayCommand(_ => AddAdditional());
        RemoveAdditionalCommand = new RelayCommand(_ => { if (SelectedAdditional is not null) AdditionalPaths.Remove(SelectedAdditional); }, _ => SelectedAdditional is not null);
        // Both build commands need a leaf path and no build in progress. The save commands depend
        // on _result, which BuildAsync clears first, so they stay disabled during a build and
        // after a failed one.
        BuildCommand = new RelayCommand(async _ => await BuildAsync(false), _ => !IsBusy && !string.IsNullOrWhiteSpace(LeafPath));
        OrderBundleCommand = new RelayCommand(async _ => await BuildAsync(true), _ => !IsBusy && !string.IsNullOrWhiteSpace(LeafPath));
        SaveFullChainCommand = new RelayCommand(_ => SavePem(true), _ => _result is not null);
        SaveIntermediatesCommand = new RelayCommand(_ => SavePem(false), _ => _result is not null);
        SaveP7bCommand = new RelayCommand(_ => SaveP7b(), _ => _result is not null);
    }

    public ObservableCollection<string> AdditionalPaths { get; } = new();
    public ObservableCollection<string> ChainItems { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();

    public string LeafPath { get => _leafPath; set => Set(ref _leafPath, value); }
    public string? SelectedAdditional { get => _selectedAdditional; set => Set(ref _selectedAdditional, value); }
    public bool AllowOnlineFetch { get => _allowOnlineFetch; set => Set(ref _allowOnlineFetch, value); }
    public bool IncludeRoot { get => _includeRoot; set => Set(ref _includeRoot, value); }
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string ResultSummary { get => _resultSummary; set => Set(ref _resultSummary, value); }

    public ICommand BrowseLeafCommand { get; }
    public ICommand UseLoadedCommand { get; }
    public ICommand AddAdditionalCommand { get; }
    public ICommand RemoveAdditionalCommand { get; }
    public ICommand BuildCommand { get; }
    public ICommand OrderBundleCommand { get; }
    public ICommand SaveFullChainCommand { get; }
    public ICommand SaveIntermediatesCommand { get; }
    public ICommand SaveP7bCommand { get; }

    protected override string ModuleName => "Chain Builder";

    private void BrowseLeaf()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select the server certificate (or a bundle)",
            Filter = "Certificates|*.pem;*.crt;*.cer;*.der;*.p7b|All files|*.*"
        };
        if (dialog.ShowDialog() == true) LeafPath = dialog.FileName;
    }

    private void AddAdditional()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select intermediate / root certificates",
            Filter = "Certificates|*.pem;*.crt;*.cer;*.der;*.p7b|All files|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        // Paths are compared ignoring case, so picking the same file again, even with different
        // casing, adds nothing.
        foreach (var name in dialog.FileNames)
            if (!AdditionalPaths.Contains(name, StringComparer.OrdinalIgnoreCase)) AdditionalPaths.Add(name);
    }

    private void UseLoaded()
    {
        var cert = CertificateContext.GetSelected();
        if (cert is null) return;
        // The selected certificate exists only in memory, so it is written to a PEM file under the
        // user temp folder for the file-based build. The file name includes the thumbprint, so
        // using the same certificate again overwrites that file.
        var temp = Path.Combine(Path.GetTempPath(), "RaldeVel");
        Directory.CreateDirectory(temp);
        _loadedSelectionTempLeaf = Path.Combine(temp, $"loaded-{cert.Thumbprint}.pem");
        File.WriteAllText(_loadedSelectionTempLeaf, cert.ExportCertificatePem());
        LeafPath = _loadedSelectionTempLeaf;

        // Every other loaded certificate goes into one chain PEM, which is offered as an
        // additional source and added to the list only once.
        var others = CertificateContext.Certificates.Where(c => c.Thumbprint != cert.Thumbprint).ToList();
        if (others.Count > 0)
        {
            var path = Path.Combine(temp, $"loaded-chain-{cert.Thumbprint}.pem");
            File.WriteAllText(path, CertificateConverterService.ToPem(others));
            if (!AdditionalPaths.Contains(path)) AdditionalPaths.Add(path);
        }
        Status = "Using the certificate loaded in Inspect.";
    }

    private async Task BuildAsync(bool orderOnly)
    {
        IsBusy = true;
        _result = null;
        ChainItems.Clear();
        Notes.Clear();

        try
        {
            // Inputs are read here, on the UI thread, so the background task never touches bound
            // properties or the observable collection.
            var online = AllowOnlineFetch;
            var leafPath = LeafPath;
            var additional = AdditionalPaths.ToList();

            var result = await Task.Run(() =>
            {
                var leafCollection = _converter.Load(leafPath);
                var leaf = leafCollection.Certificates.Cast<X509Certificate2>().ToList();

                var extra = additional
                    .SelectMany(p => _converter.Load(p).Certificates.Cast<X509Certificate2>())
                    .ToList();

                // Order mode treats every certificate from all files as one bundle and only sorts
                // it.
                if (orderOnly)
                {
                    return _service.OrderBundle(leaf.Concat(extra));
                }
                else
                {
                    // Build mode lets the leaf file be a bundle. Its certificates are ordered and
                    // the first one becomes the leaf, falling back to the first parsed certificate
                    // if the ordering returns none. The rest join the extra certificates as
                    // candidate issuers. If the file yields no certificates, leaf[0] throws
                    // ArgumentOutOfRangeException, which the ArgumentException filter below
                    // catches.
                    var ordered = _service.OrderBundle(leaf);
                    var leafResolved = ordered.Ordered.FirstOrDefault() ?? leaf[0];
                    return _service.Build(leafResolved, leaf.Where(c => c.Thumbprint != leafResolved.Thumbprint).Concat(extra), online);
                }
            });

            _result = result;

            var index = 0;
            foreach (var cert in result.Ordered)
            {
                // Position 0 is always labelled Leaf. Later entries whose subject equals their
                // issuer (ignoring case) are labelled Root, and the others Intermediate with their
                // position. For example, [leaf, issuing CA, root] gives Leaf, Intermediate 1,
                // Root.
                var role = index == 0 ? "Leaf" :
                    string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase) ? "Root" : $"Intermediate {index}";
                ChainItems.Add($"{role}: {cert.GetNameInfo(X509NameType.SimpleName, false)}   (expires {cert.NotAfter:d})");
                index++;
            }
            foreach (var note in result.Notes) Notes.Add(note);

            ResultSummary = result.IsComplete ? $"Complete chain with {result.Ordered.Count} certificate(s), ending at a root." : $"Incomplete chain: {result.Ordered.Count} certificate(s) found, no root reached.";
            Status = orderOnly ? "Bundle ordered." : (result.IsComplete ? "Chain built successfully." : "Chain built, but it is incomplete.");
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or InvalidOperationException or ArgumentException)
        {
            // Only these exception types and their subclasses are reported here; the finally
            // clears IsBusy on every path.
            ResultSummary = "Could not build the chain.";
            Status = "Chain build failed: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    private IEnumerable<X509Certificate2> Selected(bool includeLeaf)
    {
        // Reached only when _result is set, which the save commands' CanExecute ensures. Skip(1)
        // drops the leaf, and the root filter drops any self-issued certificate. For example, with
        // [leaf, intermediate, root] and IncludeRoot off, SavePem(false) writes only the
        // intermediate.
        var certs = _result!.Ordered.AsEnumerable();
        if (!includeLeaf) certs = certs.Skip(1);
        if (!IncludeRoot) certs = certs.Where(c => !string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase));
        return certs;
    }

    private void SavePem(bool includeLeaf)
    {
        var certs = Selected(includeLeaf).ToList();
        // An empty selection, such as a leaf-only chain with the leaf excluded, returns before any
        // dialog opens.
        if (certs.Count == 0) { Status = "Nothing to save for this selection."; return; }

        var dialog = new SaveFileDialog { Filter = "PEM (*.pem)|*.pem", FileName = includeLeaf ? "fullchain.pem" : "chain.pem" };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, ChainBuilderService.ToPem(certs));
        Status = $"Saved {certs.Count} certificate(s) to {dialog.FileName}";
    }

    private void SaveP7b()
    {
        // The P7B always includes the leaf and follows the IncludeRoot choice.
        var certs = Selected(true).ToList();
        var dialog = new SaveFileDialog { Filter = "PKCS#7 (*.p7b)|*.p7b", FileName = "chain.p7b" };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllBytes(dialog.FileName, CertificateConverterService.ToP7b(certs));
        Status = $"Saved {certs.Count} certificate(s) to {dialog.FileName}";
    }
}
