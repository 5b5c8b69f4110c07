/*
 * Immutable records for one page of API audit event summaries with paging totals, and for a CSV
 * export with its row count.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiAuditPage(
    IReadOnlyList<ApiAuditEventSummary> Events,
    int TotalCount,
    int Page,
    int PageSize,
    DateTime SnapshotUtc);

public sealed record ApiAuditExport(string Csv, int Count);
