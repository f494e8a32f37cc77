/*
 * Modal window that collects one password; it is its own DataContext, so its XAML can bind to
 * PromptText. OK stores the typed text in Password and makes ShowDialog return true; Cancel
 * returns false and leaves Password unset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace CertVault.Ui.Views;

public partial class PasswordPromptWindow : Window
{
    public string? Password { get; private set; }
    public string PromptText { get; set; } = "Enter password:";

    public PasswordPromptWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    public PasswordPromptWindow(string title, string promptText) : this()
    {
        Title = title;
        PromptText = promptText;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Password = PasswordBox.Password;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
