using System;

namespace Cynovik.RemoteManager.Core;

#region shared slim contracts

/// <summary>
/// Error defaults to null, so a success reply needs only the flag.
/// </summary>
public sealed record ApiOperationResult(bool Success, string? Error = null);

/// <summary>
/// Response from saving a connection.
/// Carries the saved connection back to the client.
/// </summary>
public sealed record ApiConnectionSaveResponse(
    bool Success,
    string? Error = null,
    ApiConnectionSummary? Connection = null);

#endregion
#region licensing

/// <summary>Wire summary of a license.</summary>
public sealed record ApiLicenseSummary(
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

/// <summary>
/// The license document travels as Base64 text because a JSON string cannot carry raw bytes.
/// </summary>
public sealed record ApiLicenseImportRequest(string DocumentBase64);

/// <summary>
/// Same shape as the connection save reply: a success flag plus an error and a payload that both
/// default to null.
/// </summary>
public sealed record ApiLicenseImportResponse(
    bool Success,
    string? Error = null,
    ApiLicenseSummary? License = null);

#endregion

#region users
/// <summary>Wire summary of a user.</summary>
public sealed record ApiUserSummary(
    Guid Id,
    string Email,
    string DisplayName,
    ApiUserRole Role,
    bool IsActive,
    bool HasLicense,
    int ConnectionCount,
    DateTime CreatedUtc,
    DateTime? LastLoginUtc);

#endregion
