/*
 * Builds API summaries from audit rows and adds the current name of each referenced entity where
 * that entity still exists. It collects the distinct entity IDs and runs one no-tracking query for
 * each of four tables, each mapping ID to a name (email for users). Each row is then turned into a
 * summary by AuditQueryPolicy.Summary. EntityName is filled only when the row's EntityType selects
 * a table that contains its ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

/// <summary>Resolves the current state of entities named by historical audit rows.</summary>
public static class AuditEventReader
{
    public static async Task<IReadOnlyList<ApiAuditEventSummary>> SummariesAsync(
        SqlDbContext ctx,
        IReadOnlyList<AuditEvent> events,
        CancellationToken ct)
    {
        // Historical audit rows deliberately survive entity deletion. Resolve
        // supported kinds in one batch; missing rows simply preserve the raw ID.
        var ids = events.Where(e => e.EntityId is not null)
            .Select(e => e.EntityId!.Value).Distinct().ToArray();
        // The same ID array is sent to each table, so an ID can also match an unrelated table.
        // Those extra hits are ignored because the lookup below picks the table by EntityType.
        var connections = await ctx.Connections.AsNoTracking().Where(e => ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.Name, ct);
        var groups = await ctx.Groups.AsNoTracking().Where(e => ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.Name, ct);
        var users = await ctx.Users.AsNoTracking().Where(e => ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.Email, ct);
        var credentials = await ctx.SharedCredentials.AsNoTracking().Where(e => ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.Name, ct);
        return events.Select(e =>
        {
            var result = AuditQueryPolicy.Summary(e);
            if (e.EntityId is not { } id) return result;
            // An unrecognised entity type yields no table, so the summary keeps a null EntityName.
            var name = e.EntityType switch
            {
                nameof(Connection) => connections,
                nameof(Group) => groups,
                nameof(User) => users,
                nameof(SharedCredential) => credentials,
                _ => null
            };
            // The "with" expression returns a modified copy of the summary record and leaves the
            // original unchanged.
            return name is not null && name.TryGetValue(id, out var value)
                ? result with { EntityName = value }
                : result;
        }).ToList();
    }
}
