/*
 * Presents a candidate AppSettings as an IConfigService until Commit copies its Storage and
 * RemoteLauncher sections into the active configuration and saves it. Before commit, Save does
 * nothing and Settings returns the candidate; after commit, both go to the active service.
 * Rollback restores the two sections captured at commit time.
 */
using System;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public sealed class WorkspaceCandidateConfig : IConfigService
{
    private readonly IConfigService _active;
    private readonly AppSettings _candidate;
    private StorageSettings? _previousStorage;
    private RemoteLauncherSettings? _previousLauncher;

    public bool IsCommitted { get; private set; }
    public AppSettings Settings => IsCommitted ? _active.Settings : _candidate;

    public WorkspaceCandidateConfig(IConfigService active, AppSettings candidate)
    {
        _active = active;
        _candidate = candidate;
    }

    public void Save()
    {
        if (IsCommitted) _active.Save();
    }

    public void Commit()
    {
        if (IsCommitted) throw new InvalidOperationException("Workspace already activated.");
        _previousStorage = _active.Settings.Storage;
        _previousLauncher = _active.Settings.RemoteLauncher;
        _active.Settings.Storage = _candidate.Storage;
        _active.Settings.RemoteLauncher = _candidate.RemoteLauncher;
        // If saving fails, the previous sections are put back in memory and the exception is
        // rethrown, leaving IsCommitted false.
        try { _active.Save(); }
        catch
        {
            _active.Settings.Storage = _previousStorage;
            _active.Settings.RemoteLauncher = _previousLauncher;
            throw;
        }
        IsCommitted = true;
    }

    public void Rollback()
    {
        // Without a commit there is nothing to restore; after a rollback, Commit may run again.
        if (!IsCommitted) return;
        _active.Settings.Storage = _previousStorage!;
        _active.Settings.RemoteLauncher = _previousLauncher!;
        // The flag and in-memory values are reset before saving, so they stay restored even if
        // Save throws.
        IsCommitted = false;
        _active.Save();
    }
}
