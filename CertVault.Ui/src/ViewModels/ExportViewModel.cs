using System.Security.Cryptography;
using System.Windows.Input;
using CertVault.Core.Services;
using CertVault.Ui.Services;
using Microsoft.Win32;

namespace CertVault.Ui.ViewModels;

/// <summary>Saves the certificate selected in Inspect as DER, PEM or PKCS#7.</summary>
public class ExportViewModel : ViewModelBase
{
    private ExportFormat _selectedFormat = ExportFormat.DerCer;

    public ExportViewModel()
    {
        // Enabled only while CertificateContext reports a selection; Export checks again because
        // the selection can change between the query and the click.
        ExportCommand = new RelayCommand(_ => Export(), _ => CertificateContext.GetSelected() is not null);
    }

    protected override string ModuleName => "Export";

    public ExportFormat SelectedFormat { get => _selectedFormat; set => Set(ref _selectedFormat, value); }

    public ICommand ExportCommand { get; }

    private void Export()
    {
        var cert = CertificateContext.GetSelected();
        if (cert is null)
        {
            Status = "No certificate selected in Inspect.";
            return;
        }

        // Every format other than Pem and P7b, DerCer included, falls to the .cer entry.
        var (filter, fileName) = SelectedFormat switch
        {
            ExportFormat.Pem => ("PEM (*.pem)|*.pem", "certificate.pem"),
            ExportFormat.P7b => ("PKCS#7 (*.p7b)|*.p7b", "certificate.p7b"),
            _ => ("DER certificate (*.cer)|*.cer", "certificate.cer")
        };
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // PEM is written as text; DER and PKCS#7 are written as raw bytes.
            if (SelectedFormat == ExportFormat.Pem)
            {
                File.WriteAllText(dialog.FileName, CertificateConverterService.ToPem([cert]));
            }
            else
            {
                File.WriteAllBytes(dialog.FileName, SelectedFormat == ExportFormat.P7b
                    ? CertificateConverterService.ToP7b([cert])
                    : CertificateConverterService.ToDer(cert));
            }
            Status = "Exported to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Exception types other than the three listed are not caught here and leave the
            // method.
            Status = "Export failed: " + ex.Message;
        }
    }
}
