// The API server's stand-in (see Program.cs): the first administrator, sign-in and tokens.
using System.Security.Cryptography;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// First administrator, sign-in with password and TOTP, token refresh and sign-out. These routes
/// never answer 401 (the client would refresh and resend with a stale token); a failure the user
/// should read is 200 with success false.
/// </summary>
public static class Auth
{
    public static void MapAuth(this WebApplication app, State state)
    {
        app.MapGet("/auth/bootstrap-required", () => { lock (state.Gate) return state.RequiresBootstrap; });
        app.MapPost("/auth/bootstrap", (ApiBootstrapAdminRequest? request) => { lock (state.Gate) return Bootstrap(state, request); });
        app.MapPost("/auth/begin", (ApiSignInRequest? request) => { lock (state.Gate) return Begin(state, request); });
        app.MapPost("/auth/complete", (ApiCompleteSignInRequest? request) => { lock (state.Gate) return Complete(state, request); });
        app.MapPost("/auth/refresh", (ApiRefreshTokenRequest? request) => { lock (state.Gate) return Refresh(state, request); });
        app.MapPost("/auth/sign-out", (HttpRequest http) =>
        {
            lock (state.Gate)
            {
                // The answer is ignored by the client; only a live session is revoked.
                if (state.Caller(http) is { } caller)
                {
                    caller.Session.RevokedUtc = DateTime.UtcNow;
                    caller.Session.RevokedReason = "Signed out";
                    state.Record("Auth.SignOut", caller.User.Id, caller.User.Email);
                }
                return new ApiOperationResult(true);
            }
        });
    }

    private static ApiBootstrapAdminResponse Bootstrap(State state, ApiBootstrapAdminRequest? request)
    {
        var error = ApiInputPolicy.ValidateBootstrap(request);
        if (error is not null) return new ApiBootstrapAdminResponse(false, error);
        if (!state.RequiresBootstrap) return new ApiBootstrapAdminResponse(false, "Users already exist. Sign in instead.");
        var email = State.NormalizeEmail(request!.Email);
        if (!state.TakeBootstrapToken(request.BootstrapToken))
        {
            state.Record("Auth.BootstrapDenied", null, email, details: "Bootstrap token rejected.");
            return new ApiBootstrapAdminResponse(false, "The bootstrap token is not valid.");
        }

        // As the data layer does: a 14-character temporary password valid for 24 hours, to be
        // changed at first sign-in, where the authenticator is also set up.
        var temporary = PasswordUtility.GenerateTemporaryPassword(14);
        var (hash, salt) = PasswordUtility.HashPassword(temporary);
        var user = new User
        {
            Email = email,
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? null : request.DisplayName.Trim(),
            Role = UserRole.Admin,
            PasswordHash = hash,
            PasswordSalt = salt,
            MustChangePassword = true,
            TemporaryPasswordExpiresUtc = DateTime.UtcNow.AddHours(24),
        };
        state.AddUser(user);
        state.Record("Auth.BootstrapAdmin", user.Id, user.Email, user.Id, "User");
        return new ApiBootstrapAdminResponse(true, TemporaryPassword: temporary);
    }

    private static ApiAuthChallengeResponse Begin(State state, ApiSignInRequest? request)
    {
        var error = ApiInputPolicy.ValidateSignIn(request);
        var user = error is null ? state.FindUser(request!.Email) : null;
        if (error is null)
        {
            // An unknown email reads like a wrong password, so accounts cannot be probed.
            if (user is null) error = "Invalid email or password.";
            else if (!user.IsActive) error = "User is disabled.";
            // Checked before the password, so an expired temporary password fails whatever is typed.
            else if (!PasswordUtility.CanBeginSignIn(user, DateTime.UtcNow))
                error = "Invalid credentials or temporary password expired. Ask an administrator for recovery.";
            else if (!PasswordUtility.VerifyPassword(request!.Password, user.PasswordSalt, user.PasswordHash, out var legacy))
                error = "Invalid email or password.";
            else if (legacy)
                (user.PasswordHash, user.PasswordSalt) = PasswordUtility.HashPassword(request.Password);
        }
        if (error is not null)
        {
            state.Record("Auth.Failed", user?.Id, request?.Email, details: error);
            return new ApiAuthChallengeResponse(false, error);
        }

        // A TOTP code is always asked for; without a secret yet, a new one is offered and kept only
        // once a code made from it is accepted.
        var setup = string.IsNullOrWhiteSpace(user!.TotpSecret);
        var secret = setup ? TotpHelper.GenerateSecret() : null;
        var reset = user.MustChangePassword || user.PasswordHash.Length == 0;
        var challengeId = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        state.Challenges[challengeId] = new Challenge(user.Id, setup, reset, secret,
            Convert.ToBase64String(user.PasswordHash), DateTime.UtcNow + State.ChallengeLifetime);
        return new ApiAuthChallengeResponse(true, null, challengeId, true, setup, secret,
            secret is null ? null : TotpHelper.BuildUri(user.Email, null, secret), reset);
    }

    private static ApiCompleteSignInResponse Complete(State state, ApiCompleteSignInRequest? request)
    {
        // Codes are accepted as typed with spaces or dashes between the digits.
        var typed = request is null ? null : request with { OtpCode = new string((request.OtpCode ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()) };
        // A challenge serves one attempt, right or wrong, which also limits guessing.
        Challenge? challenge = null;
        if (request?.ChallengeId is { } id && state.Challenges.Remove(id, out var found)) challenge = found;
        var user = challenge is null ? null : state.Users.FirstOrDefault(u => u.Id == challenge.UserId);
        long step = 0;
        var error = ApiInputPolicy.ValidateCompleteSignIn(typed) ?? Check(state, challenge, user, typed!, out step);
        if (error is not null)
        {
            state.Record("Auth.Failed", user?.Id, user?.Email, details: error);
            return new ApiCompleteSignInResponse(false, error);
        }

        if (challenge!.RequiresTotpSetup) user!.TotpSecret = challenge.PendingTotpSecret;
        state.TotpSteps[user!.Id] = step;
        if (challenge.RequiresPasswordReset)
        {
            (user.PasswordHash, user.PasswordSalt) = PasswordUtility.HashPassword(typed!.NewPassword);
            user.MustChangePassword = false;
            user.TemporaryPasswordExpiresUtc = null;
            user.PasswordChangedUtc = DateTime.UtcNow;
        }
        user.LastLoginUtc = DateTime.UtcNow;
        state.Record("Auth.SignIn", user.Id, user.Email);
        return state.OpenSession(user);
    }

    /// <summary>The checks of the data layer's sign-in completion, in its order.</summary>
    private static string? Check(State state, Challenge? challenge, User? user, ApiCompleteSignInRequest request, out long step)
    {
        step = 0;
        if (challenge is null) return "Sign-in challenge expired. Enter your password again.";
        if (user is null) return "User not found.";
        if (!user.IsActive) return "User is disabled.";
        var now = DateTime.UtcNow;
        if (challenge.ExpiresUtc <= now || !PasswordUtility.CanBeginSignIn(user, now) ||
            challenge.PasswordHash != Convert.ToBase64String(user.PasswordHash))
            return "Sign-in expired or credentials changed. Start again.";
        // Administrators may sign in without a licence (to install one); everyone else meets the
        // licence gate here, and this stand-in never holds a valid licence.
        var licence = LicenseUserPolicy.ValidateAccess(state.License, user.Role, state.HasSeat(user), now);
        if (licence is not null) return licence;
        var secret = challenge.PendingTotpSecret ?? user.TotpSecret;
        if (string.IsNullOrWhiteSpace(secret)) return "Authenticator secret not initialized.";
        if (!TotpHelper.TryVerify(secret, request.OtpCode, out step)) return "Invalid authenticator code.";
        if (state.TotpSteps.TryGetValue(user.Id, out var last) && step <= last)
            return "Authenticator code has already been used. Wait for a new code.";
        if (challenge.RequiresPasswordReset)
        {
            if (string.IsNullOrWhiteSpace(request.NewPassword) || request.NewPassword.Length < 10)
                return "New password must be at least 10 characters long.";
            if (PasswordUtility.VerifyPassword(request.NewPassword, user.PasswordSalt, user.PasswordHash))
                return "Choose a password different from the temporary password.";
        }
        return null;
    }

    /// <summary>
    /// An unknown, expired, revoked or already rotated refresh token gets 401: the client then
    /// keeps what it holds (a concurrent refresh may already have saved new tokens). A success with
    /// success false is kept for an account that may no longer sign in, so the client drops it.
    /// </summary>
    private static IResult Refresh(State state, ApiRefreshTokenRequest? request)
    {
        if (ApiInputPolicy.ValidateRefresh(request) is not null) return Results.Unauthorized();
        var hash = State.Hash(request!.RefreshToken);
        if (state.FindLiveSession(s => s.RefreshTokenHash == hash) is not { } session) return Results.Unauthorized();
        var user = state.Users.FirstOrDefault(u => u.Id == session.UserId);
        var error = user is null || !user.IsActive ? "User is disabled."
            : LicenseUserPolicy.ValidateAccess(state.License, user.Role, state.HasSeat(user), DateTime.UtcNow);
        if (error is not null)
        {
            session.RevokedUtc = DateTime.UtcNow;
            session.RevokedReason = error;
            state.Record("Auth.Failed", user?.Id, session.UserEmail, details: error);
            return Results.Ok(new ApiCompleteSignInResponse(false, error));
        }
        state.Record("Auth.Refresh", user!.Id, user.Email);
        return Results.Ok(state.Rotate(session, user));
    }
}
