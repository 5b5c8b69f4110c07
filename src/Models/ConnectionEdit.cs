using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Cynovik.RemoteManager.Models;

/// <summary>Flat shape the Launcher “+ New connection” dialog fills in.</summary>
public sealed class ConnectionEdit : INotifyPropertyChanged
{
    // Shared toggle. When false, the connection uses its own credentials;
    // when true, it uses the shared credential in SharedCredentialId.
    private bool? _useSharedCredentials;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Both events fire on every assignment, even when the value is unchanged.
    /// </summary>
    public bool? UseSharedCredentials
    {
        get => _useSharedCredentials;
        set
        {
            _useSharedCredentials = value;
            // Toggling shared/own also changes UsesOwnCredentials.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseSharedCredentials)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsesOwnCredentials)));
        }
    }
    /// <summary>
    /// Null and false both count as own credentials. Only an explicit true selects the shared one.
    /// </summary>
    [JsonIgnore] public bool UsesOwnCredentials => UseSharedCredentials != true;
    /// <summary>
    /// The specific shared credential this connection uses.
    /// </summary>
    public Guid? SharedCredentialId { get; set; }

    /// <summary>
    /// Id of the connection being edited.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// RowVersion for optimistic concurrency, copied from the loaded connection.
    /// </summary>
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// These plain properties raise no change events. Only UseSharedCredentials notifies.
    /// </summary>
    public Guid? GroupId { get; set; }
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string? Domain { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Notes { get; set; }
    public bool RememberPassword { get; set; }
    /// <summary>
    /// UseSharedCredentials is true exactly when a shared id is set. RememberPassword is true if a
    /// secret is stored or a non-empty password is already loaded. RowVersion shares the same array
    /// reference.
    /// </summary>
    public static ConnectionEdit From(Connection c, bool hasStoredSecret) => new ()
    {
        Id = c.Id,
        SharedCredentialId = c.SharedCredentialId,
        UseSharedCredentials = c.SharedCredentialId != null,
        GroupId = c.GroupId, Name = c.Name, Host = c.Host, Domain = c.Domain,
        Username = c.Username, Password = c.Password, Notes = c.Notes,
        RememberPassword = hasStoredSecret || !string.IsNullOrEmpty(c.Password),
        RowVersion = c.RowVersion
    };
    // backward-compatible one-arg: assume a stored secret exists if the flat connection already has one
    public static ConnectionEdit From(Connection c) => From(c, c.HasStoredCredentials);

    /// <summary>
    /// A SharedCredentialId chosen while shared is off is discarded. RememberPassword is not
    /// applied here.
    /// </summary>
    public void ApplyTo(Connection c)
    {
        // Shared on -> the chosen SharedCredentialId.
        // Shared off -> null (connection-owned credentials).
        c.SharedCredentialId = UseSharedCredentials != true ? null : SharedCredentialId;
        c.GroupId = GroupId; c.Name = Name; c.Host = Host; c.Domain = Domain;
        c.Username = Username; c.Password = Password; c.Notes = Notes;
        c.RowVersion = RowVersion;   // new rows leave it empty; existing rows echo what they loaded
    }
}
