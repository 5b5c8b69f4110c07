using System.Diagnostics;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public interface IRemoteDesktopLauncher
{
    Task LaunchAsync(Connection c, CancellationToken ct = default);
    void CleanupCredentials();
    void RevokeCredentials(Guid connectionId);
    void ReconcileCredentials(IReadOnlySet<Guid> assignedIds);
}

public interface ILauncherProcessRunner
{
    /// <summary>
    /// Runs the bundled FreeRDP client with its arguments on standard input and waits for the
    /// session to end.
    /// </summary>
    Task RunWithInputAsync(string executable, IReadOnlyList<string> args, string stdin, CancellationToken ct);

    /// <summary>
    /// Starts a client, reports its process id and start time, and waits for it to exit.
    /// </summary>
    Task RunAsync(string executable, IReadOnlyList<string> args, Action<int, DateTime> onStarted, CancellationToken ct);
}

public sealed class LauncherProcessRunner : ILauncherProcessRunner
{
    public async Task RunWithInputAsync(string executable, IReadOnlyList<string> args, string stdin, CancellationToken ct)
    {
        // SDL hotkeys would otherwise take Right Shift away from typing in the remote session.
        await BundledFreeRdp.ConfigureKeyboardAsync(ct);
        var psi = Create(executable, args);
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // The client's log lines carry its state changes, which tell a dropped session from a
        // failed connection.
        psi.Environment["WLOG_PREFIX"] = FreeRdpSessionStatus.LogPrefix;
        psi.Environment["WLOG_FILTER"] = FreeRdpSessionStatus.LogFilter;
        var status = new FreeRdpSessionStatus();
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + executable + ".");
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) status.ObserveLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) status.ObserveLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.StandardInput.WriteAsync(stdin.AsMemory(), ct);
        process.StandardInput.Close();
        await process.WaitForExitAsync(ct);
        if (status.IsSessionEnd(process.ExitCode)) return;
        throw status.HasStarted
            ? new RemoteDesktopSessionEndedException(process.ExitCode)
            : new RemoteDesktopConnectionException(process.ExitCode);
    }

    public async Task RunAsync(string executable, IReadOnlyList<string> args, Action<int, DateTime> onStarted, CancellationToken ct)
    {
        using var process = Process.Start(Create(executable, args)) ?? throw new InvalidOperationException("Failed to start " + executable + ".");
        onStarted(process.Id, process.StartTime.ToUniversalTime());
        await process.WaitForExitAsync(ct);
    }

    private static ProcessStartInfo Create(string executable, IReadOnlyList<string> args)
    {
        var psi = new ProcessStartInfo { FileName = executable, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return psi;
    }
}
