namespace Cynovik.RemoteManager.Models;

/// <summary>
/// Entry in a group filter picker. Id may be null; IsAll marks the entry
/// that stands for all groups.
/// </summary>
public sealed record GroupChoice(Guid? Id, string Name, bool IsAll = false);
