/*
 * Moves the running application between workspaces by building a separate service provider from
 * candidate settings, checking it, then committing the settings and handing the provider and its
 * main window to the App. Connecting signs in, probes storage and asks for confirmation before
 * committing; disconnecting copies the settings with local mode. The previous provider is signed
 * out and disposed only after activation, while a failed connect disposes the candidate instead.
 */
using System.Text.Json;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Services;

public static class WorkspaceTransition
{
    /// <summary>
    /// Set at the start of each transition and cleared in its finally block; a second call arriving
    /// meanwhile returns false at once.
    /// </summary>
    private static bool _inProgress;

    public static async Task<bool> ConnectAsync(Window owner, SettingsViewModel settings)
    {
        if (_inProgress) return false;
        _inProgress = true;
        IServiceProvider? candidate = null;
        WorkspaceCandidateConfig? pendingConfig = null;
        var success = false;
        var dialogs = new UiDialogs(owner);
        var previous = Program.Services;
        try
        {
            try
            {
                var activeConfig = previous.GetRequiredService<IConfigService>();
                // A null CurrentUser also fails the Admin check, so a server workspace can only be
                // replaced by a signed-in administrator.
                if (activeConfig.Settings.Storage.Mode == StorageMode.Server
                    && previous.GetRequiredService<IAuthService>().CurrentUser?.Role != UserRole.Admin)
                {
                    await dialogs.AlertAsync("Server workspace", "Ask your administrator to change this server connection.");
                    return false;
                }
                // The candidate pairs the active config with the proposed server settings; Commit
                // waits until sign-in, the storage probe and confirmation have all succeeded.
                pendingConfig = new WorkspaceCandidateConfig(activeConfig, settings.CreateServerCandidate());
                candidate = Program.CreateServices(pendingConfig, publish: false);
                var auth = candidate.GetRequiredService<IAuthService>();
                var login = new LoginWindow(new LoginViewModel(auth));
                login.SetConnectionContext(pendingConfig.Settings.Storage.Server.BaseUrl, true);
                if (!await login.ShowDialog<bool>(owner)) return false;

                // All three probe calls share one 15-second budget; a timeout or server error
                // throws into the catch below, which reports failure and keeps the previous
                // workspace.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var storage = candidate.GetRequiredService<Storage.IStorageProvider>();
                await storage.InitAsync(timeout.Token);
                await storage.GetGroupsAsync(timeout.Token);
                await storage.GetConnectionsAsync(null, timeout.Token);
                var confirmed = await dialogs.ConfirmAsync(
                    "Switch workspace",
                    $"Server: {pendingConfig.Settings.Storage.Server.BaseUrl}\nAccount: {auth.CurrentUser?.Email}\n\n"
                    + "The server workspace is ready. Your local connections will remain on this computer and will not be copied to the server.",
                    "Use this server", "Cancel");
                if (!confirmed) return false;
                // Resolved before Commit, so a failure creating the window leaves the settings
                // uncommitted.
                var replacement = candidate.GetRequiredService<MainWindow>();
                pendingConfig.Commit();
                ((App)Avalonia.Application.Current!).ActivateWorkspace(candidate, replacement);
                // Set right after activation so neither the rollback in the catch nor the cleanup
                // in finally touches the workspace now in use.
                success = true;
                await ClearPreviousSessionAsync(previous);
                return true;
            }
            catch (Exception)
            {
                // Rollback is tried only when settings were committed but activation did not
                // finish; if Rollback itself throws, a separate alert replaces the generic one.
                if (pendingConfig?.IsCommitted == true && !success)
                {
                    var restored = true;
                    try { pendingConfig.Rollback(); }
                    catch { restored = false; }
                    if (!restored)
                    {
                        await dialogs.AlertAsync("Restore workspace settings", "The previous workspace is still active, but its settings could not be restored on disk. Check that your settings folder is writable before restarting.");
                        return false;
                    }
                }
                await dialogs.AlertAsync("Connect to server", "The workspace could not be activated. Your previous workspace has been retained. Check the server address, network or VPN and try again.");
                return false;
            }
        }
        finally
        {
            // Covers cancelled login, declined confirmation and errors alike: the unused
            // candidate's session is signed out and its provider disposed.
            if (!success && candidate is not null)
                await ClearPreviousSessionAsync(candidate);
            _inProgress = false;
        }
    }

    public static async Task<bool> DisconnectAsync(Window owner)
    {
        if (_inProgress) return false;
        _inProgress = true;
        try
        {
            var active = Program.Services;
            // This is an administrator-only action. A server user must not be able to
            // remove their session protection by changing their workspace settings.
            if (active.GetRequiredService<IAuthService>().CurrentUser?.Role != UserRole.Admin) return false;
            var dialogs = new UiDialogs(owner);
            var confirmed = await dialogs.ConfirmAsync(
                "Disconnect from server",
                "This computer will use its separate local connection catalogue. Server connections will not be copied. To return "
                + "to the organisation's workspace, you will need to connect and sign in again.\n\n"
                + "For a temporary network or VPN problem, keep the server workspace and retry instead.", "Disconnect", "Cancel");
            if (!confirmed) return false;

            var config = active.GetRequiredService<IConfigService>();
            // A detached copy keeps the active settings untouched.
            var localSettings = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(config.Settings))!;
            // Only the mode changes; server, SQL, theme and launcher values carry over into the
            // local workspace's settings.
            localSettings.Storage.Mode = StorageMode.Local;
            var replacementConfig = new WorkspaceCandidateConfig(config, localSettings);
            var candidate = Program.CreateServices(replacementConfig, publish: false);
            try
            {
                var replacement = candidate.GetRequiredService<MainWindow>();
                // Same order as connecting: the window is resolved before Commit, and activation
                // follows it.
                replacementConfig.Commit();
                ((App)Avalonia.Application.Current!).ActivateWorkspace(candidate, replacement);
            }
            catch
            {
                // Undoes the settings and disposes the candidate, then rethrows to the caller; the
                // finally block still clears the flag.
                replacementConfig.Rollback();
                if (candidate is IAsyncDisposable asyncDisposable)
                    await asyncDisposable.DisposeAsync();
                throw;
            }

            // Clear the previous session after the workspace has successfully changed.
            await ClearPreviousSessionAsync(active);
            return true;
        }
        finally { _inProgress = false; }
    }

    private static async Task ClearPreviousSessionAsync(IServiceProvider previous)
    {
        // Sign-out and disposal are guarded separately, so the provider is still disposed when
        // sign-out throws.
        try { await previous.GetRequiredService<IAuthService>().SignOutAsync(); }
        catch { /* A departing session must not block or roll back the new workspace. */ }
        try
        {
            if (previous is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync();
        }
        catch { /* Cleanup is best effort. */ }
    }
}
