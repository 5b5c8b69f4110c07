/*
 * Declares the administration operations the app calls, together with the result records they
 * return. They cover audit queries and export, shared credentials, Rdm import, users, licence
 * assignment, groups, connections and user-to-connection assignments. Operations that change data
 * report failure through a result carrying an error message, with OperationResult as the common
 * shape. NullAdminService implements every member without storage. Its queries come back empty or
 * null, every change fails with one shared message, all four capability flags are false, and only
 * ExportAuditAsync throws.
 */
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public interface IAdminService
{
    /// <summary>
    /// These four flags let a caller decide which features to offer before calling any of the
    /// related operations.
    /// </summary>
    bool IsEnabled { get; }
    bool SupportsAudit { get; }
    bool SupportsRdmImport { get; }
    bool SupportsSharedCredentials { get; }

    Task<ApiAuditPage> GetAuditAsync(ApiAuditQuery query, CancellationToken ct);
    Task<ApiAuditExport> ExportAuditAsync(ApiAuditQuery query, CancellationToken ct);

    Task<IReadOnlyList<SharedCredentialSummary>> GetSharedCredentialsAsync(CancellationToken ct);
    Task<SharedCredentialEdit?> LoadSharedCredentialAsync(Guid id, CancellationToken ct);
    Task<SharedCredentialSaveResult> SaveSharedCredentialAsync(SharedCredentialEdit edit, CancellationToken ct);
    /// <summary>
    /// rowVersion has the same byte[] shape as the SharedCredentials.RowVersion column and may be
    /// null.
    /// </summary>
    Task<OperationResult> DeleteSharedCredentialAsync(Guid id, byte[]? rowVersion, CancellationToken ct);

    Task<ApiRdmImportResult> ImportRdmAsync(ApiRdmImportRequest request, CancellationToken ct);

    Task<AdminDashboard> LoadDashboardAsync(CancellationToken ct);
    /// <summary>
    /// assignLicense lets a user be created and given a licence in one call. The result has
    /// separate Secret, TotpUri and TemporaryPassword fields for new sign-in material.
    /// </summary>
    Task<UserProvisionResult> CreateUserAsync(string email, string? displayName, UserRole role, bool assignLicense, CancellationToken ct);
    Task<UserProvisionResult> ResetUserOtpAsync(Guid userId, CancellationToken ct);
    Task<OperationResult> SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct);
    Task<OperationResult> AssignLicenseAsync(Guid userId, bool assign, CancellationToken ct);
    Task<UserAssignments> GetUserAssignmentsAsync(Guid userId, CancellationToken ct);
    /// <summary>
    /// Takes the chosen ids as one collection, the same shape as UserAssignments.Assigned.
    /// SaveConnectionUserAssignmentsAsync mirrors this from the connection side with user ids.
    /// </summary>
    Task<OperationResult> SaveUserAssignmentsAsync(Guid userId, IEnumerable<Guid> connectionIds, CancellationToken ct);

    Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct);
    Task<ConnectionEdit?> LoadConnectionAsync(Guid connectionId, CancellationToken ct);
    Task<ConnectionSaveResult> SaveConnectionAsync(ConnectionEdit edit, CancellationToken ct);
    Task<OperationResult> DeleteConnectionAsync(Guid connectionId, CancellationToken ct);
    Task<ConnectionUserAssignments> GetConnectionUserAssignmentsAsync(Guid connectionId, CancellationToken ct);
    Task<OperationResult> SaveConnectionUserAssignmentsAsync(Guid connectionId, IEnumerable<Guid> userIds, CancellationToken ct);
    Task<ConnectionCloneResult> CloneConnectionForUsersAsync(
        Guid connectionId, IEnumerable<Guid> userIds, ConnectionCloneOptions options, CancellationToken ct);
}

/// <summary>
/// Success and Error are independent constructor parameters. Ok and Fail keep them consistent: Ok
/// leaves Error null, and Fail always pairs false with a message.
/// </summary>
public sealed record OperationResult(bool Success, string? Error = null)
{
    public static OperationResult Ok() => new(true);
    public static OperationResult Fail(string error) => new(false, error);
}

/// <summary>
/// Every field after Error defaults to null, so a failure can be built from Success and a message
/// alone, as NullAdminService does.
/// </summary>
public sealed record UserProvisionResult(
    bool Success,
    string? Error = null,
    string? Secret = null,
    string? TotpUri = null,
    string? TemporaryPassword = null);

public sealed record AdminDashboard(
    LicenseSummary License,
    IReadOnlyList<UserSummary> Users,
    IReadOnlyList<ConnectionSummary> Connections);

public sealed record UserAssignments(IReadOnlyList<ConnectionSummary> Options, IReadOnlyList<Guid> Assigned);

public sealed record ConnectionUserAssignments(IReadOnlyList<UserSummary> Users, IReadOnlyList<Guid> AssignedUserIds);

public sealed record ConnectionSaveResult(bool Success, string? Error = null, ConnectionSummary? Connection = null);

/// <summary>
/// The Local workspace has no administration: the dashboard is empty, every change is refused and
/// none of the optional features is offered.
/// </summary>
public sealed class NullAdminService : IAdminService
{
    /// <summary>
    /// One message is shared by every refused operation, the dashboard's licence summary and the
    /// thrown export error, so callers see the same text whatever they tried.
    /// </summary>
    private const string NoServer = "Administration needs a server workspace.";

    public bool IsEnabled => false;
    public bool SupportsAudit => false;
    public bool SupportsRdmImport => false;
    public bool SupportsSharedCredentials => false;

    /// <summary>
    /// Returns an empty page instead of refusing, built from an empty event array, the query's own
    /// PageSize and the current UTC time.
    /// </summary>
    public Task<ApiAuditPage> GetAuditAsync(ApiAuditQuery query, CancellationToken ct)
        => Task.FromResult(new ApiAuditPage(Array.Empty<ApiAuditEventSummary>(), 0, 1, query.PageSize, DateTime.UtcNow));

    /// <summary>
    /// Unlike every other member, this throws NotSupportedException. A caller that reaches it
    /// without checking SupportsAudit gets the exception, not a result.
    /// </summary>
    public Task<ApiAuditExport> ExportAuditAsync(ApiAuditQuery query, CancellationToken ct)
        => throw new NotSupportedException(NoServer);

    public Task<IReadOnlyList<SharedCredentialSummary>> GetSharedCredentialsAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<SharedCredentialSummary>>(Array.Empty<SharedCredentialSummary>());

    /// <summary>
    /// Returns null for any id, as LoadConnectionAsync does below.
    /// </summary>
    public Task<SharedCredentialEdit?> LoadSharedCredentialAsync(Guid id, CancellationToken ct)
        => Task.FromResult<SharedCredentialEdit?>(null);

    public Task<SharedCredentialSaveResult> SaveSharedCredentialAsync(SharedCredentialEdit edit, CancellationToken ct)
        => Task.FromResult(new SharedCredentialSaveResult(false, NoServer));

    public Task<OperationResult> DeleteSharedCredentialAsync(Guid id, byte[]? rowVersion, CancellationToken ct) => Refused();

    public Task<ApiRdmImportResult> ImportRdmAsync(ApiRdmImportRequest request, CancellationToken ct)
        => Task.FromResult(new ApiRdmImportResult(false, NoServer, false, 0, 0, 0, null, Array.Empty<ApiRdmImportRow>()));

    /// <summary>
    /// The dashboard has empty user and connection lists and a licence summary keyed by Guid.Empty
    /// that carries the NoServer message.
    /// </summary>
    public Task<AdminDashboard> LoadDashboardAsync(CancellationToken ct)
        => Task.FromResult(new AdminDashboard(
            new LicenseSummary(Guid.Empty, "", "", 0, 0, null, null, null, false, NoServer),
            Array.Empty<UserSummary>(),
            Array.Empty<ConnectionSummary>()));

    public Task<UserProvisionResult> CreateUserAsync(string email, string? displayName, UserRole role, bool assignLicense, CancellationToken ct)
        => Task.FromResult(new UserProvisionResult(false, NoServer));

    public Task<UserProvisionResult> ResetUserOtpAsync(Guid userId, CancellationToken ct)
        => Task.FromResult(new UserProvisionResult(false, NoServer));

    public Task<OperationResult> SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct) => Refused();

    public Task<OperationResult> AssignLicenseAsync(Guid userId, bool assign, CancellationToken ct) => Refused();

    public Task<UserAssignments> GetUserAssignmentsAsync(Guid userId, CancellationToken ct)
        => Task.FromResult(new UserAssignments(Array.Empty<ConnectionSummary>(), Array.Empty<Guid>()));

    public Task<OperationResult> SaveUserAssignmentsAsync(Guid userId, IEnumerable<Guid> connectionIds, CancellationToken ct) => Refused();

    public Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Group>>(Array.Empty<Group>());

    public Task<ConnectionEdit?> LoadConnectionAsync(Guid connectionId, CancellationToken ct)
        => Task.FromResult<ConnectionEdit?>(null);

    public Task<ConnectionSaveResult> SaveConnectionAsync(ConnectionEdit edit, CancellationToken ct)
        => Task.FromResult(new ConnectionSaveResult(false, NoServer));

    public Task<OperationResult> DeleteConnectionAsync(Guid connectionId, CancellationToken ct) => Refused();

    public Task<ConnectionUserAssignments> GetConnectionUserAssignmentsAsync(Guid connectionId, CancellationToken ct)
        => Task.FromResult(new ConnectionUserAssignments(Array.Empty<UserSummary>(), Array.Empty<Guid>()));

    public Task<OperationResult> SaveConnectionUserAssignmentsAsync(Guid connectionId, IEnumerable<Guid> userIds, CancellationToken ct) => Refused();

    public Task<ConnectionCloneResult> CloneConnectionForUsersAsync(
        Guid connectionId, IEnumerable<Guid> userIds, ConnectionCloneOptions options, CancellationToken ct)
        => Task.FromResult(new ConnectionCloneResult(false, 0, Array.Empty<CloneFailure>(), NoServer));

    /// <summary>
    /// Wraps the shared message in an already completed task, so each refusal finishes without
    /// awaiting anything.
    /// </summary>
    private static Task<OperationResult> Refused() => Task.FromResult(OperationResult.Fail(NoServer));
}
