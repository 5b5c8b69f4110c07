/*
 * Defines a sign-in contract in two calls: BeginSignInAsync takes email and password and returns
 * an AuthChallengeResult naming any further step, then CompleteSignInAsync takes the one-time code
 * and an optional new password. RequiresBootstrapAsync and BootstrapAdminAsync cover creating the
 * first administrator. NullAuthService answers each call with failure, false or no user, so
 * callers can use the same interface when no server exists.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services
{
    public interface IAuthService
    {
        User? CurrentUser { get; }
        bool IsEnabled { get; }
        Task<AuthChallengeResult> BeginSignInAsync(string email, string password, CancellationToken ct);
        Task<AuthResult> CompleteSignInAsync(string otpCode, string? newPassword, CancellationToken ct);
        Task SignOutAsync();
        Task<bool> RequiresBootstrapAsync(CancellationToken ct);
        Task<BootstrapResult> BootstrapAdminAsync(string email, string displayName, string bootstrapToken, CancellationToken ct);
    }

    /// <summary>
    /// The Local workspace has no accounts: nobody signs in and nothing can be bootstrapped.
    /// </summary>
    public sealed class NullAuthService : IAuthService
    {
        /// <summary>
        /// Shared error text for the three calls that return a failed result.
        /// </summary>
        private const string NoServer = "Sign-in needs a server workspace.";

        public User? CurrentUser => null;
        public bool IsEnabled => false;

        public Task<AuthChallengeResult> BeginSignInAsync(string email, string password, CancellationToken ct)
            => Task.FromResult(new AuthChallengeResult(false, NoServer));

        public Task<AuthResult> CompleteSignInAsync(string otpCode, string? newPassword, CancellationToken ct)
            => Task.FromResult(new AuthResult(false, NoServer));

        /// <summary>
        /// Nothing to clear, since CurrentUser is always null here.
        /// </summary>
        public Task SignOutAsync() => Task.CompletedTask;

        /// <summary>
        /// Returning false means no administrator bootstrap is ever offered in this mode.
        /// </summary>
        public Task<bool> RequiresBootstrapAsync(CancellationToken ct) => Task.FromResult(false);

        public Task<BootstrapResult> BootstrapAdminAsync(string email, string displayName, string bootstrapToken, CancellationToken ct)
            => Task.FromResult(new BootstrapResult(false, NoServer));
    }

    /// <summary>
    /// Success here does not end sign-in; the Requires flags, which default to false, tell the
    /// caller whether to ask for a code, show the TOTP secret and URI for setup, or collect a new
    /// password.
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

    /// <summary>
    /// TotpSecret, TotpUri and TemporaryPassword are optional and default to null.
    /// </summary>
    public sealed record BootstrapResult(
        bool   Success,
        string? Error             = null,
        string? TotpSecret        = null,
        string? TotpUri           = null,
        string? TemporaryPassword = null);
}
