/*
 * Holds one audit event as an immutable record, where user and entity references may be null.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiAuditEventSummary(
    Guid Id,
    DateTime CreatedUtc,
    Guid? UserId,
    string? UserEmail,
    string Action,
    Guid? EntityId,
    string? EntityType,
    string? Details,
    string? EntityName = null);
