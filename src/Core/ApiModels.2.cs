using System.Text.Json.Serialization;

namespace Cynovik.RemoteManager.Core;

/// <summary>
/// RequiresPasswordChange is last and defaults to false, so positional construction can leave it
/// out. The admin flag has no default and must always be given.
/// </summary>
public sealed record ApiAuthResult(bool Success, string? Token, string? CsrfToken, string? Error, bool RequiresAdminPasswordChange, bool RequiresPasswordChange = false);
public sealed record ApiSessionInfo(string User, string Role, string DisplayName);

public sealed record ApiCommandRequest(Guid ClientId, string Command, IReadOnlyList<string>? Arguments = null);
public sealed record ApiCommandResponse(bool Success, int ExitCode, string StandardOutput, string StandardError, string? Error);
public sealed record ApiClientRequest(string? Id, string Name, string Host, int Port, string Protocol, string? Tags, string? Notes, string? UserName, string? Password, string? Puppy3DGeoVncPasswordFile);
public sealed record ApiClientResponse(bool Success, string? Error, ApiClientRecord? Client = null, IReadOnlyList<ApiClientRecord>? Clients = null);
public sealed record ApiGroupRequest(int? Id, string Name, string? Description);
public sealed record ApiGroupResponse(bool Success, string? Error, ApiGroupRecord? Group = null, IReadOnlyList<ApiGroupRecord>? Groups = null);
public sealed record ApiGroupMembershipRequest(Guid ClientId, int GroupId, bool Member);
public sealed record ApiUserRequest(string Username, string DisplayName, string? Password, bool IsAdmin, int? GroupId, string? AuthenticationMode);
public sealed record ApiUserResponse(bool Success, string? Error, ApiUserRecord? User = null, IReadOnlyList<ApiUserRecord>? Users = null);
public sealed record ApiSystemSettingsRequest(SystemSettingsScopeDto Scope, SystemSettingsValuesDto Values);
public sealed record ApiSystemSettingsResponse(bool Success, string? Error, SystemSettingsScopeDto? Scope = null, SystemSettingsValuesDto? Values = null);
public sealed record ApiHealthResponse(bool Success, string? Error, HealthStatusDto? Health = null);
public sealed record ApiUpdateStatusResponse(bool Success, string? Error, UpdateStatusDto? Update = null);
public sealed record ApiFleetSummaryResponse(bool Success, string? Error, FleetSummaryDto? Fleet = null);
public sealed record ApiClientSessionRequest(Guid ClientId, ManagedSessionKind Kind, string? ClientName);
public sealed record ApiClientSessionResponse(bool Success, string? Error, ManagedClientSessionRecord? Session = null, IReadOnlyList<ManagedClientSessionRecord>? Sessions = null);
/// <summary>
/// The default port 3389 is the standard RDP port.
/// </summary>
public sealed record ApiRdpHostRequest(string Host, int Port = 3389, string? UserName = null, string? Password = null, bool Local = false, bool Ephemeral = false);
public sealed record ApiTcpProxyRequest(string Host, int Port, bool Local = false);
/// <summary>
/// The default port 5901 is VNC display 1 (5900 + 1), not the base VNC port 5900.
/// </summary>
public sealed record ApiVncHostRequest(string Host, int Port = 5901, string? Password = null, bool Local = false);

public sealed record ApiPuppy3DTileSaveRequest(Guid ClientId, int Position, string Title, string? Host, string? ManualLink, string? Address, int Port, string Type, string? UserName, string? Password, string? VncPassword, string? VncPasswordFile);
public sealed record ApiPuppy3DIdPairRequest(string Code);


public sealed record ApiUpdateInfo(string ServerVersion, string MinimumClientVersion, bool LicenseValid);
public sealed record ApiLicenseStatus(bool IsValid, DateTime? ExpiresUtc);
/// <summary>
/// With no arguments the query has no filters and asks for page 1 with 50 entries per page.
/// </summary>
public sealed record ApiAuditQuery(DateTime? FromUtc = null, DateTime? ToUtc = null, string? User = null, string? Category = null, string? Outcome = null,
    string? Search = null, int Page = 1, int PageSize = 50, DateTime? SnapshotUtc = null);

/// <summary>
/// Only Address, Port and Protocol are required. Depth defaults to 0 and SourceRowNumber to null.
/// </summary>
public sealed record ApiRdmImportRow(string? Name, string Address, int Port, string Protocol, string? UserName, string? Password,
    string? DomainName, string? Group, IReadOnlyList<string>? GroupPath, string? Category, string? Notes, string? Guid, string? ParentID, int Depth = 0,
    int? SourceRowNumber = null);
/// <summary>
/// Duplicates and Passwords are plain strings that default to "Abort" and "Partial". Nothing here
/// limits them to a fixed set, so senders and receivers must agree on the spelling.
/// </summary>
public sealed record ApiRdmImportRequest(string FileName, string Content, bool Preview, int? TargetGroupId = null,
    string Duplicates = "Abort", string Passwords = "Partial", IReadOnlyList<ApiRdmImportRow>? Rows = null, string? ReviewToken = null,
    IReadOnlyList<int>? CredentialOptionIds = null, IReadOnlyList<ApiRdmCredentialMapping>? RowCredentialMappings = null,
    IReadOnlyList<int>? SelectedRowNumbers = null);
/// <summary>
/// Rows is required and not nullable, so even a failed result carries a list. The capability flags
/// default to false, so a result built without them reports no credential mapping or row selection.
/// </summary>
public sealed record ApiRdmImportResult(bool Success, string? Error, bool Committed, int Connections, int Groups, int Skipped,
    string? ReviewToken, IReadOnlyList<ApiRdmImportRow> Rows, IReadOnlyList<ApiRdmCredentialOption>? CredentialOptions = null,
    int SharedCredentials = 0, bool SupportsCredentialMapping = false, bool SupportsRowSelection = false, int Excluded = 0);
