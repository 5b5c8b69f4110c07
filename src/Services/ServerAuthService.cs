/*
 * Implements sign-in against the server in two steps. BeginSignInAsync posts the credentials and
 * keeps the returned challenge id in memory. CompleteSignInAsync then sends that id with the
 * one-time code and an optional new password, and on success stores the user and tokens on the
 * shared ServerApiSession. Sign-out, the bootstrap check and administrator bootstrap are single
 * API calls through the same session. The challenge id is the only state held here, so
 * CompleteSignInAsync only works after BeginSignInAsync has run on the same instance.
 */
using System;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.Services
{
    /// <summary>
    /// Client authentication service that delegates sign-in, sign-out, and
    /// administrator bootstrap to the enterprise server API.
    /// </summary>
    public sealed class ServerAuthService : IAuthService
    {
        private readonly ServerApiSession _session;
        /// <summary>
        /// Set by BeginSignInAsync and cleared as soon as CompleteSignInAsync reads it, so each
        /// challenge id is sent to the completion endpoint at most once from this instance.
        /// </summary>
        private string? _challengeId;

        public ServerAuthService(ServerApiSession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        public Models.User? CurrentUser => _session.CurrentUser;
        public bool IsEnabled => true;

        public async Task<AuthChallengeResult> BeginSignInAsync(string email, string password, CancellationToken ct)
        {
            var response = await _session.PostJsonAsync<ApiSignInRequest, ApiAuthChallengeResponse>(
                "/auth/begin", new ApiSignInRequest(email, password), ct).ConfigureAwait(false);
            // A null body is reported as a failure before the stored challenge id is touched.
            if (response is null) return new AuthChallengeResult(false, "No response from server.", false, false);
            // Stored whatever Success says, replacing any earlier pending challenge.
            _challengeId = response.ChallengeId;
            return new AuthChallengeResult(response.Success, response.Error, response.RequiresTotp,
                response.RequiresTotpSetup, response.TotpSecret, response.TotpUri, response.RequiresPasswordReset);
        }

        public async Task<AuthResult> CompleteSignInAsync(string otpCode, string? newPassword, CancellationToken ct)
        {
            // Without a pending challenge nothing is sent and the caller is told to start over.
            if (string.IsNullOrWhiteSpace(_challengeId)) return new AuthResult(false, "Please sign in again.", true);
            var challengeId = _challengeId;
            // Cleared before the request, so a failed, null or cancelled completion cannot reuse
            // the same id and BeginSignInAsync must run again.
            _challengeId = null;
            var response = await _session.PostJsonAsync<ApiCompleteSignInRequest, ApiCompleteSignInResponse>(
                "/auth/complete", new ApiCompleteSignInRequest(challengeId, otpCode, newPassword), ct).ConfigureAwait(false);
            if (response is null) return new AuthResult(false, "No response from server. Please sign in again.", true);

            // Success alone is not enough: the user and both tokens must be present, otherwise the
            // session is left unchanged.
            if (!response.Success || response.User is null ||
                string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.RefreshToken))
            {
                return new AuthResult(false, response.Error ?? "Sign-in failed.", true);
            }

            // The user and the tokens are stored only on this fully successful path, user first.
            _session.CurrentUser = ToUser(response.User);
            _session.SaveTokens(response.AccessToken, response.RefreshToken);
            _challengeId = null;
            return new AuthResult(true);
        }

        public async Task SignOutAsync()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_session.AccessToken))
                {
                    // Uses its own three-second timeout because SignOutAsync takes no cancellation
                    // token, so a slow server cannot hold up sign-out for long.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    using var response = await _session.Http.PostAsJsonAsync("/auth/sign-out", new ApiSignOutRequest(), cts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                // A stale token or unavailable server must not prevent local sign-out.
            }

            // Runs after the try block whether the server call succeeded, failed, timed out or was
            // skipped because no access token was present.
            _session.ClearToken();
        }

        public async Task<bool> RequiresBootstrapAsync(CancellationToken ct)
            => await _session.GetJsonAsync<bool>("/auth/bootstrap-required", ct).ConfigureAwait(false);

        public async Task<BootstrapResult> BootstrapAdminAsync(string email, string displayName,
            string bootstrapToken, CancellationToken ct)
        {
            var response = await _session.PostJsonAsync<ApiBootstrapAdminRequest, ApiBootstrapAdminResponse>(
                "/auth/bootstrap",
                new ApiBootstrapAdminRequest(email, displayName, bootstrapToken), ct).ConfigureAwait(false);
            // The TOTP secret, URI and temporary password are passed through only when the server
            // returned a body.
            return response is null
                ? new BootstrapResult(false, "No response from server.")
                : new BootstrapResult(response.Success, response.Error, response.TotpSecret,
                    response.TotpUri, response.TemporaryPassword);
        }

        /// <summary>
        /// Any role other than Admin maps to Standard, and a null allowed-connection list adds
        /// nothing to the model's own collection.
        /// </summary>
        private static Models.User ToUser(ApiSessionUser user)
        {
            var model = new Models.User
            {
                Id = user.Id,
                Email = user.Email,
                DisplayName = user.DisplayName,
                Role = user.Role == ApiUserRole.Admin ? Models.UserRole.Admin : Models.UserRole.Standard,
                IsActive = user.IsActive,
                EnforceConnectionAssignments = user.EnforceConnectionAssignments,
            };
            foreach (var connectionId in user.AllowedConnectionIds ?? Array.Empty<Guid>())
                model.AllowedConnectionIds.Add(connectionId);
            return model;
        }
    }
}
