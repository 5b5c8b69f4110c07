/*
 * Holds init-only account fields of one user for admin views, with no behavior of its own.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.ViewModels;

public sealed class AdminUserItem
{
    public Guid Id { get; init; }
    public string Email { get; init; } = "";
    /// <summary>
    /// Unlike Email, this has no default, so it stays null when an initializer omits it.
    /// </summary>
    public string DisplayName { get; init; }
    public UserRole Role { get; init; }
    public bool IsActive { get; init; }
    public bool HasLicense { get; init; }
    public int ConnectionCount { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? LastLoginUtc { get; init; }
}
