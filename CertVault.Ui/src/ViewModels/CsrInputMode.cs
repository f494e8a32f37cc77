/*
 * Two choices for CSR input: pasted text or a file.
 */
namespace CertVault.Ui.ViewModels;

public enum CsrInputMode
{
    Paste,
    File
}
