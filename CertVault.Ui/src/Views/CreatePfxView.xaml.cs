/*
 * Keeps two WPF PasswordBox controls in step with a CreatePfxViewModel by hand, because
 * PasswordBox.Password cannot be data-bound. Typing in either box copies its text into the view
 * model. When the view model raises PfxPasswordsCleared, the view empties both boxes, and a flag
 * stops that clearing from being copied back.
 */
using System;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using CertVault.Ui.ViewModels;

namespace CertVault.Ui.Views;

public partial class CreatePfxView : UserControl
{
    /// <summary>
    /// True only while OnPfxPasswordsCleared runs, so the PasswordChanged handlers ignore the
    /// clearing instead of writing empty strings back to the view model.
    /// </summary>
    private bool _updatingFromViewModel;

    public CreatePfxView()
    {
        InitializeComponent();
        // The event subscription follows the DataContext, so a replaced view model can no longer
        // clear this view's boxes.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CreatePfxViewModel oldVm)
        {
            oldVm.PfxPasswordsCleared -= OnPfxPasswordsCleared;
        }

        if (e.NewValue is CreatePfxViewModel newVm)
        {
            newVm.PfxPasswordsCleared += OnPfxPasswordsCleared;
        }
    }

    private void OnPfxPasswordsCleared(object? sender, EventArgs e)
    {
        // The try/finally resets the flag even if a Clear call throws; without it, later typing
        // would be ignored.
        _updatingFromViewModel = true;
        try
        {
            PfxPasswordBox.Clear();
            ConfirmPfxPasswordBox.Clear();
        }
        finally
        {
            _updatingFromViewModel = false;
        }
    }

    private void PfxPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingFromViewModel)
        {
            return;
        }

        // If either type check fails, the change is silently dropped.
        if (DataContext is CreatePfxViewModel vm && sender is PasswordBox passwordBox)
        {
            vm.PfxPassword = passwordBox.Password;
        }
    }

    private void ConfirmPfxPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingFromViewModel)
        {
            return;
        }

        if (DataContext is CreatePfxViewModel vm && sender is PasswordBox passwordBox)
        {
            vm.ConfirmPfxPassword = passwordBox.Password;
        }
    }
}
