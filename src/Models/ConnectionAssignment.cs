/*
 * Links one connection to one user by their ids, stamping the creation time in UTC; CanEdit
 * defaults to false.
 */
using System.ComponentModel.DataAnnotations;

namespace Cynovik.RemoteManager.Models;

public sealed class ConnectionAssignment
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    [Required] public Guid ConnectionId { get; set; }
    [Required] public Guid UserId { get; set; }

    public DateTime AssignedUtc { get; set; } = DateTime.UtcNow;
    public bool CanEdit { get; set; }
}
