/*
 * Holds one remote connection as an entity that a UI can bind to. Most setters store the value and
 * raise PropertyChanged with the property's name through OnChanged. Properties marked NotMapped
 * stay out of the database mapping, and JsonIgnore ones stay out of JSON. The Credential byte
 * arrays and key version are kept apart from the Username and Password text.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Cynovik.RemoteManager.Models;

public sealed class Connection : INotifyPropertyChanged
{
    public Guid Id { get; set; } = Guid.NewGuid();
    private Guid? _sharedCredentialId;

    public Guid? SharedCredentialId
    {
        get => _sharedCredentialId; 
        set => _sharedCredentialId = value; 
    }

    private Guid? _groupId;
    public Guid? GroupId
    {
        get => _groupId;
        set
        {
            _groupId = value;
            OnChanged(nameof(GroupId));
        }
    }
    /// <summary>
    /// Starts as "Ungrouped" and, being both NotMapped and JsonIgnore, is neither stored nor
    /// serialized, so its value lives only on the instance.
    /// </summary>
    private string _groupDisplayName = "Ungrouped";
    [NotMapped]
    [JsonIgnore]
    public string GroupDisplayName
    {
        get => _groupDisplayName;
        set
        {
            // Assigning the same text returns early and fires no event; the other notifying
            // setters here raise PropertyChanged on every assignment, equal or not.
            if (_groupDisplayName == value) return;
            _groupDisplayName = value;
            OnChanged(nameof(GroupDisplayName));
        }
    }

    private string _name = "";
    private string _host = "";
    /// <summary>
    /// Both timestamps default to the UTC time at which the instance is created; a value loaded or
    /// assigned later replaces it through the setters.
    /// </summary>
    private System.DateTime _createdUtc = System.DateTime.UtcNow;
    private System.DateTime _modifiedUtc = System.DateTime.UtcNow;

    /// <summary>
    /// Starts as an empty array rather than null, so a fresh entity carries no version bytes.
    /// </summary>
    public byte[] RowVersion { get; set; } = System.Array.Empty<byte>();

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnChanged(nameof(Name));
        }
    }

    public string Host
    {
        get => _host;
        set
        {
            _host = value;
            OnChanged(nameof(Host));
        }
    }

    private string? _domain;
    private string _username = "", _password = "";

    public string? Domain
    {
        get => _domain;
        set
        {
            _domain = value;
            OnChanged(nameof(Domain));
        }
    }

    /// <summary>
    /// Username and Password are NotMapped, so the database mapping gets no columns for them and
    /// their values exist only on the instance.
    /// </summary>
    [NotMapped]
    public string Username
    {
        get => _username;
        set
        {
            _username = value;
            OnChanged(nameof(Username));
        }
    }

    [NotMapped]
    public string Password
    {
        get => _password;
        set
        {
            _password = value;
            OnChanged(nameof(Password));
        }
    }
    [NotMapped]
    public bool HasStoredCredentials { get; set; } // never persisted

    private string? _notes;
    public string? Notes
    {
        get => _notes;
        set
        {
            _notes = value;
            OnChanged(nameof(Notes));
        }
    }

    // Credential blobs
    public string CredentialRef { get; set; } = null!;
    /// <summary>
    /// These four are JsonIgnore but not NotMapped, so the mapping can store them while JSON output
    /// leaves them out.
    /// </summary>
    [JsonIgnore] public byte[]? CredentialCiphertext { get; set; }
    [JsonIgnore] public byte[]? CredentialNonce { get; set; }
    [JsonIgnore] public byte[]? CredentialTag { get; set; }
    [JsonIgnore] public int? CredentialKeyVersion { get; set; }

    public System.DateTime CreatedUtc
    {
        get => _createdUtc;
        set
        {
            _createdUtc = value;
            OnChanged(nameof(CreatedUtc));
        }
    }

    public System.DateTime ModifiedUtc
    {
        get => _modifiedUtc;
        set
        {
            _modifiedUtc = value;
            OnChanged(nameof(ModifiedUtc));
        }
    }

    // binding alias so existing XAML using {Binding DisplayName} keeps working
    [NotMapped]
    public string DisplayName { get => Name; set => Name = value ?? ""; }

    public int? Port { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills p with the caller's name when it is omitted; every caller here passes
    /// nameof explicitly, so the event names the property either way.
    /// </summary>
    private void OnChanged([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
