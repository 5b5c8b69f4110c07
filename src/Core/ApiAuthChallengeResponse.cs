/*
 * Outcome of a sign-in challenge step: success or error, a challenge id, and flags for TOTP, TOTP
 * setup or password reset.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiAuthChallengeResponse(
    bool Success,
    string? Error = null,
    string? ChallengeId = null,
    bool RequiresTotp = false,
    bool RequiresTotpSetup = false,
    string? TotpSecret = null,
    string? TotpUri = null,
    bool RequiresPasswordReset = false);
