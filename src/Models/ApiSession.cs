/*
 * Describes one stored API session: the user's id and email, access and refresh token hash
 * strings, each token's UTC expiry, and an optional revocation time and reason, with length limits
 * from data annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Cynovik.RemoteManager.Models;

public sealed class ApiSession
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }

    [Required, MaxLength(256)]
    public string UserEmail { get; set; } = "";

    [Required, MaxLength(128)]
    public string AccessTokenHash { get; set; } = "";

    [Required, MaxLength(128)]
    public string RefreshTokenHash { get; set; } = "";

    public DateTime AccessExpiresUtc { get; set; }
    public DateTime RefreshExpiresUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }

    [MaxLength(200)]
    public string? RevokedReason { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
