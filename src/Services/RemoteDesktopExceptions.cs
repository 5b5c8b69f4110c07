/*
 * Two exceptions carry the FreeRDP exit code. Their message comes from
 * FreeRdpFailureMessages.Describe, with the session-started flag set to true for an ended session
 * and false for a failed connection.
 */
using System;

namespace Cynovik.RemoteManager.Services;

public sealed class RemoteDesktopSessionEndedException : InvalidOperationException
{
    public int ExitCode { get; }
    public RemoteDesktopSessionEndedException(int code) : base(FreeRdpFailureMessages.Describe(code, true)) => ExitCode = code;
}
public sealed class RemoteDesktopConnectionException : InvalidOperationException
{
    public int ExitCode { get; }
    public RemoteDesktopConnectionException(int code) : base(FreeRdpFailureMessages.Describe(code, false)) => ExitCode = code;
}
