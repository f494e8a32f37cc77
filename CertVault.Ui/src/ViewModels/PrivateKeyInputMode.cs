/*
 * Two choices for private key input: pasted text or a file.
 */
namespace CertVault.Ui.ViewModels;

public enum PrivateKeyInputMode
{
    Paste,
    File
}
