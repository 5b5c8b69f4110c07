using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services
{
    /// <summary>
    /// Besides Success, each flag names a further sign-in step; TotpSecret and TotpUri belong to
    /// one-time-code setup.
    /// </summary>
    public sealed record AuthChallengeResult(
        bool Success,
        string? Error = null,
        bool RequiresTotp = false,
        bool RequiresTotpSetup = false,
        string? TotpSecret = null,
        string? TotpUri = null,
        bool RequiresPasswordReset = false);

    public sealed record AuthResult(
        bool Success,
        string? Error         = null,
        bool RequiresRestart  = false);

    public sealed record BootstrapResult(
        bool   Success,
        string? Error             = null,
        string? TotpSecret        = null,
        string? TotpUri           = null,
        string? TemporaryPassword = null);
}
