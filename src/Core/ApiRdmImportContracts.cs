/*
 * Immutable records for an import request and its per-row results, with credential mappings and
 * excluded rows keyed by integer row numbers.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiRdmCredentialMapping(
    int ConnectionRow,
    int? CredentialRow = null,
    Guid? SharedCredentialId = null);

public sealed record ApiRdmCredentialOption(
    string Key,
    string Name,
    int? CredentialRow = null,
    Guid? SharedCredentialId = null);

/// <summary>
/// Commit defaults to false, and the review token, mappings and exclusions default to null when
/// omitted.
/// </summary>
public sealed record ApiRdmImportRequest(
    string DocumentBase64,
    bool Commit = false,
    string? ReviewToken = null,
    IReadOnlyList<ApiRdmCredentialMapping>? CredentialMappings = null,
    IReadOnlyList<int>? ExcludedRows = null);

public sealed record ApiRdmImportRow(
    int Row,
    string Name,
    string Host,
    string Group,
    string Status,
    string Message,
    bool Included = true);
