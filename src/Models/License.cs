/*
 * License record described with data annotations: Key marks Id, Required and MaxLength bound Name
 * to 200 characters, and the large text fields map to nvarchar(max).
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cynovik.RemoteManager.Models;

public sealed class License
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required, MaxLength(200)]
    public string Name { get; set; } = "Default";

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// A new record reports "Unlicensed" as its source and "Default" as its name until these are
    /// set.
    /// </summary>
    [MaxLength(200)]
    public string Source { get; set; } = "Unlicensed";

    public int TotalSeats { get; set; }

    [MaxLength(200)] public string? CustomerId { get; set; }

    [MaxLength(200)] public string? Plan { get; set; }

    /// <summary>
    /// These dates are nullable, so an unset expiry, issue or verification time stays null rather
    /// than a default date.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }

    public DateTime? IssuedUtc { get; set; }

    public DateTime? LastVerifiedUtc { get; set; }

    [Column(TypeName = "nvarchar(max)")]
    public string? PayloadJson { get; set; }

    [Column(TypeName = "nvarchar(max)")]
    public string? Signature { get; set; }

    [MaxLength(128)] public string? PayloadHash { get; set; }

    [Column(TypeName = "nvarchar(max)")]
    public string? Notes { get; set; }
}
