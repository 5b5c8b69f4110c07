/*
 * Handles administrator audit queries and exports. Validate checks the page, date range, text
 * lengths, category and outcome. Filter then narrows an IQueryable by the same query, and an
 * unknown category or outcome simply applies no filter. Summary maps a row to its API shape with
 * sanitised details, and Csv writes summaries as quoted CSV. Csv derives the outcome with
 * IsFailure from the same three action suffixes that Filter uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

/// <summary>Applies and validates administrator audit queries and exports.</summary>
public static class AuditQueryPolicy
{
    public static string? Validate(ApiAuditQuery query)
    {
        // The page must be 1 to 100,000 and the page size 1 to 200.
        if (query.Page is < 1 or > 100_000 || query.PageSize is < 1 or > 200)
        {
            return "Invalid audit page. Page size must be between 1 and 200.";
        }
        // Equal start and end dates are refused: the end date is exclusive in Filter, so such a
        // range could match nothing.
        if (query.FromUtc is { } from && query.ToUtc is { } to && from >= to)
        {
            return "The end date must follow the start date.";
        }
        if (query.User?.Length > 256 || query.Search?.Length > 256)
        {
            return "Audit search text is too long.";
        }
        // Null, empty and "All" mean no filter. The other values are compared case-sensitively, so
        // "connections" is invalid.
        return query.Category is not (null or "" or "All" or "Authentication" or "Credentials"
                or "Connections" or "Users" or "Audit" or "Groups" or "Licences")
            ? "Invalid audit category."
            : query.Outcome is null or "" or "All" or "Success" or "Failure"
                ? null
                : "Invalid audit outcome.";
    }

    public static IQueryable<AuditEvent> Filter(
        IQueryable<AuditEvent> events, ApiAuditQuery query, DateTime snapshotUtc)
    {
        // Slice pages against one immutable upper bound so concurrent writes
        // cannot seed a newer event between two page requests.
        events = events.Where(e => e.CreatedUtc <= snapshotUtc);
        if (query.FromUtc is { } from) events = events.Where(e => e.CreatedUtc >= from);
        // The end bound is exclusive while the start bound is inclusive.
        if (query.ToUtc is { } to) events = events.Where(e => e.CreatedUtc < to);
        if (!string.IsNullOrWhiteSpace(query.User))
        {
            var user = query.User.Trim();
            events = events.Where(e => e.UserEmail != null && e.UserEmail.Contains(user));
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var search = query.Search.Trim();
            events = events.Where(e => e.Action.Contains(search)
                || (e.Details != null && e.Details.Contains(search))
                || (e.UserEmail != null && e.UserEmail.Contains(search))
                || (e.EntityType != null && e.EntityType.Contains(search)));
        }
        // The "Licences" category selects actions that begin with "License.". Category and action
        // prefix are spelled differently.
        events = query.Category switch
        {
            "Authentication" => events.Where(e => e.Action.StartsWith("Auth.")),
            "Credentials" => events.Where(e => e.Action.StartsWith("Credential.")
                || e.Action.StartsWith("SharedCredential.")),
            "Connections" => events.Where(e => e.Action.StartsWith("Connection.")),
            "Users" => events.Where(e => e.Action.StartsWith("User.")),
            "Groups" => events.Where(e => e.Action.StartsWith("Group.")),
            "Licences" => events.Where(e => e.Action.StartsWith("License.")),
            "Audit" => events.Where(e => e.Action.StartsWith("Audit.")),
            _ => events
        };
        // An event counts as a failure when its action ends in "Failed", "Denied" or "NotFound".
        // "Success" is exactly the complement of that test.
        if (query.Outcome == "Failure")
        {
            events = events.Where(e => e.Action.EndsWith("Failed")
                || e.Action.EndsWith("Denied") || e.Action.EndsWith("NotFound"));
        }
        if (query.Outcome == "Success")
        {
            events = events.Where(e => !e.Action.EndsWith("Failed")
                && !e.Action.EndsWith("Denied") && !e.Action.EndsWith("NotFound"));
        }
        return events;
    }

    public static ApiAuditEventSummary Summary(AuditEvent e) => new(
        e.Id, e.CreatedUtc, e.UserId, e.UserEmail, e.Action, e.EntityId, e.EntityType,
        AuditEventPolicy.SanitizeDetails(e.Details),
        // Preserve a historically relevant name when the entity still exists;
        // audit rows intentionally do not keep denormalised protected fields.
        null);

    public static string Csv(IEnumerable<ApiAuditEventSummary> events)
    {
        // The header names ten columns, which match the ten cells written for each row. Rows end
        // in CRLF.
        var output = new StringBuilder(
            "Timestamp UTC,User,User ID,Action,Outcome,Entity type,Entity name (current),Entity ID,Details,Event ID\r\n");
        foreach (var e in events)
        {
            output.Append(string.Join(",", new[]
            {
                DateTime.SpecifyKind(e.CreatedUtc, DateTimeKind.Utc).ToString("O"),
                e.UserEmail ?? "Server operator", e.UserId?.ToString() ?? "",
                e.Action, IsFailure(e.Action) ? "Failure" : "Success",
                e.EntityType ?? "", e.EntityName ?? "", e.EntityId?.ToString() ?? "",
                AuditEventPolicy.SanitizeDetails(e.Details) ?? "", e.Id.ToString()
            }.Select(Cell))).Append("\r\n");
        }
        return output.ToString();
    }

    /// <summary>
    /// The ordinal comparison makes the suffix match case-sensitive, so "LoginFailed" counts as a
    /// failure but "Loginfailed" does not.
    /// </summary>
    public static bool IsFailure(string action) => action.EndsWith("Failed", StringComparison.Ordinal)
        || action.EndsWith("Denied", StringComparison.Ordinal)
        || action.EndsWith("NotFound", StringComparison.Ordinal);

    /// <summary>
    /// Every cell is quoted. Text whose first non-space character is '=', '+', '-' or '@' gets an
    /// apostrophe prefix first, so "=SUM(A1)" is written as "'=SUM(A1)". A negative number such as
    /// "-5" is prefixed as well.
    /// </summary>
    private static string Cell(string text)
    {
        // Prevent CSV/Excel spreadsheet formula execution through stored user or
        // entity names while preserving ordinary quoted text fields.
        if (text.TrimStart().StartsWith('=') || text.TrimStart().StartsWith('+')
            || text.TrimStart().StartsWith('-') || text.TrimStart().StartsWith('@'))
        {
            text = "'" + text;
        }
        // Embedded quotes are doubled, so a"b is written as "a""b".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
