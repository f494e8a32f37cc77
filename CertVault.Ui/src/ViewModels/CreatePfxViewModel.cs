/*
 * Drives a screen that writes a password-protected PFX file, either from a certificate already
 * selected in CertificateContext or from a separate certificate file and private key file, with
 * optional intermediate certificates. Every bound setter goes through OnPropertyChanged, which
 * also makes WPF re-query the commands, so CanValidatePair and CanCreatePfx track the current
 * inputs. In file mode the pair must pass ValidatePairAsync before CreatePfxAsync will run, and
 * changing either path discards that result. A private key password is asked for only when the key
 * file looks encrypted, is kept in _privateKeyPasswordSession between validation and creation, and
 * is wiped together with the PFX passwords once an export has been confirmed or declined. Each
 * Status change is also sent to DiagnosticsClient.
 */
using CertVault.Core.Services;
using CertVault.Ui.Services;
using CertVault.Ui.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CertVault.Ui.ViewModels
{
    public class CreatePfxViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One service instance handles both pair validation and every export path.
        /// </summary>
        private readonly PfxCreationService _pfxService = new();

        private string _certificateFilePath = string.Empty;
        private string _privateKeyFilePath = string.Empty;
        /// <summary>
        /// Set only from the password prompt during validation or creation, and cleared when the
        /// key path changes, by the clear command, or after an export attempt.
        /// </summary>
        private string? _privateKeyPasswordSession;

        /// <summary>
        /// Used in both modes; AddIntermediates keeps it free of case-insensitive duplicates.
        /// </summary>
        public ObservableCollection<string> IntermediateCertificatePaths { get; } = new();
        private string? _selectedIntermediate;

        private string _outputPfxPath = string.Empty;
        private string _pfxPassword = string.Empty;
        private string _confirmPfxPassword = string.Empty;

        /// <summary>
        /// Both default to true, so the screen starts in loaded-certificate mode and includes the
        /// loaded chain.
        /// </summary>
        private bool _includeLoadedChain = true;
        private bool _useLoadedCertificate = true;
        private bool _isBusy;
        /// <summary>
        /// These defaults match the values ResetPairValidation restores, so a fresh screen and a
        /// reset one look the same.
        /// </summary>
        private string _pairValidationStatus = "Not validated";
        private string _pairValidationKeyAlgorithm = "Unknown";
        private string _pairValidationCertificateAlgorithm = "Unknown";
        private bool _hasPairValidationAttempt;
        private bool _isPairValidated;
        private string _status = "Ready";

        public string CertificateFilePath
        {
            get => _certificateFilePath;
            set
            {
                _certificateFilePath = value;
                OnPropertyChanged();
                // Any assignment, even of the same path, drops the earlier validation, so
                // CanCreatePfx blocks export in file mode until the pair is validated again.
                ResetPairValidation();
            }
        }

        public string PrivateKeyFilePath
        {
            get => _privateKeyFilePath;
            set
            {
                _privateKeyFilePath = value;
                OnPropertyChanged();
                ResetPairValidation();
                // The stored password belongs to the previous key file, so a new key path forgets
                // it.
                ClearPrivateKeyPasswordSession();
            }
        }

        public string? SelectedIntermediate
        {
            get => _selectedIntermediate;
            set
            {
                _selectedIntermediate = value;
                OnPropertyChanged();
            }
        }

        public string OutputPfxPath
        {
            get => _outputPfxPath;
            set { _outputPfxPath = value; OnPropertyChanged(); }
        }

        public string PfxPassword
        {
            get => _pfxPassword;
            set { _pfxPassword = value; OnPropertyChanged(); }
        }

        public string ConfirmPfxPassword
        {
            get => _confirmPfxPassword;
            set { _confirmPfxPassword = value; OnPropertyChanged(); }
        }

        public bool IncludeLoadedChain
        {
            get => _includeLoadedChain;
            set { _includeLoadedChain = value; OnPropertyChanged(); }
        }

        public bool UseLoadedCertificate
        {
            get => _useLoadedCertificate;
            set
            {
                _useLoadedCertificate = value;
                OnPropertyChanged();
                // The computed properties that depend on this flag have no setters of their own,
                // so their change notices are raised here.
                OnPropertyChanged(nameof(IsFileMode));
                OnPropertyChanged(nameof(IsPairMismatch));
            }
        }

        public bool IsFileMode => !UseLoadedCertificate;

        /// <summary>
        /// An empty string counts as no password, but PromptForPrivateKeyPassword never returns
        /// blank text, so in practice only null means none.
        /// </summary>
        public bool HasPrivateKeyPasswordInSession => !string.IsNullOrEmpty(_privateKeyPasswordSession);

        public string PrivateKeyPasswordStatus =>
            HasPrivateKeyPasswordInSession
                ? "Password captured for current session."
                : "Password not captured.";

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(); }
        }

        public string PairValidationStatus
        {
            get => _pairValidationStatus;
            set { _pairValidationStatus = value; OnPropertyChanged(); }
        }

        public string PairValidationKeyAlgorithm
        {
            get => _pairValidationKeyAlgorithm;
            set { _pairValidationKeyAlgorithm = value; OnPropertyChanged(); }
        }

        public string PairValidationCertificateAlgorithm
        {
            get => _pairValidationCertificateAlgorithm;
            set { _pairValidationCertificateAlgorithm = value; OnPropertyChanged(); }
        }

        public bool HasPairValidationAttempt
        {
            get => _hasPairValidationAttempt;
            set
            {
                _hasPairValidationAttempt = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPairMismatch));
            }
        }

        public bool IsPairValidated
        {
            get => _isPairValidated;
            set
            {
                _isPairValidated = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPairMismatch));
            }
        }

        /// <summary>
        /// True only for a failed result in file mode; a canceled password prompt sets
        /// HasPairValidationAttempt to false, so that case shows no mismatch.
        /// </summary>
        public bool IsPairMismatch =>
            IsFileMode && HasPairValidationAttempt && !IsPairValidated;

        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
                // Every status text is logged, including the intermediate ones set during
                // validation and export.
                DiagnosticsClient.LogStatus("Create PFX", value);
            }
        }

        public ICommand BrowseCertificateCommand { get; }
        public ICommand BrowsePrivateKeyCommand { get; }
        public ICommand BrowseOutputCommand { get; }
        public ICommand AddIntermediatesCommand { get; }
        public ICommand RemoveIntermediateCommand { get; }
        public ICommand ClearIntermediatesCommand { get; }
        public ICommand ValidatePairCommand { get; }
        public ICommand CreatePfxCommand { get; }
        public ICommand ClearPrivateKeyPasswordCommand { get; }

        public CreatePfxViewModel()
        {
            BrowseCertificateCommand = new RelayCommand(_ => BrowseCertificate());
            BrowsePrivateKeyCommand = new RelayCommand(_ => BrowsePrivateKey());
            BrowseOutputCommand = new RelayCommand(_ => BrowseOutput());
            AddIntermediatesCommand = new RelayCommand(_ => AddIntermediates());
            // The command is disabled with no selection, and the null check still guards a direct
            // execution.
            RemoveIntermediateCommand = new RelayCommand(_ =>
            {
                if (SelectedIntermediate is not null)
                    IntermediateCertificatePaths.Remove(SelectedIntermediate);
            }, _ => SelectedIntermediate is not null);

            ClearIntermediatesCommand = new RelayCommand(_ => IntermediateCertificatePaths.Clear(),
                _ => IntermediateCertificatePaths.Count > 0);

            ValidatePairCommand = new RelayCommand(async _ => await ValidatePairAsync(), _ => CanValidatePair());
            CreatePfxCommand = new RelayCommand(async _ => await CreatePfxAsync(), _ => CanCreatePfx());
            ClearPrivateKeyPasswordCommand = new RelayCommand(_ =>
            {
                ClearPrivateKeyPasswordSession();
                Status = "Private key password cleared from session.";
            }, _ => HasPrivateKeyPasswordInSession);

            // Starts with a default file name on the desktop, so CanCreatePfx only waits for the
            // passwords (and, in file mode, validation).
            OutputPfxPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "certificate.pfx");
        }

        /// <summary>
        /// IsBusy blocks a second validation while one is running, and validation is offered only
        /// in file mode with both paths filled.
        /// </summary>
        private bool CanValidatePair() =>
            !IsBusy &&
            IsFileMode &&
            !string.IsNullOrWhiteSpace(CertificateFilePath) &&
            !string.IsNullOrWhiteSpace(PrivateKeyFilePath);

        /// <summary>
        /// Mirrors the guards in CreatePfxAsync; for example PfxPassword "abc" with
        /// ConfirmPfxPassword "abd" returns false, and in loaded mode no validation is required.
        /// </summary>
        private bool CanCreatePfx()
        {
            if (IsBusy) return false;
            if (string.IsNullOrWhiteSpace(OutputPfxPath)) return false;
            if (string.IsNullOrEmpty(PfxPassword)) return false;
            if (PfxPassword != ConfirmPfxPassword) return false;

            if (IsFileMode)
            {
                return HasPairValidationAttempt && IsPairValidated;
            }

            return true;
        }

        private void ResetPairValidation()
        {
            IsPairValidated = false;
            HasPairValidationAttempt = false;
            PairValidationStatus = "Not validated";
            PairValidationKeyAlgorithm = "Unknown";
            PairValidationCertificateAlgorithm = "Unknown";
        }

        private void ClearPrivateKeyPasswordSession()
        {
            _privateKeyPasswordSession = null;
            // The two computed password properties have no setters, so they are announced
            // explicitly after the field changes.
            OnPropertyChanged(nameof(HasPrivateKeyPasswordInSession));
            OnPropertyChanged(nameof(PrivateKeyPasswordStatus));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? PfxPasswordsCleared;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Forces WPF to call every command's CanExecute again, which is how buttons follow
            // property changes without per-command events.
            CommandManager.InvalidateRequerySuggested();
        }

        private void ClearPfxPasswords()
        {
            PfxPassword = string.Empty;
            ConfirmPfxPassword = string.Empty;
            // Raised after both values are emptied so subscribers can clear any password inputs of
            // their own.
            PfxPasswordsCleared?.Invoke(this, EventArgs.Empty);
        }

        private void ClearSensitiveCreateState()
        {
            // Used when the confirmation is declined and in the finally block of CreatePfxAsync.
            ClearPfxPasswords();
            ClearPrivateKeyPasswordSession();
        }

        private void BrowseCertificate()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select certificate file",
                Filter = "Certificate Files|*.cer;*.crt;*.pem|All files|*.*"
            };

            // ShowDialog returns a nullable bool; only true commits, so canceling leaves the path
            // and its validation untouched.
            if (dialog.ShowDialog() == true)
                CertificateFilePath = dialog.FileName;
        }

        private void BrowsePrivateKey()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select private key file",
                Filter = "Private Key Files|*.key;*.pem;*.p8|All files|*.*"
            };

            if (dialog.ShowDialog() == true)
                PrivateKeyFilePath = dialog.FileName;
        }

        private void AddIntermediates()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select intermediate/CA certificate files (optional)",
                Filter = "Certificate Files|*.cer;*.crt;*.pem;*.p7b;*.p7c|All files|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() != true)
                return;

            foreach (var file in dialog.FileNames)
            {
                // Paths differing only in case count once: with "C:\a.crt" listed, "c:\A.CRT" is
                // skipped, and the same holds within a single multi-selection because each added
                // file joins the list.
                if (!IntermediateCertificatePaths.Contains(file, StringComparer.OrdinalIgnoreCase))
                    IntermediateCertificatePaths.Add(file);
            }
        }

        private void BrowseOutput()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save PFX",
                Filter = "PKCS#12 (*.pfx)|*.pfx|All files|*.*",
                FileName = string.IsNullOrWhiteSpace(OutputPfxPath) ? "certificate.pfx" : Path.GetFileName(OutputPfxPath)
            };

            if (dialog.ShowDialog() == true)
                OutputPfxPath = dialog.FileName;
        }

        private async Task ValidatePairAsync()
        {
            if (string.IsNullOrWhiteSpace(CertificateFilePath) || string.IsNullOrWhiteSpace(PrivateKeyFilePath))
            {
                PairValidationStatus = "Select certificate and private key files";
                IsPairValidated = false;
                HasPairValidationAttempt = false;
                return;
            }

            // Only a key that looks encrypted is given the session password; an unencrypted key
            // always gets null.
            var encryptedKey = IsEncryptedPrivateKeyPemFile(PrivateKeyFilePath);
            var passwordToUse = encryptedKey
                ? _privateKeyPasswordSession
                : null;

            try
            {
                IsBusy = true;
                PairValidationStatus = "Validating certificate/key pair...";

                // Repeats until the service gives a usable result or the user cancels the password
                // prompt.
                while (true)
                {
                    var result = await _pfxService.ValidateCertificatePrivateKeyPairAsync(
                        CertificateFilePath,
                        PrivateKeyFilePath,
                        passwordToUse);

                    // A result is final when the key is unencrypted, the pair matched, or a key
                    // algorithm was found; an encrypted key with algorithm "Unknown" is taken as
                    // unreadable, e.g. a first pass with no stored password leads to a prompt and
                    // a second pass with the entered one.
                    if (!encryptedKey || result.IsMatch || result.KeyAlgorithm != "Unknown")
                    {
                        HasPairValidationAttempt = true;
                        IsPairValidated = result.IsMatch;
                        PairValidationStatus = result.Message;
                        PairValidationKeyAlgorithm = result.KeyAlgorithm;
                        PairValidationCertificateAlgorithm = result.CertificatePublicKeyAlgorithm;
                        Status = result.Message;
                        return;
                    }

                    var promptedPassword = PromptForPrivateKeyPassword(
                        "Private key password required",
                        "The private key appears encrypted. Enter password to validate.");

                    // Null covers both a closed dialog and a blank entry.
                    if (promptedPassword is null)
                    {
                        HasPairValidationAttempt = false;
                        IsPairValidated = false;
                        PairValidationStatus = "Validation canceled. Password not provided.";
                        PairValidationKeyAlgorithm = "Unknown";
                        PairValidationCertificateAlgorithm = "Unknown";
                        Status = PairValidationStatus;
                        return;
                    }

                    // Kept for the later export so an encrypted key usually needs no second
                    // prompt.
                    _privateKeyPasswordSession = promptedPassword;
                    OnPropertyChanged(nameof(HasPrivateKeyPasswordInSession));
                    OnPropertyChanged(nameof(PrivateKeyPasswordStatus));
                    passwordToUse = _privateKeyPasswordSession;
                }
            }
            catch (Exception ex)
            {
                // An exception counts as a failed attempt, so IsPairMismatch turns true, unlike
                // the canceled prompt above.
                HasPairValidationAttempt = true;
                IsPairValidated = false;
                PairValidationStatus = $"Validation failed: {ex.Message}";
                PairValidationKeyAlgorithm = "Unknown";
                PairValidationCertificateAlgorithm = "Unknown";
                Status = PairValidationStatus;
            }
            finally
            {
                // Runs on every exit, including the returns inside the loop.
                IsBusy = false;
            }
        }

        private async Task CreatePfxAsync()
        {
            // These guards repeat CanCreatePfx so a direct call still ends with a status message;
            // returning here leaves all passwords in place.
            if (string.IsNullOrWhiteSpace(OutputPfxPath))
            {
                Status = "Select output PFX path";
                return;
            }

            if (string.IsNullOrEmpty(PfxPassword))
            {
                Status = "Provide PFX password";
                return;
            }

            if (PfxPassword != ConfirmPfxPassword)
            {
                Status = "PFX passwords do not match";
                return;
            }

            // The export is confirmed first because the PFX holds private key material; declining
            // also wipes the passwords.
            var confirmed = MessageBox.Show(
                Application.Current?.MainWindow,
                "You are about to export a PFX package containing private key material. Continue?",
                "Create PFX",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmed != MessageBoxResult.Yes)
            {
                Status = "PFX creation canceled";
                ClearSensitiveCreateState();
                return;
            }

            // IsBusy is set before the try, so the finally resets it and wipes the sensitive state
            // on every later return, including the early "No loaded certificate selected" exit.
            IsBusy = true;
            Status = "Creating PFX...";
            try
            {
                if (UseLoadedCertificate)
                {
                    // Loaded mode exports the certificate selected in CertificateContext, which
                    // must carry a private key.
                    var loadedCert = CertificateContext.GetSelected();
                    if (loadedCert is null)
                    {
                        Status = "No loaded certificate selected";
                        return;
                    }

                    if (!loadedCert.HasPrivateKey)
                    {
                        Status = "Selected loaded certificate has no private key";
                        return;
                    }

                    var hasExtraIntermediates = IntermediateCertificatePaths.Count > 0;
                    // && binds tighter than ||, so this reads (IncludeLoadedChain && more than one
                    // loaded certificate) || hasExtraIntermediates; with the chain excluded and
                    // one intermediate, the collection holds just the selected certificate and
                    // that intermediate.
                    if (IncludeLoadedChain && CertificateContext.Certificates.Count > 1 || hasExtraIntermediates)
                    {
                        var collection = new X509Certificate2Collection();

                        if (IncludeLoadedChain)
                        {
                            foreach (var cert in CertificateContext.Certificates)
                                collection.Add(cert);
                        }

                        // Thumbprint checks keep the selected certificate and each intermediate
                        // from appearing twice when it is already in the loaded chain.
                        if (!PfxCreationService.ContainsThumbprint(collection, loadedCert))
                            collection.Add(loadedCert);

                        var intermediateCerts = PfxCreationService.LoadCertificatesFromFiles(IntermediateCertificatePaths.ToList());
                        foreach (var extraCert in intermediateCerts)
                        {
                            if (!PfxCreationService.ContainsThumbprint(collection, extraCert))
                                collection.Add(extraCert);
                        }

                        await _pfxService.CreateFromCertificateCollectionAsync(collection, OutputPfxPath, PfxPassword);
                    }
                    else
                    {
                        // A single certificate with no extra chain goes through the simpler
                        // single-certificate export.
                        await _pfxService.CreateFromCertificateAsync(loadedCert, OutputPfxPath, PfxPassword);
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(CertificateFilePath) || string.IsNullOrWhiteSpace(PrivateKeyFilePath))
                    {
                        Status = "Select certificate and private key files";
                        return;
                    }

                    // Repeats the CanCreatePfx rule to give a status message if validation is
                    // missing or failed.
                    if (!HasPairValidationAttempt || !IsPairValidated)
                    {
                        Status = "Validate a matching certificate/key pair before creating PFX.";
                        return;
                    }

                    // Uses the same encryption detection as validation, so a password captured
                    // there is reused here.
                    var encryptedKey = IsEncryptedPrivateKeyPemFile(PrivateKeyFilePath);
                    var passwordToUse = encryptedKey
                        ? _privateKeyPasswordSession
                        : null;

                    while (true)
                    {
                        try
                        {
                            await _pfxService.CreateFromPemFilesAsync(
                                CertificateFilePath,
                                PrivateKeyFilePath,
                                passwordToUse,
                                OutputPfxPath,
                                PfxPassword,
                                IntermediateCertificatePaths.ToList());
                            break;
                        }
                        catch (CryptographicException) when (encryptedKey)
                        {
                            var promptedPassword = PromptForPrivateKeyPassword(
                                "Private key password required",
                                "Password is required (or incorrect). Enter private key password to continue.");

                            if (promptedPassword is null)
                            {
                                // This return still passes through the finally, which clears the
                                // passwords.
                                Status = "PFX creation canceled. Password not provided.";
                                return;
                            }

                            _privateKeyPasswordSession = promptedPassword;
                            OnPropertyChanged(nameof(HasPrivateKeyPasswordInSession));
                            OnPropertyChanged(nameof(PrivateKeyPasswordStatus));
                            passwordToUse = _privateKeyPasswordSession;
                        }
                    }
                }

                // Reached only after one of the export calls returned without throwing.
                Status = "PFX created successfully";
                MessageBox.Show(
                    Application.Current?.MainWindow,
                    "PFX created successfully.",
                    "Create PFX",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Status = $"PFX creation failed: {ex.Message}";
                MessageBox.Show(
                    Application.Current?.MainWindow,
                    $"PFX creation failed: {ex.Message}",
                    "Create PFX",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                // Every attempt past the confirmation, whether it succeeds, fails or stops early,
                // ends with the PFX passwords and the key password erased.
                ClearSensitiveCreateState();
            }
        }

        /// <summary>
        /// Looks for the PEM headers of an encrypted PKCS#8 key or of a legacy RSA key with a
        /// DEK-Info line; if the file cannot be read it returns false, so the key is treated as
        /// unencrypted and the service call reports the error.
        /// </summary>
        private static bool IsEncryptedPrivateKeyPemFile(string privateKeyPath)
        {
            try
            {
                var text = File.ReadAllText(privateKeyPath);
                return text.Contains("BEGIN ENCRYPTED PRIVATE KEY") ||
                    (text.Contains("BEGIN RSA PRIVATE KEY") && text.Contains("DEK-Info:"));
            }
            catch
            {
                return false;
            }
        }

        private static string? PromptForPrivateKeyPassword(string title, string prompt)
        {
            var dialog = new PasswordPromptWindow(title, prompt)
            {
                Owner = Application.Current?.MainWindow
            };

            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            // Blank or whitespace-only input is treated like cancel, so such a password can never
            // be submitted.
            return string.IsNullOrWhiteSpace(dialog.Password) ? null : dialog.Password;
        }
    }
}
