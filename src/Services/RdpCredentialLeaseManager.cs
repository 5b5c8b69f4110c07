using System.Runtime.Versioning;
using System.Text.Json;
using Meziantou.Framework.Win32;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// The Windows credentials that Remote Desktop (mstsc) reads for a target such as TERMSRV/host.
/// </summary>
public interface IWindowsRdpCredentialStore
{
    void Write(string targetName, string userName, string password);
    void Delete(string targetName);
}

/// <summary>
/// Backed by Windows Credential Manager. Constructing it touches nothing, so it is harmless on
/// other systems, where no lease is ever taken.
/// </summary>
public sealed class WindowsRdpCredentialStore : IWindowsRdpCredentialStore
{
    [SupportedOSPlatform("windows")]
    public void Write(string targetName, string userName, string password) =>
        CredentialManager.WriteCredential(targetName, userName, password, "Cynovik Remote Manager launch credential",
            CredentialPersistence.Session, CredentialType.DomainPassword);

    // A credential that is already gone needs no removal.
    [SupportedOSPlatform("windows")]
    public void Delete(string targetName) => CredentialManager.TryDeleteCredential(targetName, CredentialType.DomainPassword);
}

public static class WindowsRdpCredentialCleanup
{
    /// <summary>
    /// ownerScope keeps the leases of one workspace (a server origin, or "local") apart from
    /// another's.
    /// </summary>
    public static RdpCredentialLeaseManager CreateManager(IWindowsRdpCredentialStore store, string ownerScope) =>
        new(store, ownerScope, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynovik", "RemoteManager", "rdp-leases.json"));
}

/// <summary>
/// A lease is a temporary credential written for one launch. It is removed when the client exits,
/// when the connection is revoked or unassigned, and when the workspace closes. Leases are kept in
/// a ledger file so a removal that failed, or one cut short by a crash, is retried later.
/// </summary>
public sealed class RdpCredentialLeaseManager
{
    private readonly IWindowsRdpCredentialStore _store;
    private readonly string _owner;
    private readonly string _ledgerPath;
    private readonly object _gate = new();

    public RdpCredentialLeaseManager(IWindowsRdpCredentialStore store, string ownerScope, string ledgerPath)
    {
        _store = store;
        _owner = ownerScope;
        _ledgerPath = ledgerPath;
    }

    public sealed record Lease(Guid Id, string Owner, Guid ConnectionId, string TargetName, int? ProcessId = null, DateTime? StartedUtc = null);

    public Task<Guid> BeginAsync(Guid connectionId, string targetName, string userName, string password, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var lease = new Lease(Guid.NewGuid(), _owner, connectionId, targetName);
        lock (_gate)
        {
            // Recorded before the credential is written, so a crash in between still leaves a
            // ledger entry that later cleanup removes.
            Update(leases => leases.Add(lease));
            _store.Write(targetName, userName, password);
        }
        return Task.FromResult(lease.Id);
    }

    public void AttachProcess(Guid leaseId, int pid, DateTime started)
    {
        lock (_gate)
            Update(leases =>
            {
                var index = leases.FindIndex(l => l.Id == leaseId);
                if (index >= 0) leases[index] = leases[index] with { ProcessId = pid, StartedUtc = started };
            });
    }

    public void Cleanup(Guid leaseId) => Remove(l => l.Id == leaseId);

    public void CleanupOwner() => Remove(_ => true);

    public void Revoke(Guid connectionId) => Remove(l => l.ConnectionId == connectionId);

    public void Reconcile(IReadOnlySet<Guid> assignedIds) => Remove(l => !assignedIds.Contains(l.ConnectionId));

    /// <summary>
    /// Removes the matching leases of this owner. A target that another of this owner's leases still
    /// uses keeps its credential. The first failure is rethrown after the others were tried; its
    /// lease stays in the ledger.
    /// </summary>
    private void Remove(Func<Lease, bool> match)
    {
        Exception? failure = null;
        lock (_gate)
        {
            var leases = Load();
            foreach (var lease in leases.Where(l => l.Owner == _owner && match(l)).ToList())
            {
                try
                {
                    if (!leases.Any(l => l.Id != lease.Id && l.TargetName == lease.TargetName))
                        _store.Delete(lease.TargetName);
                    leases.Remove(lease);
                }
                catch (Exception ex)
                {
                    failure ??= ex;
                }
            }
            Save(leases);
        }
        if (failure is not null)
            throw new InvalidOperationException("A temporary Remote Desktop credential could not be removed.", failure);
    }

    private void Update(Action<List<Lease>> change)
    {
        var leases = Load();
        change(leases);
        Save(leases);
    }

    private List<Lease> Load()
    {
        try { return JsonSerializer.Deserialize<List<Lease>>(File.ReadAllText(_ledgerPath)) ?? new(); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
    }

    private void Save(List<Lease> leases)
    {
        if (leases.Count == 0 && !File.Exists(_ledgerPath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_ledgerPath)!);
        File.WriteAllText(_ledgerPath, JsonSerializer.Serialize(leases));
    }
}
