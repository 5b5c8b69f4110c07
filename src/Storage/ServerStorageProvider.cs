/*
 * Provides the same storage operations over the service's HTTP API through a shared
 * ServerApiSession, converting between domain models and API DTOs. Reads fetch whole catalogues
 * and throw ServerProtocolException when the response body is null. Writes throw StorageException
 * with the server's error text, or a fixed message when there is none. Group saves copy the
 * server's returned name and row version back onto the caller's object.
 */
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Storage;

/// <summary>
/// CRUD over the service REST API through a shared session.
/// </summary>
public sealed class ServerStorageProvider : IStorageProvider
{
    private readonly ServerApiSession _session;

    public ServerStorageProvider(ServerApiSession session)
    {
        // Failing here surfaces a missing session at construction instead of on the first request.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public Task InitAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct)
    {
        // A null body is treated as a broken response, which keeps it distinct from a genuinely
        // empty list.
        var dtos = await _session.GetJsonAsync<List<ApiGroupDto>>("/groups", ct)
            ?? throw new ServerProtocolException("The service returned an invalid group catalogue.");
        return dtos.Select(ToGroup).ToList();
    }

    public async Task<Group> UpsertGroupAsync(Group group, CancellationToken ct)
    {
        var dto = new ApiGroupDto(group.Id, group.Name, group.RowVersion);
        var res = await _session.PostJsonAsync<ApiGroupDto, ApiGroupSaveResponse>("/admin/groups", dto, ct);
        if (res is null || !res.Success || res.Group is null)
            throw new StorageException(res?.Error ?? "Failed to save group.");
        // Copying the new row version onto the caller's object means a later save or delete of
        // this group sends the current version.
        group.Name = res.Group.Name;
        group.RowVersion = res.Group.RowVersion;
        return group;
    }

    public async Task DeleteGroupAsync(Guid groupId, byte[]? rowVersion, CancellationToken ct)
    {
        var body = new ApiGroupDeleteRequest(groupId, rowVersion);
        // Group deletion is a POST carrying the id and row version in the body, not an HTTP
        // DELETE.
        var res = await _session.PostJsonAsync<ApiGroupDeleteRequest, ApiOperationResult>("/admin/groups/delete", body, ct);
        if (res is null || !res.Success)
            throw new StorageException(res?.Error ?? "Failed to delete group.");
    }

    public async Task<IReadOnlyList<Connection>> GetConnectionsAsync(Guid? groupId, CancellationToken ct)
    {
        var dtos = await _session.GetJsonAsync<List<ApiConnectionDto>>("/connections", ct)
            ?? throw new ServerProtocolException("The service returned an invalid connection catalogue.");
        var list = dtos.Select(ToConnection).ToList();
        // The service returns all connections, so the group filter is applied on the client.
        if (groupId is not null) list = list.Where(c => c.GroupId == groupId).ToList();
        return list;
    }

    public async Task<Connection> UpsertConnectionAsync(Connection connection, CancellationToken ct)
    {
        // The final flag is true exactly when a shared credential id is set. For example, a
        // connection with SharedCredentialId null sends null and false.
        var body = new ApiConnectionSaveRequest(
            connection.Id, connection.GroupId, connection.Name,
            connection.Host, connection.Domain, connection.Username,
            connection.Password, connection.Notes, connection.RowVersion,
            connection.Port,
            connection.HasStoredCredentials,
            connection.SharedCredentialId,
            connection.SharedCredentialId.HasValue);
        var res = await _session.PostJsonAsync<ApiConnectionSaveRequest, ApiOperationResult>("/connections", body, ct);
        if (res is null || !res.Success)
            throw new StorageException(res?.Error ?? "Failed to save connection.");
        // The caller's connection is returned unchanged, with nothing copied from the response.
        return connection;
    }

    public async Task DeleteConnectionAsync(Guid connectionId, byte[]? rowVersion, CancellationToken ct)
    {
        var res = await _session.DeleteJsonAsync<ApiOperationResult>($"/connections/{connectionId}", ct);
        if (res is null || !res.Success)
            throw new StorageException(res?.Error ?? "Failed to delete connection.");
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// A missing row version becomes an empty array, so callers never see null.
    /// </summary>
    private static Group ToGroup(ApiGroupDto d) => new()
    {
        Id = d.Id,
        Name = d.Name,
        RowVersion = d.RowVersion ?? []
    };

    private static Connection ToConnection(ApiConnectionDto d) => new()
    {
        Id = d.Id,
        SharedCredentialId = d.SharedCredentialId,
        GroupId = d.GroupId,
        Name = d.Name,
        Host = d.Host,
        Domain = d.Domain,
        Username = d.Username,
        // Server never returns plaintext.
        Password = string.Empty,
        Notes = d.Notes,
        CreatedUtc = d.CreatedUtc,
        ModifiedUtc = d.ModifiedUtc,
        RowVersion = d.RowVersion ?? [],
        Port = d.Port,
        HasStoredCredentials = d.HasStoredCredentials
    };
}
