/*
 * Immutable positional records that carry license, user and connection data, and the result of a
 * clone operation with its failures listed by user; they hold no logic, and records compare by
 * value.
 */
using System;
using System.Collections.Generic;

namespace Cynovik.RemoteManager.Services;

public sealed record LicenseSummary(
    Guid Id,
    string CustomerId,
    string Plan,
    int TotalSeats,
    int AssignedSeats,
    DateTime? IssuedUtc,
    DateTime? ExpiresUtc,
    string? Notes,
    bool IsValid,
    string Message);

public sealed record UserSummary(
    Guid Id,
    string Email,
    string DisplayName,
    Models.UserRole Role,
    bool IsActive,
    bool HasLicense,
    int ConnectionCount,
    DateTime CreatedUtc,
    DateTime? LastLoginUtc);

public sealed record ConnectionSummary(
    Guid Id,
    string Name,
    string GroupName);

public sealed record CloneFailure(
    Guid UserId,
    string UserEmail,
    string DisplayName,
    string Reason);

/// <summary>
/// Error is optional and defaults to null when not passed.
/// </summary>
public sealed record ConnectionCloneResult(
    bool Success,
    int CreatedCount,
    IReadOnlyList<CloneFailure> Failures,
    string? Error = null);
