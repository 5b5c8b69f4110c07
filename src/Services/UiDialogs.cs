/*
 * Shows the app's rename, confirm and alert dialogs modally over an owner window. The owner is the
 * window passed to the constructor, or else one picked from the desktop application lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Services;

public sealed class UiDialogs : IUiDialogs
{
    private readonly Window? _owner;

    public UiDialogs(Window? owner = null)
    {
        _owner = owner;
    }

    private Window? ResolveOwner()
    {
        if (_owner is Window)
        {
            return _owner;
        }

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            // Windows are tried in this order: the active window, any visible window, the main
            // window if it is visible, then any window. The result is null outside a classic
            // desktop lifetime.
            return desktopLifetime.Windows.FirstOrDefault(window => window.IsActive)
                ?? desktopLifetime.Windows.FirstOrDefault(window => window.IsVisible)
                ?? (desktopLifetime.MainWindow is { IsVisible: true } ? desktopLifetime.MainWindow : null)
                ?? desktopLifetime.Windows.FirstOrDefault();
        }

        return null;
    }

    private Window GetRequiredOwner()
    {
        // Rename and confirm prompts need an owner and throw when none is found; only AlertAsync
        // can run without one.
        return ResolveOwner() ?? throw new InvalidOperationException("No active window available for dialog owner.");
    }
    public async Task<string?> PromptRenameGroupAsync(string currentName, string title)
    {
        Window owner = GetRequiredOwner();
        var dialog = new RenameGroupDialog(currentName, title);
        return await dialog.ShowDialog<string?>(owner);
    }

    public async Task<bool> ConfirmAsync(
        string title,
        string message,
        string confirmText = "Delete",
        string cancelText = "Cancel")
    {
        Window owner = GetRequiredOwner();
        var dialog = new ConfirmDialog(title, message, confirmText, cancelText);
        // Closing the dialog without a result yields null, which counts as not confirmed.
        return await dialog.ShowDialog<bool?>(owner) == true;
    }

    public async Task AlertAsync(string title, string message)
    {
        var dialog = new AlertDialog(title, message);
        Window? owner = ResolveOwner();
        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
            return;
        }

        // Without an owner, the alert is shown non-modally and the task completes at once, without
        // waiting for the alert to close.
        dialog.Show();
        await Task.CompletedTask;
    }
}
