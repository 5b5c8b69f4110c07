using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cynovik.RemoteManager.Models;

/// <summary>
/// AllowedConnectionIds and EnforceConnectionAssignments exist only in memory. A freshly loaded
/// user has an empty set and enforcement off.
/// </summary>
public sealed class User
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Required, at most 256 characters.
    /// </summary>
    [Required, MaxLength(256)]
    public string Email { get; set; } = "";

    [MaxLength(200)]
    public string? DisplayName { get; set; }

    public UserRole Role { get; set; } = UserRole.User;
    public bool IsActive { get; set; } = true;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastLoginUtc { get; set; }

    /// <summary>
    /// Both are empty until a password is set.
    /// </summary>
    public byte[] PasswordHash { get; set; } = Array.Empty<byte>();
    public byte[] PasswordSalt { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Shared secret for TOTP. Null or blank = no second factor.
    /// </summary>
    [MaxLength(200)]
    public string? TotpSecret { get; set; }
    /// <summary>
    /// A whitespace-only secret counts as none, so " " gives false.
    /// </summary>
    public bool RequiresTotp => !string.IsNullOrWhiteSpace(TotpSecret);

    /// <summary>
    /// Forces the account owner to change their password before using the app.
    /// </summary>
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Optional UTC expiry of a temporary password.
    /// </summary>
    public DateTime? TemporaryPasswordExpiresUtc { get; set; }

    /// <summary>
    /// UTC timestamp of the most recent password change.
    /// </summary>
    public DateTime? PasswordChangedUtc { get; set; }

    /// <summary>
    /// Connection ids the user may use. Never persisted.
    /// </summary>
    [NotMapped]
    public HashSet<Guid> AllowedConnectionIds { get; } = new();

    /// <summary>
    /// Whether connection assignments are enforced for this user. Never persisted.
    /// </summary>
    [NotMapped]
    public bool EnforceConnectionAssignments { get; set; }
}

/// <summary>
/// User is the name the data layer gives the standard role; both names are one value.
/// </summary>
public enum UserRole
{
    Standard = 0,
    User = Standard,
    Admin = 1,
}
