/*
 * Links a license to a user by their ids, stamping the UTC time when the instance is created.
 */
using System.ComponentModel.DataAnnotations;

namespace Cynovik.RemoteManager.Models;

public sealed class LicenseAssignment
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    [Required] public Guid LicenseId { get; set; }
    [Required] public Guid UserId { get; set; }

    public DateTime AssignedUtc { get; set; } = DateTime.UtcNow;
}
