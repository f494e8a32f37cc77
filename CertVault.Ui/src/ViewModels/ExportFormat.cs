/*
 * Three named export format choices: DerCer, Pem and P7b.
 */
namespace CertVault.Ui.ViewModels;

public enum ExportFormat
{
    DerCer,
    Pem,
    P7b
}
