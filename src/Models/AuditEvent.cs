/*
 * Records one audited action with its name, an optional acting user and target entity, and up to
 * 1000 characters of detail; the key and UTC timestamp are set at construction.
 */
using System.ComponentModel.DataAnnotations;

namespace Cynovik.RemoteManager.Models;

public sealed class AuditEvent
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? UserId { get; set; }

    [MaxLength(256)]
    public string? UserEmail { get; set; }

    [Required, MaxLength(100)]
    public string Action { get; set; } = "";
    public Guid? EntityId { get; set; }

    [MaxLength(100)]
    public string? EntityType { get; set; }

    [MaxLength(1000)]
    public string? Details { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
