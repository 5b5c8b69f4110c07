/*
 * Lets the user edit a private deep copy of the live settings, so nothing reaches the config
 * service until they apply it. ApplyAndSave writes back only the theme and the launcher settings.
 * Workspace changes go another way: CreateServerCandidate builds a separate settings object for
 * the server address and trust being edited, and returns it without saving. HasUnsavedChanges
 * compares a JSON snapshot of theme and launchers with the snapshot taken at construction or after
 * the last save. Setters raise change events for every dependent property, so the bound view stays
 * in step.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ViewModels;

public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly IConfigService _cfg;
    /// <summary>
    /// Storage mode at construction. The IsCurrent* properties read this value, not the edited
    /// Mode, so they describe the workspace in use until a new one is applied.
    /// </summary>
    private readonly StorageMode _initialMode;
    /// <summary>
    /// Deep copy of the live settings that every editable property reads and writes.
    /// </summary>
    private readonly AppSettings _draft;
    /// <summary>
    /// Theme and launcher snapshot at construction or at the last successful save.
    /// </summary>
    private string _savedPreferences;
    public bool LastSaveSucceeded { get; private set; }
    /// <summary>
    /// Only theme and launcher edits count here, so changing Mode or the server address alone
    /// leaves this false.
    /// </summary>
    public bool HasUnsavedChanges => PreferencesSnapshot() != _savedPreferences;

    /// <summary>
    /// Serializes the same two members in the same order every time, so equal preferences give
    /// equal strings and a plain string comparison is enough.
    /// </summary>
    private string PreferencesSnapshot() => JsonSerializer.Serialize(new
    {
        Theme = _draft.ThemeVariant,
        Launcher = _draft.RemoteLauncher
    });

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public string[] ThemeOptions { get; } =
    [
        "Cynovik",
        "White / Blue",
        "Amoebic",
        "High Contrast",
        "Gruvbox",
        "Tokyo Night",
        "Catppuccin",
        "Solarized"
    ];

    public string[] ColorModeOptions { get; } = ["Light", "Dark"];
    /// <summary>
    /// WindowsRdpClientIndex accepts only 0 and 1, the two positions of this array.
    /// </summary>
    public string[] WindowsRdpClientChoices { get; } =
    [
        "Microsoft Remote Desktop",
        "FreeRDP (Bundled)"
    ];
    private string _status = string.Empty;

    /// <summary>
    /// Without an auth service, CurrentAccount is empty and CanManageWorkspace is true only for a
    /// local workspace.
    /// </summary>
    public SettingsViewModel(IConfigService cfg, IAuthService auth = null)
    {
        _cfg = cfg;
        CurrentAccount = auth?.CurrentUser?.Email ?? string.Empty;
        CanManageWorkspace = cfg.Settings.Storage.Mode == StorageMode.Local ||
            auth?.CurrentUser?.Role == UserRole.Admin;
        // A serialize and deserialize round trip gives a copy that shares no objects with
        // cfg.Settings, so draft edits leave the live settings untouched.
        _draft = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(cfg.Settings));
        _draft.ThemeVariant = AppThemeNames.NormalizeName(_draft.ThemeVariant);
        // If the stored address fails normalization, the raw value is shown instead.
        _initialServer = ServerEndpointPolicy.TryNormalize(cfg.Settings.Storage.Server.BaseUrl, out var normalized, out _)
            ? normalized : cfg.Settings.Storage.Server.BaseUrl;
        // In server mode this assignment runs the setter, which turns on UseSystemDefault for
        // every platform launcher in the draft.
        Mode = _draft.Storage.Mode;
        _initialMode = Mode;
        _draft.RemoteLauncher ??= new RemoteLauncherSettings();
        _draft.RemoteLauncher.Windows ??= LauncherSettings.CreateDefaultWindows();
        _draft.RemoteLauncher.Linux ??= LauncherSettings.CreateDefaultLinux();
        _draft.RemoteLauncher.Mac ??= LauncherSettings.CreateDefaultMac();
        // Taken last, so the normalized theme, the filled-in launchers and any forced defaults
        // form the baseline and don't show as unsaved changes.
        _savedPreferences = PreferencesSnapshot();
    }

    private readonly string _initialServer;
    public bool IsCurrentLocal => _initialMode == StorageMode.Local;
    public bool IsCurrentServer => !IsCurrentLocal;
    public string CurrentWorkspace => IsCurrentLocal ? "Local workspace" : "Server workspace";
    public string CurrentServer => _initialServer;
    public string CurrentAccount { get; }
    public string ConnectionAction => IsCurrentLocal
        ? "Connect to server…"
        : "Change server connection…";
    public bool CanManageWorkspace { get; }
    /// <summary>
    /// Disconnecting needs both a server workspace now in use and workspace rights.
    /// </summary>
    public bool CanDisconnect => IsCurrentServer && CanManageWorkspace;
    /// <summary>
    /// Theme and color mode are both read from one ThemeVariant value; setting either combines it
    /// with the other's current value.
    /// </summary>
    public string SelectedTheme
    {
        get => AppThemeNames.ThemeName(ThemeVariant);
        set { if (value != null) ThemeVariant = AppThemeNames.Variant(value, SelectedColorMode); }
    }

    public string SelectedColorMode
    {
        get => AppThemeNames.ColorMode(ThemeVariant);
        set { if (value != null) ThemeVariant = AppThemeNames.Variant(SelectedTheme, value); }
    }

    /// <summary>
    /// The early return on an unchanged normalized value stops repeated notifications when the two
    /// pickers write back through each other.
    /// </summary>
    public string ThemeVariant
    {
        get => _draft.ThemeVariant;
        set
        {
            var normalized = AppThemeNames.NormalizeName(value);
            if (_draft.ThemeVariant == normalized) return;
            _draft.ThemeVariant = normalized;
            OnChanged();
            OnChanged(nameof(SelectedTheme));
            OnChanged(nameof(SelectedColorMode));
            OnChanged(nameof(HasUnsavedChanges));
        }
    }

    /// <summary>
    /// Choosing Server forces the system default launcher on all three platforms; switching back to
    /// Local doesn't restore the earlier choices.
    /// </summary>
    public StorageMode Mode
    {
        get => _draft.Storage.Mode;
        set
        {
            _draft.Storage.Mode = value;
            if (_draft.Storage.Mode == StorageMode.Server)
            {
                _draft.RemoteLauncher.Windows.UseSystemDefault = true;
                _draft.RemoteLauncher.Linux.UseSystemDefault = true;
                _draft.RemoteLauncher.Mac.UseSystemDefault = true;
                OnChanged(nameof(WindowsLauncherUseDefault));
                OnChanged(nameof(LinuxLauncherUseDefault));
                OnChanged(nameof(MacLauncherUseDefault));
            }
            OnChanged();
            OnChanged(nameof(IsLocal)); OnChanged(nameof(IsServer));
            OnChanged(nameof(CanConfigureCustomLaunchers));
        }
    }

    public bool IsLocal => Mode == StorageMode.Local;
    public bool IsServer => Mode == StorageMode.Server;
    /// <summary>
    /// Follows the mode at open, not the edited Mode.
    /// </summary>
    public bool CanConfigureCustomLaunchers => IsCurrentLocal;

    public bool IsWindowsPlatform => OperatingSystem.IsWindows();
    public bool IsLinuxPlatform => OperatingSystem.IsLinux();
    public bool IsMacPlatform => OperatingSystem.IsMacOS();
    /// <summary>
    /// Built under the per-user application data folder of the current OS.
    /// </summary>
    public string LocalDataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynovik", "RemoteManager", "connections.json");
    public string ServerBaseUrl
    {
        get => _draft.Storage.Server.BaseUrl;
        // Stored as typed; TestServerAsync and CreateServerCandidate normalize it when they use
        // it.
        set { _draft.Storage.Server.BaseUrl = value; OnChanged(); }
    }

    /// <summary>
    /// Trust stays null until a connection file is imported.
    /// </summary>
    public string ServerTrustSummary => _draft.Storage.Server.Trust == null
        ? "Uses your computer's trusted certificate authorities."
        : "Server identity supplied by your administrator's connection file.";

    /// <summary>
    /// Sets the address to the trust's own origin, so CreateServerCandidate's origin check passes
    /// until the user edits the address.
    /// </summary>
    public void ImportConnection(ServerConnectionFile file)
    {
        var trust = file.GetTrust();
        ServerBaseUrl = trust.Origin;
        _draft.Storage.Server.Trust = trust;
        OnChanged(nameof(ServerTrustSummary));
        Status = "Connection imported. Connect and sign in to verify this workspace.";
    }

    public string ServerUrlHint => "https://remote-manager.example.com";

    /// <summary>
    /// Values outside 0 to 1 are ignored. Picking a client also turns on the Windows system default
    /// launcher and notifies its checkbox.
    /// </summary>
    public int WindowsRdpClientIndex
    {
        get => (int)_draft.RemoteLauncher.Windows.WindowsClient;
        set
        {
            if (value is < 0 or > 1) return;
            _draft.RemoteLauncher.Windows.WindowsClient = (WindowsRdpClient)value;
            _draft.RemoteLauncher.Windows.UseSystemDefault = true;
            OnChanged();
            OnChanged(nameof(WindowsLauncherUseDefault));
        }
    }

    public bool WindowsLauncherUseDefault
    {
        get => _draft.RemoteLauncher.Windows.UseSystemDefault;
        set { _draft.RemoteLauncher.Windows.UseSystemDefault = value; OnChanged(); }
    }

    public string WindowsLauncherCommand
    {
        get => _draft.RemoteLauncher.Windows.Command;
        set { _draft.RemoteLauncher.Windows.Command = value; OnChanged(); }
    }

    public bool LinuxLauncherUseDefault
    {
        get => _draft.RemoteLauncher.Linux.UseSystemDefault;
        set { _draft.RemoteLauncher.Linux.UseSystemDefault = value; OnChanged(); }
    }

    public string LinuxLauncherCommand
    {
        get => _draft.RemoteLauncher.Linux.Command;
        set { _draft.RemoteLauncher.Linux.Command = value; OnChanged(); }
    }

    public bool MacLauncherUseDefault
    {
        get => _draft.RemoteLauncher.Mac.UseSystemDefault;
        set { _draft.RemoteLauncher.Mac.UseSystemDefault = value; OnChanged(); }
    }

    public string MacLauncherCommand
    {
        get => _draft.RemoteLauncher.Mac.Command;
        set { _draft.RemoteLauncher.Mac.Command = value; OnChanged(); }
    }

    public string Status { get => _status; private set { _status = value; OnChanged(); } }

    /// <summary>
    /// Reports every outcome as a message and never throws for the handled errors. Address
    /// validation runs before any network call, then a GET of the relative path "health" decides
    /// the result.
    /// </summary>
    public async Task<string> TestServerAsync(CancellationToken ct)
    {
        if (!ServerEndpointPolicy.TryNormalize(ServerBaseUrl, out var normalized, out var policyMessage))
            return policyMessage ?? "Enter a valid server address.";
        try
        {
            // Linked to the caller's token, so either caller cancellation or the 5-second limit
            // ends the request; both are reported as a timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Built from the draft server settings, so an imported trust is already in use for
            // this test.
            using var http = ServerHttpClient.Create(_draft.Storage.Server);
            using var response = await http.GetAsync("health", timeout.Token);
            // A 503 reply, for example, gives "The server returned HTTP 503".
            return response.IsSuccessStatusCode
                ? $"The server at {normalized} is responding. Sign in to verify access before switching workspace."
                : $"The server returned HTTP {(int)response.StatusCode}. Check the address and server configuration.";
        }
        catch (InvalidOperationException ex) { return ex.Message; }
        catch (UriFormatException) { return "The server address is invalid."; }
        catch (OperationCanceledException) { return "The connection timed out. Check the server address and your network or VPN, then try again."; }
        catch (HttpRequestException)
        {
            return "Could not connect to the server. Check the address and network. If the server identity has changed, obtain an updated connection file from your administrator.";
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the address fails the policy or differs from an
    /// imported trust's origin. The result starts from the live settings, not the draft, so unsaved
    /// theme edits aren't in it; only the draft's server section is copied in.
    /// </summary>
    public AppSettings CreateServerCandidate()
    {
        if (!ServerEndpointPolicy.TryNormalize(ServerBaseUrl, out var normalized,
                out var policyMessage))
            throw new InvalidOperationException(policyMessage);

        var original = _draft.Storage.Server.Trust;
        // Compared without regard to case, so a change of letter case alone still passes.
        if (original != null && !string.Equals(normalized, original.Origin, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Import a connection file for the new server address.");

        // Deep copies, so the candidate shares no objects with the live settings or the draft.
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(_cfg.Settings));
        copy.Storage.Server = JsonSerializer.Deserialize<ServerSettings>(
            JsonSerializer.Serialize(_draft.Storage.Server));
        copy.Storage.Mode = StorageMode.Server;
        copy.Storage.Server.BaseUrl = normalized;
        // A fresh GUID suffix gives each candidate token key names distinct from those of any
        // earlier candidate.
        copy.Storage.Server.TokenSecretKey = "cred://server/api-token/" + Guid.NewGuid().ToString("N");
        copy.Storage.Server.RefreshTokenSecretKey = "cred://server/api-refresh-token/" + Guid.NewGuid().ToString("N");
        copy.RemoteLauncher.Windows.UseSystemDefault = true;
        copy.RemoteLauncher.Linux.UseSystemDefault = true;
        copy.RemoteLauncher.Mac.UseSystemDefault = true;
        return copy;
    }

    /// <summary>
    /// Writes the draft theme and a deep copy of the draft launchers into the live settings, then
    /// saves. If Save throws, both values are put back and the exception is rethrown, leaving
    /// LastSaveSucceeded false.
    /// </summary>
    public bool ApplyAndSave()
    {
        LastSaveSucceeded = false;
        var oldTheme = _cfg.Settings.ThemeVariant;
        var oldLauncher = _cfg.Settings.RemoteLauncher;
        _cfg.Settings.ThemeVariant = _draft.ThemeVariant;
        // A copy, so later draft edits can't change the live settings without another save.
        _cfg.Settings.RemoteLauncher = JsonSerializer.Deserialize<RemoteLauncherSettings>(
            JsonSerializer.Serialize(_draft.RemoteLauncher));
        try { _cfg.Save(); }
        catch
        {
            _cfg.Settings.ThemeVariant = oldTheme;
            _cfg.Settings.RemoteLauncher = oldLauncher;
            throw;
        }
        LastSaveSucceeded = true;
        // Resets the baseline, so HasUnsavedChanges turns false until the next edit.
        _savedPreferences = PreferencesSnapshot();
        OnChanged(nameof(HasUnsavedChanges));
        Status = "Preferences saved."; return true;
    }

}
