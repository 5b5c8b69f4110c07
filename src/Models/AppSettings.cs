/*
 * Holds the application's persisted settings as a tree: a storage section that picks local or
 * server mode and holds per-backend options, a theme variant name, and launch settings for each
 * desktop platform. Nested objects start non-null, so any path of a new instance can be read
 * without null checks, apart from the members declared nullable.
 */
namespace Cynovik.RemoteManager.Models;

/// <summary>
/// A new instance starts with the Cynovik (Dark) theme and per-platform launcher defaults. Public
/// setters let System.Text.Json copy and restore it.
/// </summary>
public sealed class AppSettings
{
    public StorageSettings Storage { get; set; } = new();
    public string ThemeVariant { get; set; } = AppThemeNames.CynovikDark;
    public RemoteLauncherSettings RemoteLauncher { get; set; } = new();
}

public sealed class StorageSettings
{
    /// <summary>
    /// Mode is not initialised, so a new instance takes Local, the enum's zero value.
    /// </summary>
    public StorageMode Mode { get; set; }
    public LocalSettings Local { get; set; } = new();
    public SqlSettings Sql { get; set; } = new();
    public ServerSettings Server { get; set; } = new();
}

public sealed class RemoteLauncherSettings
{
    /// <summary>
    /// Each property calls its factory, so every RemoteLauncherSettings gets its own launcher
    /// objects rather than shared ones.
    /// </summary>
    public LauncherSettings Windows { get; set; } = LauncherSettings.CreateDefaultWindows();
    public LauncherSettings Linux { get; set; } = LauncherSettings.CreateDefaultLinux();
    public LauncherSettings Mac { get; set; } = LauncherSettings.CreateDefaultMac();
}

public sealed class LauncherSettings
{
    public static LauncherSettings CreateDefaultWindows() => new()
    {
        UseSystemDefault = true,
        Command = ""
    };

    /// <summary>
    /// Only Linux ships a default command; it carries braced Host, Username and Password names
    /// alongside the xfreerdp options.
    /// </summary>
    public static LauncherSettings CreateDefaultLinux() => new()
    {
        UseSystemDefault = true,
        Command = "xfreerdp /v:{Host} /u:{Username} /p:{Password} /cert:tofu +clipboard"
    };

    public static LauncherSettings CreateDefaultMac() => new()
    {
        UseSystemDefault = true,
        Command = ""
    };

    /// <summary>
    /// None of the factories set this, so all three platform defaults carry FreeRdp, Linux and Mac
    /// included.
    /// </summary>
    public WindowsRdpClient WindowsClient { get; set; } = WindowsRdpClient.FreeRdp;
    public bool UseSystemDefault { get; set; } = true;
    public string Command { get; set; } = "";
}

public sealed class LocalSettings
{
    public string? DataPath { get; set; }
}

public sealed class SqlSettings
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "CynovikRemoteManager";
    /// <summary>
    /// Defaults to SqlLogin, the zero value of SqlAuth.
    /// </summary>
    public SqlAuth Auth { get; set; }
    public string? Username { get; set; }
    public string PasswordFile { get; set; } = "";
    public string PasswordSecretKey { get; set; } = "";
    /// <summary>
    /// A new instance asks for an encrypted connection and leaves server certificate trust off.
    /// </summary>
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; }
    public int CommandTimeoutSeconds { get; set; } = 30;
    public int MaxPoolSize { get; set; } = 100;
    public string CredentialKey { get; set; } = "";
    public string CredentialKeyFile { get; set; } = "";
    public int CredentialKeyVersion { get; set; } = 1;
    /// <summary>
    /// The token that creating the first administrator must present; while it is empty no
    /// administrator can be bootstrapped.
    /// </summary>
    public string BootstrapToken { get; set; } = "";
}

public sealed class ServerSettings
{
    public string BaseUrl { get; set; } = "http://localhost:8080";
    public string TokenSecretKey { get; set; } = "cred://server/api-token";
    public string RefreshTokenSecretKey { get; set; } = "cred://server/api-refresh-token";
    /// <summary>
    /// Null on a new instance, so no origin or key hash is held until a Trust object is assigned.
    /// </summary>
    public ServerTrust? Trust { get; set; }
}

public sealed class ServerTrust
{
    public string Origin { get; set; } = "";
    public string PublicKeySha256 { get; set; } = "";
}

public enum StorageMode
{
    Local = 0,
    Server,
}

public enum SqlAuth
{
    SqlLogin = 0,
    WindowsSso,
}

/// <summary>
/// In the order the Windows launcher choices list them.
/// </summary>
public enum WindowsRdpClient
{
    WindowsMstsc = 0,
    FreeRdp = 1,
}
