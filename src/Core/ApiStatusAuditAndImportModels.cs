/*
 * Immutable records holding server version and license status, audit-log query parameters, and an
 * import result with per-row detail and credential options.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiUpdateInfo(string ServerVersion, string MinimumClientVersion, bool LicenseValid);
public sealed record ApiLicenseStatus(bool IsValid, DateTime? ExpiresUtc);
/// <summary>
/// If omitted, every filter is null, Page is 1 and PageSize is 50.
/// </summary>
public sealed record ApiAuditQuery(DateTime? FromUtc = null, DateTime? ToUtc = null, string? User = null, string? Category = null, string? Outcome = null,
    string? Search = null, int Page = 1, int PageSize = 50, DateTime? SnapshotUtc = null);

/// <summary>
/// The last five parameters are optional and default to null, zero or false.
/// </summary>
public sealed record ApiRdmImportResult(bool Success, string? Error, bool Committed, int Connections, int Groups, int Skipped,
    string? ReviewToken, IReadOnlyList<ApiRdmImportRow> Rows, IReadOnlyList<ApiRdmCredentialOption>? CredentialOptions = null,
    int SharedCredentials = 0, bool SupportsCredentialMapping = false, bool SupportsRowSelection = false, int Excluded = 0);
