using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cynovik.RemoteManager.Services;

/// <summary>Coordinates account reset side-effects.</summary>
public static class AuthenticationResetCoordinator
{
    /// <summary>
    /// Persists only the authoritative account mutation before revoking sessions.
    /// A failure or conflict therefore does not invalidate users' current tokens.
    /// </summary>
    public static async Task<UserProvisionResult> ExecuteAsync(
        Guid userId,
        Func<Guid, CancellationToken, Task<UserProvisionResult>> reset,
        Action<Guid, string> revokeSessions,
        string revocationReason,
        CancellationToken ct)
    {
        // Both delegates are checked before anything runs, so a missing one cannot leave a
        // half-done reset.
        ArgumentNullException.ThrowIfNull(reset);
        ArgumentNullException.ThrowIfNull(revokeSessions);
        // An exception or cancellation from reset propagates before revocation, so no session is
        // touched.
        var result = await reset(userId, ct);
        if (result.Success)
        {
            // Revoke only after an accepted profile update. A failed reset must
            // not destabilise users whose current sessions were never invalidated.
            revokeSessions(userId, revocationReason);
        }
        // The reset result is returned unchanged; an exception from revokeSessions still
        // propagates after the reset has been saved.
        return result;
    }
}
