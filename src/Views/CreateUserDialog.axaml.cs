/*
 * Collects email, display name, role and license choice for a new user, and closes with a
 * CreateUserDialogResult or with null. Role index 1 means Admin. Every other index, including no
 * selection (-1), means Standard. OnRoleChanged keeps the license checkbox checked for both roles.
 * It disables the checkbox for Admin, so an admin result always carries AssignLicense true.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Views;

public partial class CreateUserDialog : Window
{
    public CreateUserDialog()
    {
        InitializeComponent();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnRoleChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Guards against a selection event raised before the checkbox field is set.
        if (AssignLicenseBox == null)
        {
            return;
        }

        var isStandard = RoleBox.SelectedIndex != 1;
        AssignLicenseBox.IsEnabled = isStandard;
        // Every role change re-checks the box, discarding an earlier uncheck.
        AssignLicenseBox.IsChecked = true;
        AssignLicenseBox.Content = isStandard
            ? "Assign license seat"
            : "Administrator seat (automatic)";
    }

    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email))
        {
            // A blank or whitespace-only email closes with null, the same result as Cancel.
            Close(null);
            return;
        }

        // Whitespace-only input becomes null rather than an empty string.
        var displayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text)
            ? null
            : DisplayNameBox.Text!.Trim();

        var role = UserRole.Standard;
        if (RoleBox.SelectedIndex == 1)
        {
            role = UserRole.Admin;
        }

        var result = new CreateUserDialogResult(
            email,
            displayName,
            role,
            AssignLicenseBox.IsChecked == true);

        Close(result);
    }
}
