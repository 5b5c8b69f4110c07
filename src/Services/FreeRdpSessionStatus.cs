/*
 * Watches FreeRDP log lines for the transition into the active connection state, and uses that
 * flag to decide whether an exit code marks a normal end of the session.
 */
using System;
using System.Threading;

namespace Cynovik.RemoteManager.Services;

public sealed class FreeRdpSessionStatus
{
    public const string LogPrefix = "Cynovik.RdpState|%lv|%mn|%fn|";
    public const string LogFilter = "com.freerdp.core.rdp:DEBUG";
    /// <summary>
    /// Must equal LogPrefix with its fields filled in for DEBUG messages about the transition
    /// function of the component that LogFilter selects.
    /// </summary>
    private const string ActivePrefix = "Cynovik.RdpState|DEBUG|com.freerdp.core.rdp|rdp_client_transition_to_state|";
    private int _started;

    public bool HasStarted => Volatile.Read(ref _started) != 0;

    public void ObserveLine(string line)
    {
        // The flag only ever moves from 0 to 1, so later lines cannot clear it.
        if (line.StartsWith(ActivePrefix, StringComparison.Ordinal) && line.TrimEnd().EndsWith(" --> CONNECTION_STATE_ACTIVE", StringComparison.Ordinal))
            Interlocked.Exchange(ref _started, 1);
    }

    public bool IsSessionEnd(int exitCode) =>
        exitCode is 0 or 1 or 2 or 11 or 145 || (exitCode == 131 && HasStarted);
}
