/*
 * Decides whether an account may be deactivated, returning an error message to show, or null when
 * the deactivation is allowed.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public static class AdminAccountPolicy
{
    public const bool AdministratorsMayDeactivateOwnAccount = false;

    public static string? ValidateDeactivation(UserRole targetRole, bool targetIsActive,
        int otherActiveAdministratorCount, bool isSelf)
    {
        // Non-admin and inactive targets always pass. For an active admin the self check runs
        // first, so the last admin deactivating itself gets the self message.
        if (targetRole != UserRole.Admin || !targetIsActive)
            return null;

        if (isSelf)
            return "You cannot deactivate your own administrator account.";
        if (otherActiveAdministratorCount == 0)
            return "The last active administrator cannot be deactivated.";
        return null;
    }
}
