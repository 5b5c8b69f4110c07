/*
 * Starts a Remote Desktop session for a stored connection, using the launcher settings for the
 * current operating system. On Windows it runs one of three things: a custom command, the bundled
 * FreeRDP client fed through standard input, or mstsc with a temporary credential tracked by a
 * lease. On macOS and Linux it runs a custom shell command or xfreerdp. Every built-in path shapes
 * the target and user name through FormatTarget and FormatUser. Both platform paths call
 * EnsureCustomLauncherAllowed first, so Server storage mode refuses custom commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public sealed class RemoteDesktopLauncher : IRemoteDesktopLauncher
{
    private readonly IConfigService _config;
    private readonly ILauncherProcessRunner _processRunner;
    private readonly Func<CancellationToken, Task<string>> _freeRdpPath;
    /// <summary>
    /// Tracks the temporary credentials created for mstsc launches; the cleanup, revoke and
    /// reconcile methods act on it only on Windows.
    /// </summary>
    private readonly RdpCredentialLeaseManager _leases;

    public RemoteDesktopLauncher(IConfigService config) : this(
        config,
        new WindowsRdpCredentialStore(),
        new LauncherProcessRunner())
    {
    }

    public RemoteDesktopLauncher(
        IConfigService config,
        IWindowsRdpCredentialStore windowsCredentials,
        ILauncherProcessRunner processRunner,
        RdpCredentialLeaseManager? leases = null,
        Func<CancellationToken, Task<string>>? freeRdpPath = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // When no path provider is injected, each FreeRDP launch asks BundledFreeRdp for the
        // executable.
        _freeRdpPath = freeRdpPath ?? BundledFreeRdp.GetVerifiedExecutableAsync;
        ArgumentNullException.ThrowIfNull(windowsCredentials);
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _leases = leases ?? WindowsRdpCredentialCleanup.CreateManager(
            windowsCredentials,
            config.Settings.Storage.Mode == StorageMode.Server
                ? config.Settings.Storage.Server.BaseUrl.TrimEnd('/').ToUpperInvariant()
                : "local");
    }

    public async Task LaunchAsync(Connection c, CancellationToken ct = default)
    {
        // The ??= assignments write default sections back into the loaded settings, so a missing
        // section is created once and later reads see that same object.
        var settings = _config.Settings.RemoteLauncher ??= new RemoteLauncherSettings();
        var windows = settings.Windows ??= LauncherSettings.CreateDefaultWindows();
        var linux = settings.Linux ??= LauncherSettings.CreateDefaultLinux();
        var mac = settings.Mac ??= LauncherSettings.CreateDefaultMac();

        // macOS shares the Linux launch path but uses the Mac settings; any platform that is
        // neither Windows nor macOS uses the Linux settings.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            await LaunchWindowsAsync(c, windows, ct);
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            await LaunchLinuxLikeAsync(c, mac, OSPlatform.OSX, ct);
        else
            await LaunchLinuxLikeAsync(c, linux, OSPlatform.Linux, ct);
    }

    public async Task LaunchWindowsAsync(Connection c, LauncherSettings settings, CancellationToken ct)
    {
        EnsureCustomLauncherAllowed(_config.Settings.Storage.Mode, settings);
        if (!settings.UseSystemDefault)
        {
            await LaunchCustomAsync(settings.Command, c, OSPlatform.Windows, ct);
            return;
        }

        if (settings.WindowsClient == WindowsRdpClient.FreeRdp)
        {
            // The bundled client reads its whole argument set, password included, from standard
            // input instead of the command line.
            var input = BundledFreeRdp.BuildInput(FormatTarget(c), FormatUser(c), c.Password ?? string.Empty);
            var executable = await _freeRdpPath(ct);
            await _processRunner.RunWithInputAsync(executable, ["/args-from:stdin"], input, ct);
            return;
        }

        if (settings.WindowsClient != WindowsRdpClient.WindowsMstsc)
            throw new InvalidOperationException("The configured Windows RDP client is not supported.");

        // mstsc connects on port 3389 when none is given, so that port is dropped: host srv with
        // Port 3389 gives /v:srv, while 3390 gives /v:srv:3390.
        var host = NormalizeWindowsTarget(FormatTarget(c));
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("Host is required.");
        // The host goes into both the /v: argument and the TERMSRV/ credential target name, so
        // quotes and control characters are refused before either is built.
        if (host.Any(ch => char.IsControl(ch) || ch == '"'))
            throw new InvalidOperationException("Host contains invalid characters.");

        var targetName = "TERMSRV/" + host;
        // The lease is opened before mstsc starts, and the runner's callback attaches the started
        // process id and start time to it.
        var leaseId = await _leases.BeginAsync(c.Id, targetName, FormatUser(c), c.Password ?? string.Empty, ct);
        Exception? launchFailure = null;
        // A launch failure is only recorded here, so that Cleanup below still runs for the lease.
        try
        {
            await _processRunner.RunAsync("mstsc.exe", ["/v:" + host],
                (pid, started) => _leases.AttachProcess(leaseId, pid, started), ct);
        }
        catch (Exception ex)
        {
            launchFailure = ex;
        }

        try
        {
            _leases.Cleanup(leaseId);
        }
        catch (Exception cleanup)
        {
            // When launch and cleanup both fail, both exceptions are kept; when only cleanup
            // fails, mstsc has already been run.
            if (launchFailure is not null)
                throw new AggregateException("Remote Desktop launch and credential cleanup both failed.",
                    launchFailure, cleanup);
            throw new InvalidOperationException("Remote Desktop launched, but its temporary credential could not be removed.", cleanup);
        }
        // Rethrowing through ExceptionDispatchInfo keeps the launch exception's original stack
        // trace.
        if (launchFailure is not null)
            ExceptionDispatchInfo.Capture(launchFailure).Throw();
    }

    /// <summary>
    /// Only the mstsc path creates leases, so on other platforms this method and the two below do
    /// nothing.
    /// </summary>
    public void CleanupCredentials()
    {
        if (OperatingSystem.IsWindows()) _leases.CleanupOwner();
    }

    public void RevokeCredentials(Guid connectionId)
    {
        if (OperatingSystem.IsWindows()) _leases.Revoke(connectionId);
    }

    public void ReconcileCredentials(IReadOnlySet<Guid> assignedIds)
    {
        if (OperatingSystem.IsWindows()) _leases.Reconcile(assignedIds);
    }

    private async Task LaunchLinuxLikeAsync(Connection c, LauncherSettings settings, OSPlatform platform,
        CancellationToken ct)
    {
        EnsureCustomLauncherAllowed(_config.Settings.Storage.Mode, settings);
        if (!settings.UseSystemDefault)
        {
            await LaunchCustomAsync(settings.Command, c, platform, ct);
            return;
        }

        // Unlike the mstsc path, port 3389 is kept in the target here.
        var host = FormatTarget(c);
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("Host is required.");
        // The password goes to xfreerdp's standard input, so it never shows in the process list.
        var args = $"/v:{Quote(host)} /u:{Quote(FormatUser(c))} /from-stdin:force /cert:tofu +clipboard";
        await Run("xfreerdp", args, ct, c.Password ?? "");
    }

    private static async Task Run(string file, string args, CancellationToken ct, string? input = null)
    {
        var psi = new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = false, CreateNoWindow = true };
        // Standard input is redirected only when input is supplied; writing one line and then
        // closing the stream lets the child reach end of input after the password.
        psi.RedirectStandardInput = input is not null;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + file + ".");
        if (input is not null)
        {
            await p.StandardInput.WriteLineAsync(input);
            p.StandardInput.Close();
        }
        await p.WaitForExitAsync(ct);
        // Any non-zero exit code becomes an error that names the program.
        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException($"{file} exited with code {p.ExitCode}.");
        }
    }

    private static async Task LaunchCustomAsync(string template, Connection c, OSPlatform platform, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(template))
            throw new InvalidOperationException("Custom launcher command is not configured.");

        if (platform == OSPlatform.Windows)
        {
            // Each word of the template (quotes group words) becomes one quoted argument after its
            // placeholders are filled in, and the program is started without a shell.
            var words = Regex.Matches(template, @"(?:""[^""]*""|[^\s""])+")
                .Select(m => ExpandTemplate(m.Value.Replace("\"", ""), c)).ToList();
            // The first word is the program and is not quoted. Template "C:\Tools\client.exe"
            // /v:{Host} /p:{Password}, with host srv and password pa ss, starts
            // C:\Tools\client.exe with the arguments /v:srv "/p:pa ss".
            await Run(words[0], string.Join(" ", words.Skip(1).Select(Quote)), ct);
        }
        else
        {
            // Placeholders become positional parameters: xfreerdp /v:{Host} turns into xfreerdp
            // /v:${1}, and RunShellAsync passes the real values as separate arguments rather than
            // pasting them into the script text.
            var script = template
                .Replace("{Host}", "${1}", StringComparison.OrdinalIgnoreCase)
                .Replace("{Username}", "${2}", StringComparison.OrdinalIgnoreCase)
                .Replace("{Password}", "${3}", StringComparison.OrdinalIgnoreCase)
                .Replace("{Domain}", "${4}", StringComparison.OrdinalIgnoreCase);
            await RunShellAsync(script, c, ct);
        }
    }

    private static async Task RunShellAsync(string script, Connection c, CancellationToken ct)
    {
        const string file = "/bin/sh";
        var psi = new ProcessStartInfo { FileName = file, UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(script);
        // sh -c takes the argument after the script as $0, so "sh" fills $0 and host, username,
        // password and domain become $1 to $4, matching the substitutions in LaunchCustomAsync.
        psi.ArgumentList.Add("sh");
        psi.ArgumentList.Add(c.Host ?? "");
        psi.ArgumentList.Add(c.Username ?? "");
        psi.ArgumentList.Add(c.Password ?? "");
        psi.ArgumentList.Add(c.Domain ?? "");
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + file + ".");
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException($"{file} exited with code {p.ExitCode}.");
        }
    }

    private static string ExpandTemplate(string template, Connection c)
    {
        // Placeholder names match regardless of case, so {host} and {HOST} are replaced too, and a
        // missing value becomes an empty string.
        return template
            .Replace("{Host}", c.Host ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{Username}", c.Username ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{Password}", c.Password ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{Domain}", c.Domain ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty value becomes "" and a value without spaces or quotes is returned as is; otherwise
    /// the value is wrapped in quotes, so a b\ becomes "a b\\" and say "hi" becomes "say \"hi\"".
    /// </summary>
    private static string Quote(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "\"\"";
        if (s.IndexOfAny(new[] { ' ', '"' }) < 0) return s;
        // Backslashes are literal except before a quote, so a run of them is doubled before an
        // inner quote (which is escaped) and before the closing quote.
        return "\"" + Regex.Replace(s, @"(\\*)(""|\z)",
            m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
    }

    private static string FormatTarget(Connection connection)
    {
        var host = connection.Host.Trim();
        // Without a Port, the trimmed host is returned as typed, including any port it already
        // contains.
        if (connection.Port is not { } port) return host;
        if (port is < 1 or > 65535) throw new InvalidOperationException("Port must be between 1 and 65535.");
        if (IPAddress.TryParse(host.Trim('[', ']'), out var address))
            return address.AddressFamily == AddressFamily.InterNetworkV6
                ? $"[{address}]:{port}"
                : $"{address}:{port}";

        var separator = host.LastIndexOf(':');
        // A numeric tail counts as an existing port only when the host has a single colon or is
        // bracketed, so srv:3389 with port 4000 gives srv:4000 and [::1]:3389 gives [::1]:4000.
        if (separator > 0 && int.TryParse(host[(separator + 1)..], out _)
            && (host.IndexOf(':') == separator || host.StartsWith("[")))
        {
            host = host[..separator];
        }
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("Host is required.");
        return $"{host}:{port}";
    }

    private static string NormalizeWindowsTarget(string target)
    {
        // The :3389 suffix is stripped only when it is clearly a port: srv:3389 gives srv and
        // [::1]:3389 gives [::1], while an unbracketed address such as fe80::3389 stays intact.
        if (target.EndsWith(":3389", StringComparison.Ordinal)
            && (target.IndexOf(':') == target.LastIndexOf(':') || target.StartsWith("[")))
            return target[..^5];
        return target;
    }

    private static string FormatUser(Connection c)
    {
        var user = c.Username?.Trim() ?? string.Empty;
        var domain = c.Domain?.Trim();
        return user.Contains('\\') || user.Contains('@') || string.IsNullOrWhiteSpace(domain)
            ? user
            : $"{domain}\\{user}";
    }

    // Custom launchers are disallowed when the app is in Server mode to prevent leaking credentials.
    public static void EnsureCustomLauncherAllowed(StorageMode mode, LauncherSettings settings)
    {
        // Only custom commands are refused, so the built-in clients remain usable in Server mode.
        if (mode == StorageMode.Server && !settings.UseSystemDefault)
        {
            throw new InvalidOperationException(
                "Custom launcher commands are disabled in Server mode because they can expose or execute credential data.");
        }
    }
}
