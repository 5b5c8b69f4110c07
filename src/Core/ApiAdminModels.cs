/*
 * Records for the admin API: a dashboard that bundles license, user and connection summaries, a
 * user-creation request with its provisioning result, and two mirrored views of user-to-connection
 * assignments, each with a save request. Every positional parameter is re-declared as an init
 * property initialized from that parameter, so each value can still be replaced through a
 * with-expression or object initializer.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiConnectionSummary(Guid Id, string Name, string GroupName)
{
    public Guid Id { get; init; } = Id;

    public string Name { get; init; } = Name;

    public string GroupName { get; init; } = GroupName;
}

public sealed record ApiAdminDashboard(
    ApiLicenseSummary License,
    IReadOnlyList<ApiUserSummary> Users,
    IReadOnlyList<ApiConnectionSummary> Connections)
{
    public ApiLicenseSummary License { get; init; } = License;

    public IReadOnlyList<ApiUserSummary> Users { get; init; } = Users;

    public IReadOnlyList<ApiConnectionSummary> Connections { get; init; } = Connections;
}

/// <summary>
/// The four strings default to null, so a failure can be built from just Success and Error, leaving
/// the credential fields unset.
/// </summary>
public sealed record ApiUserProvisionResult(
    bool Success,
    string? Error = null,
    string? Secret = null,
    string? TotpUri = null,
    string? TemporaryPassword = null)
{
    public bool Success { get; init; } = Success;

    public string? Error { get; init; } = Error;

    public string? Secret { get; init; } = Secret;

    public string? TotpUri { get; init; } = TotpUri;

    public string? TemporaryPassword { get; init; } = TemporaryPassword;
}

public sealed record ApiCreateUserRequest(
    string Email,
    string DisplayName,
    ApiUserRole Role,
    bool AssignLicense)
{
    public string Email { get; init; } = Email;

    public string DisplayName { get; init; } = DisplayName;

    public ApiUserRole Role { get; init; } = Role;

    public bool AssignLicense { get; init; } = AssignLicense;
}

/// <summary>
/// Assigned holds Guids rather than summaries, so each entry is matched against the Id of an item
/// in Options.
/// </summary>
public sealed record ApiUserAssignments(
    IReadOnlyList<ApiConnectionSummary> Options,
    IReadOnlyList<Guid> Assigned)
{
    public IReadOnlyList<ApiConnectionSummary> Options { get; init; } = Options;

    public IReadOnlyList<Guid> Assigned { get; init; } = Assigned;
}

public sealed record ApiSaveUserAssignmentsRequest(IReadOnlyList<Guid> ConnectionIds)
{
    public IReadOnlyList<Guid> ConnectionIds { get; init; } = ConnectionIds;
}

/// <summary>
/// The same shape as ApiUserAssignments seen from the connection side, with users as options and
/// user ids as the assigned set.
/// </summary>
public sealed record ApiConnectionUserAssignments(
    IReadOnlyList<ApiUserSummary> Users,
    IReadOnlyList<Guid> AssignedUserIds)
{
    public IReadOnlyList<ApiUserSummary> Users { get; init; } = Users;

    public IReadOnlyList<Guid> AssignedUserIds { get; init; } = AssignedUserIds;
}

public sealed record ApiSaveConnectionUserAssignmentsRequest(IReadOnlyList<Guid> UserIds)
{
    public IReadOnlyList<Guid> UserIds { get; init; } = UserIds;
}
