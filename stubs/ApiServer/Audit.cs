// The API server's stand-in (see Program.cs): the audit log's search and CSV export.
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// The audit log for administrators: search a page and export CSV, both as AuditQueryPolicy
/// validates and filters, over one snapshot so later pages and the export see the same events.
/// A query the policy rejects, or an export past its limit, gets 400.
/// </summary>
public static class Audit
{
    public const int MaxExportEvents = 10_000;

    public static void MapAudit(this WebApplication app, State state)
    {
        app.MapPost("/admin/audit/search", (ApiAuditQuery? query, HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out var user, admin: true) is { } refused) return refused;
                if (query is null || AuditQueryPolicy.Validate(query) is not null) return Results.BadRequest();
                var snapshot = query.SnapshotUtc ?? DateTime.UtcNow;
                var matches = Matches(state, query, snapshot);
                var page = matches.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize).ToList();
                state.Record("Audit.View", user.Id, user.Email, details: $"Page {query.Page}, {matches.Count} events.");
                return Results.Ok(new ApiAuditPage(Summaries(state, page), matches.Count, query.Page, query.PageSize,
                    DateTime.SpecifyKind(snapshot, DateTimeKind.Utc)));
            }
        });

        // Page and page size do not apply: the export holds every event the filters match.
        app.MapPost("/admin/audit/export", (ApiAuditQuery? query, HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out var user, admin: true) is { } refused) return refused;
                if (query is null || AuditQueryPolicy.Validate(query) is not null) return Results.BadRequest();
                var matches = Matches(state, query, query.SnapshotUtc ?? DateTime.UtcNow);
                if (matches.Count > MaxExportEvents) return Results.BadRequest();
                state.Record("Audit.Export", user.Id, user.Email, details: $"{matches.Count} events exported.");
                return Results.Ok(new ApiAuditExport(AuditQueryPolicy.Csv(Summaries(state, matches)), matches.Count));
            }
        });
    }

    /// <summary>Newest first.</summary>
    private static List<AuditEvent> Matches(State state, ApiAuditQuery query, DateTime snapshot)
        => AuditQueryPolicy.Filter(state.Audit.AsQueryable(), query, snapshot)
            .OrderByDescending(e => e.CreatedUtc).ToList();

    /// <summary>
    /// As AuditEventReader does for the database: the current name of a connection, group,
    /// shared credential or user (its email) that still exists; a deleted one keeps its raw ID.
    /// </summary>
    private static List<ApiAuditEventSummary> Summaries(State state, IEnumerable<AuditEvent> events)
        => events.Select(e =>
        {
            var summary = AuditQueryPolicy.Summary(e) with { CreatedUtc = DateTime.SpecifyKind(e.CreatedUtc, DateTimeKind.Utc) };
            var id = e.EntityId;
            var name = id is null ? null : e.EntityType switch
            {
                nameof(Connection) => state.Connections.FirstOrDefault(c => c.Id == id)?.Name,
                nameof(Group) => state.Groups.FirstOrDefault(g => g.Id == id)?.Name,
                nameof(User) => state.Users.FirstOrDefault(u => u.Id == id)?.Email,
                nameof(SharedCredential) => state.SharedCredentials.FirstOrDefault(s => s.Id == id)?.Name,
                _ => null,
            };
            return summary with { EntityName = name };
        }).ToList();
}
