namespace Cynovik.RemoteManager.Models;

/// <summary>
/// Options for cloning a connection to other users. Templates use tokens
/// such as {ConnectionName}, {UserEmail} and {UserDisplayName}.
/// </summary>
public sealed class ConnectionCloneOptions
{
    public string NameTemplate     { get; set; } = "{ConnectionName} - {UserDisplayName}";
    public string? DomainOverride  { get; set; }
    public string UsernameTemplate { get; set; } = "{UserEmail}";
    public bool CopyNotes          { get; set; } = true;

    /// <summary>
    /// Only NameTemplate is checked. An empty UsernameTemplate or a null DomainOverride passes
    /// validation.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(NameTemplate))
            throw new ArgumentException("Name template is required.", nameof(NameTemplate));
    }
}
