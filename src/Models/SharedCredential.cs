using System.Text.Json.Serialization;

namespace Cynovik.RemoteManager.Models;

/// <summary>
/// Credential that several connections can point at via Connection.SharedCredentialId.
/// </summary>
public sealed class SharedCredential
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Display label in the shared credential list.</summary>
    public string Name { get; set; } = "";

    public string? Domain { get; set; }

    /// <summary>
    /// These default to empty arrays rather than null, unlike Connection, and are kept out of JSON.
    /// </summary>
    [JsonIgnore] public byte[] CredentialCiphertext { get; set; } = Array.Empty<byte>();
    [JsonIgnore] public byte[] CredentialNonce { get; set; } = Array.Empty<byte>();
    [JsonIgnore] public byte[] CredentialTag { get; set; } = Array.Empty<byte>();
    [JsonIgnore] public int CredentialKeyVersion { get; set; }

    /// <summary>
    /// No defaults here, so both read DateTime.MinValue until set, unlike Connection.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }

    /// <summary>Row version for optimistic concurrency (matches Connection.RowVersion).</summary>
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
