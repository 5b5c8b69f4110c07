/*
 * Adapts the admin operations behind IAdminService to the server's HTTP API: each method builds a
 * request body, sends it through the shared ServerApiSession, and maps the API reply into the
 * app's model types. The session handles the bearer token, refresh and status codes, throwing
 * ServerResponseException for any non-success status, so the methods here mostly decide what a
 * null reply body means. Depending on the method, a null reply throws, becomes a failed result, or
 * becomes an empty list. The private static mappers at the end convert roles, users, connections,
 * licenses and the dashboard. The only mutable state is SupportsSharedCredentials, which a 404
 * from the credentials list turns off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public sealed class ServerAdminService : IAdminService
{
    private readonly ServerApiSession _session;

    /// <summary>
    /// Starts true and is only ever set to false, by GetSharedCredentialsAsync on a 404; nothing in
    /// this class sets it back.
    /// </summary>
    public bool SupportsSharedCredentials { get; private set; } = true;

    public ServerAdminService(ServerApiSession session)
    {
        // A null session is rejected here, so every method below can use _session without checking
        // it.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public bool IsEnabled => true;

    public bool SupportsAudit => true;

    /// <summary>
    /// A null body is treated as a protocol error rather than an empty page, so callers get either
    /// a page or an exception.
    /// </summary>
    public async Task<ApiAuditPage> GetAuditAsync(ApiAuditQuery query, CancellationToken ct)
        => await _session.PostJsonAsync<ApiAuditQuery, ApiAuditPage>("/admin/audit/search", query, ct)
           ?? throw new ServerProtocolException("Invalid audit response.");

    public async Task<ApiAuditExport> ExportAuditAsync(ApiAuditQuery query, CancellationToken ct)
        => await _session.PostJsonAsync<ApiAuditQuery, ApiAuditExport>("/admin/audit/export", query, ct)
           ?? throw new ServerProtocolException("Invalid audit export response.");

    /// <summary>
    /// Only a 404 is treated as the feature being absent; any other failing status still reaches
    /// the caller as ServerResponseException.
    /// </summary>
    public async Task<IReadOnlyList<SharedCredentialSummary>> GetSharedCredentialsAsync(CancellationToken ct)
    {
        try
        {
            return await _session.GetJsonAsync<List<SharedCredentialSummary>>(
                "/admin/credentials", ct)
                   ?? throw new ServerProtocolException("Invalid credentials response.");
        }
        catch (ServerResponseException ex) when (ex.StatusCode == 404)
        {
            // The flag is cleared before the empty list is returned, so callers can tell "no
            // credentials" apart from "no credentials endpoint".
            SupportsSharedCredentials = false;
            return Array.Empty<SharedCredentialSummary>();
        }
    }

    /// <summary>
    /// The reply is not checked here, so a null body reaches the caller as null, while failing
    /// statuses still throw from the session.
    /// </summary>
    public Task<SharedCredentialEdit?> LoadSharedCredentialAsync(Guid id, CancellationToken ct)
        => _session.GetJsonAsync<SharedCredentialEdit>(
            $"/admin/credentials/{id}", ct);

    /// <summary>
    /// A null reply becomes an unsuccessful save result with a message instead of an exception.
    /// </summary>
    public async Task<SharedCredentialSaveResult> SaveSharedCredentialAsync(
        SharedCredentialEdit edit, CancellationToken ct)
        => await _session.PostJsonAsync<SharedCredentialEdit,
               SharedCredentialSaveResult>(
               "/admin/credentials", edit, ct)
           ?? new SharedCredentialSaveResult(false, "No response from server.");

    /// <summary>
    /// rowVersion is wrapped in the request body exactly as given, null included, and the reply
    /// goes through ToOperation.
    /// </summary>
    public async Task<OperationResult> DeleteSharedCredentialAsync(
        Guid id, byte[]? rowVersion, CancellationToken ct)
        => ToOperation(await _session.PostJsonAsync<SharedCredentialDeleteRequest,
               ApiOperationResult>(
               $"/admin/credentials/{id}/delete",
               new SharedCredentialDeleteRequest(rowVersion), ct));

    public bool SupportsRdmImport => true;

    /// <summary>
    /// Unlike the audit calls, a null import reply throws InvalidOperationException rather than
    /// ServerProtocolException.
    /// </summary>
    public async Task<ApiRdmImportResult> ImportRdmAsync(ApiRdmImportRequest request, CancellationToken ct)
        => await _session.PostJsonAsync<ApiRdmImportRequest, ApiRdmImportResult>(
               "/admin/import/rdm", request, ct)
           ?? throw new InvalidOperationException(
               "The import service returned no response.");

    /// <summary>
    /// ToDashboard runs only on a non-null reply; a null body throws before any mapping.
    /// </summary>
    public async Task<AdminDashboard> LoadDashboardAsync(CancellationToken ct)
        => ToDashboard(await _session.GetJsonAsync<ApiAdminDashboard>("/admin/dashboard", ct)
           ?? throw new InvalidOperationException("No response from server."));

    public async Task<UserProvisionResult> CreateUserAsync(
        string email, string? displayName, UserRole role, bool assignLicense, CancellationToken ct)
    {
        // The role goes through ToApiRole, so any role other than Admin is sent as Standard.
        ApiCreateUserRequest request = new(
            email,
            displayName,
            ToApiRole(role),
            assignLicense);
        ApiUserProvisionResult? result = await _session.PostJsonAsync<ApiCreateUserRequest, ApiUserProvisionResult>(
            "/admin/users", request, ct);
        // On success the server's Secret, TotpUri and TemporaryPassword are passed through
        // unchanged.
        return result is null
            ? new UserProvisionResult(false, "No response from server.")
            : new UserProvisionResult(result.Success, result.Error, result.Secret, result.TotpUri, result.TemporaryPassword);
    }

    public async Task<UserProvisionResult> ResetUserOtpAsync(Guid userId, CancellationToken ct)
    {
        // The empty anonymous object serializes to {}, so the POST carries an empty JSON object as
        // its body.
        ApiUserProvisionResult? result = await _session.PostJsonAsync<object, ApiUserProvisionResult>(
            $"/admin/users/{userId}/reset-otp", new { }, ct);
        return result is null
            ? new UserProvisionResult(false, "No response from server.")
            : new UserProvisionResult(result.Success, result.Error, result.Secret, result.TotpUri, result.TemporaryPassword);
    }

    /// <summary>
    /// The bool is written into the path with its default formatting, so true gives a segment of
    /// "True", as in /admin/users/{id}/active/True.
    /// </summary>
    public async Task<OperationResult> SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct)
        => ToOperation(await _session.PostJsonAsync<object, ApiOperationResult>(
            $"/admin/users/{userId}/active/{isActive}", new { }, ct));

    public async Task<OperationResult> AssignLicenseAsync(Guid userId, bool assign, CancellationToken ct)
        => ToOperation(await _session.PostJsonAsync<object, ApiOperationResult>(
            $"/admin/users/{userId}/license/{assign}", new { }, ct));

    public async Task<UserAssignments> GetUserAssignmentsAsync(Guid userId, CancellationToken ct)
    {
        // A null reply is treated as no options and no assignments, not as an error.
        ApiUserAssignments dto = await _session.GetJsonAsync<ApiUserAssignments>($"/admin/users/{userId}/assignments", ct)
            ?? new ApiUserAssignments(Array.Empty<ApiConnectionSummary>(), Array.Empty<Guid>());
        return new UserAssignments(
            dto.Options.Select(ToConnectionSummary).ToList(),
            dto.Assigned);
    }

    public async Task<OperationResult> SaveUserAssignmentsAsync(
        Guid userId, IEnumerable<Guid> connectionIds, CancellationToken ct)
    {
        // Distinct drops repeated ids, e.g. [a, b, a] becomes [a, b]; ToList enumerates the
        // caller's sequence once, here, before it is serialized.
        ApiSaveUserAssignmentsRequest request = new(connectionIds.Distinct().ToList());
        return ToOperation(await _session.PostJsonAsync<ApiSaveUserAssignmentsRequest, ApiOperationResult>(
            $"/admin/users/{userId}/assignments", request, ct));
    }

    public async Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct)
    {
        // A null reply gives an empty group list.
        List<ApiGroupDto> dtos = await _session.GetJsonAsync<List<ApiGroupDto>>(
            "/admin/groups", ct) ?? new();
        return dtos.Select(g => new Group
        {
            Id = g.Id,
            Name = g.Name,
            RowVersion = g.RowVersion ?? Array.Empty<byte>(),
        }).ToList();
    }

    /// <summary>
    /// A null body comes back as null, meaning the caller gets no edit to show.
    /// </summary>
    public async Task<ConnectionEdit?> LoadConnectionAsync(Guid connectionId, CancellationToken ct)
        => await _session.GetJsonAsync<ConnectionEdit>($"/admin/connections/{connectionId}", ct);

    public async Task<ConnectionSaveResult> SaveConnectionAsync(ConnectionEdit edit, CancellationToken ct)
    {
        // The edit holds no port, so Port is always sent as null from this method.
        ApiConnectionSaveRequest request = new(
            edit.Id,
            edit.GroupId,
            edit.Name,
            edit.Host,
            edit.Domain,
            edit.Username,
            edit.Password,
            edit.Notes,
            edit.RowVersion,
            null,
            edit.RememberPassword,
            edit.SharedCredentialId,
            edit.UseSharedCredentials);
        // Saving posts to /connections, outside the /admin paths used by most calls in this class.
        ApiConnectionSaveResponse? response = await _session.PostJsonAsync<ApiConnectionSaveRequest, ApiConnectionSaveResponse>(
            "/connections", request, ct);
        return response is null
            ? new ConnectionSaveResult(false, "No response from server.")
            : new ConnectionSaveResult(
                response.Success,
                response.Error,
                response.Connection is null ? null : ToConnectionSummary(response.Connection));
    }

    public async Task<OperationResult> DeleteConnectionAsync(Guid connectionId, CancellationToken ct)
        => ToOperation(await _session.DeleteJsonAsync<ApiOperationResult>($"/connections/{connectionId}", ct));

    public async Task<ConnectionUserAssignments> GetConnectionUserAssignmentsAsync(Guid connectionId, CancellationToken ct)
    {
        // A null reply gives an empty user list and no assigned ids.
        ApiConnectionUserAssignments dto = await _session.GetJsonAsync<ApiConnectionUserAssignments>(
            $"/admin/connections/{connectionId}/users",
            ct) ?? new ApiConnectionUserAssignments(
                Array.Empty<ApiUserSummary>(),
                Array.Empty<Guid>());

        return new ConnectionUserAssignments(
            dto.Users.Select(ToUserSummary).ToList(),
            dto.AssignedUserIds);
    }

    public async Task<OperationResult> SaveConnectionUserAssignmentsAsync(
        Guid connectionId, IEnumerable<Guid> userIds, CancellationToken ct)
    {
        // Duplicates are removed the same way as in SaveUserAssignmentsAsync.
        ApiSaveConnectionUserAssignmentsRequest request = new(
            userIds.Distinct().ToList());
        return ToOperation(await _session.PostJsonAsync<ApiSaveConnectionUserAssignmentsRequest, ApiOperationResult>(
            $"/admin/connections/{connectionId}/users",
            request,
            ct));
    }

    /// <summary>
    /// The server makes the copies and answers with the count made and the users it skipped; a
    /// missing response is a failure with no per-user failures.
    /// </summary>
    public async Task<ConnectionCloneResult> CloneConnectionForUsersAsync(
        Guid connectionId, IEnumerable<Guid> userIds, ConnectionCloneOptions options, CancellationToken ct)
        => await _session.PostJsonAsync<ApiCloneConnectionRequest, ConnectionCloneResult>(
               $"/admin/connections/{connectionId}/clone",
               new ApiCloneConnectionRequest(userIds.Distinct().ToList(), options), ct)
           ?? new ConnectionCloneResult(false, 0, Array.Empty<CloneFailure>(), "No response from server.");

    /// <summary>
    /// Maps a null reply to a failure with "No response from server.", and a successful reply to
    /// Ok. A failed reply uses the server's Error, or "Operation failed." when that is null.
    /// </summary>
    private static OperationResult ToOperation(ApiOperationResult? result)
        => result is null
            ? OperationResult.Fail("No response from server.")
            : result.Success ? OperationResult.Ok() : OperationResult.Fail(result.Error ?? "Operation failed.");

    /// <summary>
    /// The mapping runs both ways: Admin maps to Admin, and every other value maps to Standard.
    /// </summary>
    private static ApiUserRole ToApiRole(UserRole role)
        => role == UserRole.Admin ? ApiUserRole.Admin : ApiUserRole.Standard;

    private static UserRole FromApiRole(ApiUserRole role)
        => role == ApiUserRole.Admin ? UserRole.Admin : UserRole.Standard;

    /// <summary>
    /// Only Id, Name and GroupName are carried over.
    /// </summary>
    private static ConnectionSummary ToConnectionSummary(ApiConnectionSummary c)
        => new(c.Id, c.Name, c.GroupName);

    private static UserSummary ToUserSummary(ApiUserSummary u)
        => new(
            u.Id,
            u.Email,
            u.DisplayName,
            FromApiRole(u.Role),
            u.IsActive,
            u.HasLicense,
            u.ConnectionCount,
            u.CreatedUtc,
            u.LastLoginUtc);

    private static LicenseSummary ToLicenseSummary(ApiLicenseSummary l)
        => new(
            l.Id,
            l.CustomerId,
            l.Plan,
            l.TotalSeats,
            l.AssignedSeats,
            l.IssuedUtc,
            l.ExpiresUtc,
            l.Notes,
            l.IsValid,
            l.Message);

    /// <summary>
    /// License, Users and Connections are each mapped; the two collections are copied into new
    /// lists.
    /// </summary>
    private static AdminDashboard ToDashboard(ApiAdminDashboard d)
        => new(
            ToLicenseSummary(d.License),
            d.Users.Select(ToUserSummary).ToList(),
            d.Connections.Select(ToConnectionSummary).ToList());
}

/// <summary>The body of a clone request: the users who each get a copy, and how it is made.</summary>
public sealed record ApiCloneConnectionRequest(IReadOnlyList<Guid> UserIds, ConnectionCloneOptions Options);
