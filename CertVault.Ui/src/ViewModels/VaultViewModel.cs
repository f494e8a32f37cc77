/*
 * Holds a list of named secrets for the Vault page and lets the user add, remove and copy them. It
 * also writes or reads the whole list as one encrypted backup file. Save serializes Items to UTF-8
 * JSON, encrypts the bytes with a password taken from PasswordPromptWindow and writes them to the
 * path picked in a save dialog. Open runs the same steps in reverse, and it checks the file's
 * format before asking for a password. Every outcome is reported through Status, which
 * ViewModelBase also sends to the diagnostics log under ModuleName "Vault".
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Views;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

/// <summary>
/// Keeps named secrets and saves or opens them as a password-protected backup file, encrypted with
/// PasswordCrypto.
/// </summary>
public class VaultViewModel : ViewModelBase
{
    /// <summary>
    /// Stored in DisplayValue of each added item in place of the secret. The real text stays in
    /// Value, and Value is what gets copied and saved.
    /// </summary>
    private const string Mask = "********";
    /// <summary>
    /// The dialog filter is pairs of label and pattern separated by '|': backup files first, then
    /// all files.
    /// </summary>
    private const string BackupFilter = "CertVault backup (*.cvault)|*.cvault|All files|*.*";
    private string _newName = string.Empty;
    private string _newValue = string.Empty;
    private VaultItem? _selectedItem;

    public VaultViewModel()
    {
        // The second lambda of each command is its can-execute predicate. Adding needs a name with
        // non-whitespace text, while an empty value is allowed.
        AddCommand = new RelayCommand(_ => Add(), _ => !string.IsNullOrWhiteSpace(NewName));
        RemoveCommand = new RelayCommand(_ => Items.Remove(SelectedItem!), _ => SelectedItem is not null);
        CopyValueCommand = new RelayCommand(_ =>
        {
            Clipboard.SetText(SelectedItem!.Value);
            Status = $"Value of '{SelectedItem.Name}' copied.";
        }, _ => SelectedItem is not null);
        // Saving is offered only while the vault holds at least one item. Opening needs no
        // selection and no items.
        SaveCommand = new RelayCommand(_ => Save(), _ => Items.Count > 0);
        OpenCommand = new RelayCommand(_ => Open());
    }

    protected override string ModuleName => "Vault";

    public ObservableCollection<VaultItem> Items { get; } = new();
    public VaultItem? SelectedItem { get => _selectedItem; set => Set(ref _selectedItem, value); }
    public string NewName { get => _newName; set => Set(ref _newName, value); }
    public string NewValue { get => _newValue; set => Set(ref _newValue, value); }

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand CopyValueCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand OpenCommand { get; }

    private void Add()
    {
        // The name is trimmed, but the value is stored exactly as typed, spaces included.
        Items.Add(new VaultItem { Name = NewName.Trim(), Value = NewValue, DisplayValue = Mask });
        Status = $"Added '{NewName.Trim()}'.";
        // Both fields are cleared afterwards, so NewName is blank again and the add predicate
        // fails until a new name is typed.
        NewName = NewValue = string.Empty;
    }

    private void Save()
    {
        var dialog = new SaveFileDialog { Filter = BackupFilter, FileName = "vault.cvault" };
        // ShowDialog returns bool?, so anything but true, null included, means the dialog was
        // canceled and nothing is written.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var password = Prompt("Backup password", "Choose a password to protect the backup.");
        // A canceled prompt (null) and an empty password both stop the save before any file is
        // written.
        if (string.IsNullOrEmpty(password))
        {
            Status = "Save canceled. A backup password is required.";
            return;
        }

        try
        {
            // The whole collection is serialized with the real values in Value.
            var plain = JsonSerializer.SerializeToUtf8Bytes(Items);
            File.WriteAllBytes(dialog.FileName, PasswordCrypto.Encrypt(plain, password));
            // The plaintext JSON bytes are overwritten once the encrypted copy has been written,
            // so the readable copy does not stay in this array.
            CryptographicOperations.ZeroMemory(plain);
            Status = $"Saved {Items.Count} secret(s) to {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Status = "Save failed: " + ex.Message;
        }
    }

    private void Open()
    {
        var dialog = new OpenFileDialog { Filter = BackupFilter };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var data = File.ReadAllBytes(dialog.FileName);
            // The format check comes before the password prompt, so a file of another kind is
            // reported without asking for a password.
            if (!PasswordCrypto.IsEncrypted(data))
            {
                Status = Path.GetFileName(dialog.FileName) + " is not a password-protected CertVault backup.";
                return;
            }

            var password = Prompt("Backup password", "Enter the password of the backup.");
            // Only a canceled prompt stops here. Unlike Save, an empty password is passed on to
            // Decrypt.
            if (password is null)
            {
                Status = "Open canceled.";
                return;
            }

            var plain = PasswordCrypto.Decrypt(data, password);
            // A JSON literal null gives an empty list, which then empties the vault.
            var items = JsonSerializer.Deserialize<List<VaultItem>>(plain) ?? [];
            CryptographicOperations.ZeroMemory(plain);
            // Clear runs only after decryption and parsing have succeeded. If either throws one of
            // the filtered exceptions, the current Items stay as they were.
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            Status = $"Opened {Items.Count} secret(s) from {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Only the listed exception types become a status message; any other exception
            // propagates.
            Status = ex.Message;
        }
    }

    private static string? Prompt(string title, string text)
    {
        // Owner is the main window when an Application exists and null otherwise. The typed
        // password is returned only when the dialog was confirmed.
        var dialog = new PasswordPromptWindow(title, text) { Owner = Application.Current?.MainWindow };
        return dialog.ShowDialog() == true ? dialog.Password : null;
    }
}
