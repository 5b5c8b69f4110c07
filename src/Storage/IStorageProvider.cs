/*
 * Abstracts where groups and connections are kept. Reads list them, with connections optionally
 * filtered by a group id, and upserts return the stored entity. Deletes take the row version the
 * caller holds, or null.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Storage;

public interface IStorageProvider : IAsyncDisposable
{
    Task InitAsync(CancellationToken ct);
    Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct);
    Task<Group> UpsertGroupAsync(Group group, CancellationToken ct = default);
    Task DeleteGroupAsync(Guid groupId, byte[]? rowVersion, CancellationToken ct = default);
    Task<IReadOnlyList<Connection>> GetConnectionsAsync(Guid? groupId, CancellationToken ct);
    Task<Connection> UpsertConnectionAsync(Connection connection, CancellationToken ct);
    Task DeleteConnectionAsync(Guid connectionId, byte[]? rowVersion, CancellationToken ct);
}
