/*
 * Hosts the main shell: a launcher view for connections plus a page host that swaps in the Groups,
 * Settings and Administration pages. Navigation and window closing both go through CanLeaveAsync,
 * which refuses while the current page is busy and otherwise lets the user save, discard or cancel
 * pending edits. A shared _navigating flag keeps a page switch and a close attempt from running
 * that check at the same time. When the window opens, it checks for updates at once and then
 * hourly, and, for admins with a server session, shows a license notice that hides itself after 15
 * seconds. On close it cancels that work, disposes the admin page's view model and cleans up
 * remote desktop credentials.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using Microsoft.Extensions.DependencyInjection;

using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class MainWindow : Window
{
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Cancelled on Closed and linked into each license request's timeout, so a request still in
    /// flight cannot show the notice on a closed window.
    /// </summary>
    private readonly CancellationTokenSource _licenseNoticeLifetime = new();
    /// <summary>
    /// Started when the notice appears and stopped on dismiss or close, so it hides the notice 15
    /// seconds after it was shown.
    /// </summary>
    private readonly DispatcherTimer _licenseNoticeTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Re-entrancy guard shared by NavigateAsync and OnClosing, so only one leave check or dialog
    /// is active at a time.
    /// </summary>
    private bool _navigating;
    /// <summary>
    /// Once set, OnClosing lets the close through unchecked, and NavigateAsync stops before
    /// replacing the page.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// "Connections" means the launcher view is shown instead of PageHost.
    /// </summary>
    private string _page = "Connections";

    [Obsolete("Parameterless ctor is for XAML loader/design-time only.")]
    public MainWindow() : this(Program.Services, Program.Services.GetRequiredService<MainWindowViewModel>()) { }
    public MainWindow(IServiceProvider sp, MainWindowViewModel vm)
    {
        InitializeComponent();
        // Each ConnectionEdit shown in the editor gets a control built by BuildConnectionEditor.
        ConnectionEditor.ContentTemplate = new FuncDataTemplate<ConnectionEdit>((_, _) => BuildConnectionEditor());
        _sp = sp;
        DataContext = vm;
        var updates = sp.GetRequiredService<UpdatesViewModel>();
        Updates.DataContext = updates;
        // Cancelled on Closed, so a running or timer-started update check ends with the window.
        var updateLifetime = new CancellationTokenSource();
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        updateTimer.Tick += async (_, _) => await updates.CheckAsync(false, updateLifetime.Token);
        Opened += async (_, _) =>
        {
            updateTimer.Start();
            await updates.CheckAsync(false, updateLifetime.Token);
        };
        Closed += (_, _) =>
        {
            updateTimer.Stop();
            updateLifetime.Cancel();
        };
        _licenseNoticeTimer.Tick += (_, _) => DismissLicenseNotice();
        Opened += async (_, _) => await ShowLoginLicenseNoticeAsync();
        Closed += (_, _) =>
        {
            _licenseNoticeTimer.Stop();
            _licenseNoticeLifetime.Cancel();
        };
        Closing += OnClosing;
        // Closing does not pass through NavigateAsync, so the open admin page's view model is
        // disposed here as well.
        Closed += (_, _) => (PageHost.Content as AdminPage)?.ViewModel.Dispose();
        Closed += (_, _) =>
        {
            try
            {
                // A failure is traced by exception type name only, so cleanup never stops the
                // window from closing.
                sp.GetRequiredService<IRemoteDesktopLauncher>().CleanupCredentials();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("RDP workspace cleanup failed ({0}).", ex.GetType().Name);
            }
        };
    }

    private async Task ShowLoginLicenseNoticeAsync()
    {
        var auth = _sp.GetRequiredService<IAuthService>();
        // The notice needs authentication enabled, an admin user and a registered server session.
        // Otherwise nothing is requested.
        if (!auth.IsEnabled || auth.CurrentUser?.Role != UserRole.Admin) return;
        var session = _sp.GetService<ServerApiSession>();
        if (session is null) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_licenseNoticeLifetime.Token);
        // The request ends after 15 seconds or when the window closes, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var notice = await LicenseLoginNoticePolicy.GetAsync(true,
            ct => session.GetJsonAsync<ApiLicenseStatus>("/admin/license/status", ct),
            DateTime.UtcNow, timeout.Token);
        // Checked again after the await because the window may have closed while the request ran.
        if (notice is null || _licenseNoticeLifetime.IsCancellationRequested) return;
        LicenseNoticeTitle.Text = notice.Title;
        LicenseNoticeMessage.Text = notice.Message;
        LicenseNotice.IsVisible = true;
        _licenseNoticeTimer.Start();
    }

    private void DismissLicenseNotice()
    {
        _licenseNoticeTimer.Stop();
        LicenseNotice.IsVisible = false;
    }

    private void OnDismissLicenseNotice(object? sender, RoutedEventArgs e) => DismissLicenseNotice();

    /// <summary>
    /// If navigation is refused, for example when the user cancels the unsaved-changes dialog, no
    /// admin page is shown and the notice stays.
    /// </summary>
    private async void OnManageLicenseNotice(object? sender, RoutedEventArgs e)
    {
        await NavigateAsync("Administration");
        if (PageHost.Content is AdminPage admin)
        {
            admin.ShowLicenses();
            DismissLicenseNotice();
        }
    }

    private async void OnConnections(object? sender, RoutedEventArgs e) => await NavigateAsync("Connections");
    private async void OnGroups(object? sender, RoutedEventArgs e) => await NavigateAsync("Groups");
    private async void OnSettings(object? sender, RoutedEventArgs e) => await NavigateAsync("Settings");
    private async void OnAdmin(object? sender, RoutedEventArgs e) => await NavigateAsync("Administration");
    /// <summary>
    /// Passing the selected connection's Id bypasses the same-page early return in NavigateAsync,
    /// so this works even while Administration is already open.
    /// </summary>
    private async void OnManageConnection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && vm.Selected is not null)
        {
            await NavigateAsync("Administration", vm.Selected.Id);
        }
    }

    private async void OnAddServerConnection(object? sender, RoutedEventArgs e) => await NavigateAsync("Administration", createConnection: true);

    /// <summary>
    /// Returns whether the current page may be left. A settings transition or any busy admin
    /// operation refuses without asking, and the groups page decides for itself. The dialog appears
    /// only when there are unsaved changes.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> CanLeaveAsync()
    {
        if (PageHost.Content is SettingsPage transitionSettings && transitionSettings.IsTransitioning) return false;
        var vm = (MainWindowViewModel)DataContext!;
        if (PageHost.Content is GroupsPage groups) return await groups.CanLeaveAsync();
        var admin = PageHost.Content as AdminPage; var settings = PageHost.Content as SettingsPage;
        if (admin?.ViewModel.IsConnectionBusy == true || admin?.ViewModel.IsUserAssignmentsBusy == true
            || admin?.ViewModel.IsGroupBusy == true || admin?.ViewModel.Credentials.IsBusy == true) return false;
        // Connection editing counts as unsaved only while the launcher page is shown.
        if (!(admin?.ViewModel.HasUnsavedChanges == true || settings?.ViewModel.HasUnsavedChanges == true || _page == "Connections" && vm.IsEditing)) return true;
        var choice = await new UnsavedChangesDialog().ShowDialog<UnsavedChangesChoice>(this);
        if (choice == UnsavedChangesChoice.Cancel) return false;
        if (choice == UnsavedChangesChoice.Discard)
        {
            // Only the connection editor needs an explicit cancel. The settings and admin edits
            // are simply not saved.
            if (_page == "Connections" && vm.IsEditing) vm.CancelEditCommand.Execute(null);
            return true;
        }
        if (settings is not null) return await settings.SaveAsync();
        if (admin is not null)
        {
            // On failure the error is shown and false keeps the user on the page.
            var result = await admin.ViewModel.SavePendingChangesAsync(CancellationToken.None);
            if (!result.Success) await new UiDialogs(this).AlertAsync("Save changes", result.Error ?? "Unable to save changes.");
            return result.Success;
        }
        return await vm.SavePendingEditsAsync();
    }

    private async Task NavigateAsync(string page, Guid? connectionId = null,
        bool createConnection = false)
    {
        // Re-selecting the current page does nothing unless a connection id or create request asks
        // it to show something new.
        if (_navigating || _page == page && !connectionId.HasValue && !createConnection) return;
        // Pages hidden from the user, when the admin menu is off or local editing is off, are
        // unreachable even if a handler calls in.
        if (DataContext is not MainWindowViewModel vm
            || page == "Administration" && !vm.ShowAdminMenu
            || page == "Groups" && !vm.CanEditLocally) return;
        _navigating = true;
        try
        {
            // _allowClose may have been set while the dialog was open; in that case the window is
            // closing and the page is left in place.
            if (!await CanLeaveAsync() || _allowClose) return;
            (PageHost.Content as AdminPage)?.ViewModel.Dispose();
            PageHost.Content = null;
            _page = page;
            LauncherHeader.IsVisible = LauncherContent.IsVisible = page == "Connections";
            PageHost.IsVisible = page != "Connections";
            GroupsNavigation.Classes.Set("active", page == "Groups");
            ConnectionsNavigation.Classes.Set("active", page == "Connections");
            AdminNavigation.Classes.Set("active", page == "Administration");
            SettingsNavigation.Classes.Set("active", page == "Settings");
            if (page == "Administration")
            {
                var admin = _sp.GetRequiredService<AdminPage>();
                PageHost.Content = admin;
                // Content is assigned before loading, so the page is visible while InitializeAsync
                // runs.
                await admin.InitializeAsync(connectionId, createConnection);
            }
            else if (page == "Groups")
            {
                var groups = new GroupsPage(new GroupsViewModel(
                    _sp.GetRequiredService<Storage.IStorageProvider>(),
                    new UiDialogs(this), () => vm.CanEditLocally));
                PageHost.Content = groups;
                await groups.ViewModel.LoadAsync(vm.SelectedGroup?.Id);
            }
            else if (page == "Settings")
            {
                var settingsPage = _sp.GetRequiredService<SettingsPage>();
                settingsPage.SetWorkspaceRefresh(vm.RefreshAsync);
                // Leaving settings runs a full navigation, so its unsaved changes are checked
                // again.
                settingsPage.ReturnRequested += async (_, _) =>
                    await NavigateAsync("Connections");
                PageHost.Content = settingsPage;
            }
            else await vm.RefreshAsync();
        }
        catch (Exception ex)
        {
            // Any failure while switching or loading shows a dialog, and the finally block clears
            // the flag so navigation still works.
            await new UiDialogs(this).AlertAsync("Workspace", ex.Message);
        }
        finally { _navigating = false; }
    }

    /// <summary>
    /// Skips the unsaved-changes check entirely.
    /// </summary>
    internal void CloseForWorkspaceChange()
    {
        _allowClose = true;
        Close();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose) return;
        // The check is asynchronous, so the close is cancelled first. If leaving is allowed, Close
        // is posted again with _allowClose set rather than re-entered from inside this handler.
        e.Cancel = true;
        // A close request during a navigation is cancelled and dropped.
        if (_navigating) return;

        _navigating = true;
        try
        {
            if (await CanLeaveAsync())
            {
                _allowClose = true;
                Dispatcher.UIThread.Post(Close);
            }
        }
        catch (Exception ex)
        {
            await new UiDialogs(this).AlertAsync("Save changes", ex.Message);
        }
        finally { _navigating = false; }
    }
    private void OnConnectionDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The double tap is marked handled only when ConnectCommand can run.
        if (DataContext is MainWindowViewModel vm && vm.ConnectCommand.CanExecute(null))
        {
            vm.ConnectCommand.Execute(null);
            e.Handled = true;
        }
    }
}
