/*
 * Code-behind for a settings page. It binds a SettingsViewModel as the page's data context and an
 * UpdatesViewModel to the Updates control, then routes button clicks to view-model calls,
 * workspace transitions and alert dialogs. The IsTransitioning flag is shared by the refresh and
 * connect/disconnect flows so they cannot overlap. Both flows disable SettingsContent while
 * running and re-enable it in a finally block. Connecting or disconnecting first settles unsaved
 * preferences, which may call SaveAsync. Closing only raises ReturnRequested for whatever hosts
 * the page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class SettingsPage : UserControl
{
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Stays null until SetWorkspaceRefresh is called, and OnRefreshConnections returns at once
    /// while it is null.
    /// </summary>
    private Func<Task>? _refreshWorkspace;
    public SettingsViewModel ViewModel => _vm;
    public event EventHandler? ReturnRequested;
    /// <summary>
    /// True only while a refresh or a workspace change runs; any further click in that time returns
    /// without doing anything.
    /// </summary>
    public bool IsTransitioning { get; private set; }

    // Required by the Avalonia XAML loader and the designer.
    [Obsolete("Parameterless ctor is for XAML loader/design-time only.")]
    public SettingsPage() : this(Program.Services.GetRequiredService<SettingsViewModel>(), Program.Services.GetRequiredService<UpdatesViewModel>()) { }
    public SettingsPage(SettingsViewModel vm, UpdatesViewModel updates)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;
        Updates.DataContext = updates;
    }

    public void SetWorkspaceRefresh(Func<Task> refresh)
    {
        _refreshWorkspace = refresh ?? throw new ArgumentNullException(nameof(refresh));
        // The refresh button is enabled in the same step that stores the callback it will invoke.
        RefreshConnections.IsEnabled = true;
    }

    private async void OnRefreshConnections(object? sender, RoutedEventArgs e)
    {
        // Refresh proceeds only when a callback exists, the view-model reports IsCurrentServer,
        // and no other transition is in progress.
        if (_refreshWorkspace == null || !_vm.IsCurrentServer || IsTransitioning) return;
        IsTransitioning = true;
        SettingsContent.IsEnabled = false;
        RefreshConnections.Content = "Refreshing…";
        try
        {
            await _refreshWorkspace();
        }
        catch (Exception)
        {
            // The alert needs a Window owner; if the page is not hosted in one, the failure is
            // dropped without a message.
            if (TopLevel.GetTopLevel(this) is Window owner)
                await new UiDialogs(owner).AlertAsync("Refresh connections", "The connections could not be refreshed. Check your connection to the server and try again.");
        }
        finally
        {
            RefreshConnections.Content = "Refresh connections";
            SettingsContent.IsEnabled = true;
            IsTransitioning = false;
        }
    }

    private async void OnImportConnection(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        await ConnectionImport.PickAsync(owner, _vm);
    }

    private async void OnTestServer(object? sender, RoutedEventArgs e)
    {
        // Because the button is disabled for the whole test, the IsEnabled check turns a repeated
        // click into a no-op.
        if (sender is not Button button || !button.IsEnabled ||
            TopLevel.GetTopLevel(this) is not Window owner)
            return;

        button.IsEnabled = false;
        button.Content = "Testing…";
        try
        {
            try
            {
                string result = await _vm.TestServerAsync(CancellationToken.None);
                // After the await the page may have moved or the window closed, so the result is
                // shown only if the same owner still hosts it and is visible.
                if (TopLevel.GetTopLevel(this) == owner && owner.IsVisible)
                    await new UiDialogs(owner).AlertAsync("Server connection test", result);
            }
            catch (Exception)
            {
                if (TopLevel.GetTopLevel(this) == owner && owner.IsVisible)
                    await new UiDialogs(owner).AlertAsync("Server connection test", "The connection test could not be completed. Please try again.");
            }
        }
        finally
        {
            // This runs even if showing the alert throws, so the button never stays stuck on
            // "Testing…".
            button.Content = "Test Server";
            button.IsEnabled = true;
        }
    }

    public Task<bool> SaveAsync()
    {
        // ApplyAndSave reports its outcome through LastSaveSucceeded instead of a return value, so
        // the flag must be read right after the call.
        _vm.ApplyAndSave();
        // Persistence failure keeps the user here with their input intact;
        // never navigate away silently.
        if (!_vm.LastSaveSucceeded) return Task.FromResult(false);
        // The theme changes only after a successful save, never from unsaved input.
        App.ApplyThemeVariant(_vm.ThemeVariant);
        return Task.FromResult(true);
    }

    private async Task<bool> ResolvePreferencesAsync(Window owner)
    {
        if (!_vm.HasUnsavedChanges)
            return true;

        var choice = await new UnsavedChangesDialog().ShowDialog<UnsavedChangesChoice>(owner);
        if (choice == UnsavedChangesChoice.Cancel)
            return false;
        // Discard returns true without saving, while Save returns the result of SaveAsync, so a
        // failed save stops the workspace change.
        return choice == UnsavedChangesChoice.Discard || await SaveAsync();
    }

    private async void OnConnect(object? sender, RoutedEventArgs e) => await ChangeWorkspaceAsync(false);

    private async void OnDisconnect(object? sender, RoutedEventArgs e) => await ChangeWorkspaceAsync(true);

    private async Task ChangeWorkspaceAsync(bool disconnect)
    {
        if (IsTransitioning || TopLevel.GetTopLevel(this) is not Window owner)
            return;

        IsTransitioning = true;
        SettingsContent.IsEnabled = false;
        try
        {
            // A false result, such as Cancel, leaves the workspace unchanged; the finally block
            // still clears the flag and re-enables the page.
            if (!await ResolvePreferencesAsync(owner))
                return;

            if (disconnect)
                await WorkspaceTransition.DisconnectAsync(owner);
            else
                await WorkspaceTransition.ConnectAsync(owner, _vm);
        }
        catch (Exception)
        {
            await new UiDialogs(owner).AlertAsync("Workspace", "The workspace could not be changed. Please try again.");
        }
        finally
        {
            IsTransitioning = false;
            SettingsContent.IsEnabled = true;
        }
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        try { await SaveAsync(); }
        catch (Exception ex)
        {
            // The exception's own message is shown to the user as the alert text.
            await new UiDialogs((Window)TopLevel.GetTopLevel(this)!).AlertAsync("Save settings", ex.Message);
        }
    }

    /// <summary>
    /// The page does not navigate itself; the subscriber to ReturnRequested decides what happens
    /// next.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => ReturnRequested?.Invoke(this, EventArgs.Empty);
}
