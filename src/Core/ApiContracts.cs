/*
 * Data shapes for the API's session-user, sign-in, admin bootstrap, group save and sign-out
 * messages; none of them holds any logic.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiSessionUser(
    Guid Id,
    string Email,
    string DisplayName,
    ApiUserRole Role,
    bool IsActive,
    IReadOnlyList<Guid> AllowedConnectionIds,
    bool EnforceConnectionAssignments);

public sealed record ApiSignInRequest(string Email, string Password);

public sealed record ApiCompleteSignInRequest(string ChallengeId, string OtpCode, string NewPassword);

public sealed record ApiBootstrapAdminRequest(string Email, string DisplayName, string? BootstrapToken = null);

/// <summary>
/// Every field after Success defaults to null, so a failure can be built from Success and Error
/// alone.
/// </summary>
public sealed record ApiBootstrapAdminResponse(bool Success, string? Error = null, string? TotpSecret = null, string? TotpUri = null, string? TemporaryPassword = null);

public sealed record ApiGroupDto(Guid Id, string Name, byte[]? RowVersion);

public sealed record ApiGroupSaveResponse(bool Success, string? Error = null, ApiGroupDto? Group = null);

public enum ApiUserRole
{
    /// <summary>
    /// Explicit values fix each role's number, so Admin stays 1 wherever the enum is stored or sent
    /// as an integer.
    /// </summary>
    Standard = 0,
    Admin = 1,
}

/// <summary>
/// The session to end is the one the bearer token names, so the body carries nothing.
/// </summary>
public sealed record ApiSignOutRequest;
