/*
 * Adapts an IStorageProvider's per-item calls to loading and saving a whole ConfigRoot of groups
 * and connections. Both methods call InitAsync before anything else.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Storage;

public static class StorageProviderCompatExtensions
{
    public static async Task<ConfigRoot> LoadRootAsync(this IStorageProvider storage, CancellationToken ct = default)
    {
        await storage.InitAsync(ct).ConfigureAwait(false);
        var groups = await storage.GetGroupsAsync(ct).ConfigureAwait(false);
        var conns = await storage.GetConnectionsAsync(null, ct).ConfigureAwait(false);
        return new ConfigRoot
        {
            Groups = groups.ToList(),
            Connections = conns.ToList()
        };
    }

    /// <summary>
    /// Makes storage match root: upserts every group and connection in root and deletes stored ones
    /// whose Id is absent from it, finishing groups before touching connections.
    /// </summary>
    public static async Task SaveRootAsync(this IStorageProvider storage, ConfigRoot root, CancellationToken ct = default)
    {
        await storage.InitAsync(ct).ConfigureAwait(false);
        // These snapshots are read before any write, so deletions are judged against the pre-save
        // contents and use the RowVersion values read here.
        var existingGroups = await storage.GetGroupsAsync(ct).ConfigureAwait(false);
        var existingConnections = await storage.GetConnectionsAsync(null, ct).ConfigureAwait(false);

        foreach (var group in root.Groups)
            await storage.UpsertGroupAsync(group, ct).ConfigureAwait(false);

        // Matching is by Id alone, comparing each existing item against every root item; 50 stored
        // groups and 40 in root take up to 2,000 comparisons.
        var groupsToDelete = existingGroups.Where(g => !root.Groups.Any(x => x.Id == g.Id)).ToList();
        foreach (var group in groupsToDelete)
            await storage.DeleteGroupAsync(group.Id, group.RowVersion, ct).ConfigureAwait(false);

        foreach (var connection in root.Connections)
            await storage.UpsertConnectionAsync(connection, ct).ConfigureAwait(false);

        var connectionsToDelete = existingConnections.Where(c => !root.Connections.Any(x => x.Id == c.Id)).ToList();
        foreach (var connection in connectionsToDelete)
            await storage.DeleteConnectionAsync(connection.Id, connection.RowVersion, ct).ConfigureAwait(false);
    }
}
