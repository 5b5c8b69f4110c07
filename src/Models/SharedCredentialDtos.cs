namespace Cynovik.RemoteManager.Models;

/// <summary>Projection used by the shared credentials list. Holds no secrets.</summary>
public sealed record SharedCredentialSummary(
    Guid Id,
    string Name,
    string? Domain,
    int ConnectionCount);

/// <summary>Shape of a shared credential plus the connections that use it, used by the detail pane.</summary>
public sealed class SharedCredentialEdit
{
    /// <summary>
    /// Unlike SharedCredentialSummary, this shape carries Username and Password as plain strings,
    /// both defaulting to empty.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Domain { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// Empty by default. SharedCredentialDeleteRequest, being a record, compares its RowVersion by
    /// array reference, not by bytes.
    /// </summary>
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();

    /// <summary>Connections that use this shared credential.</summary>
    public IReadOnlyList<SharedCredentialUsage> UsedBy { get; set; } = Array.Empty<SharedCredentialUsage>();
}

/// <summary>Used By rows for the detail pane - just id and name, no full Connection payload.</summary>
public sealed record SharedCredentialUsage(Guid Id, string Name);

/// <summary>Save result.</summary>
public sealed record SharedCredentialSaveResult(bool Success, string? Error = null, Guid? Id = null);

/// <summary>Delete request carrying the RowVersion for concurrency checks.</summary>
public sealed record SharedCredentialDeleteRequest(byte[] RowVersion);
