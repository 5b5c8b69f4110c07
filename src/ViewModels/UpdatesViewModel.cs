/*
 * Drives an update-check panel through UpdateService. The context delegate is called on every
 * read, so visibility and version follow the current workspace and role. CheckAsync runs one check
 * at a time, and every change notifies all properties at once.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ViewModels;

public sealed class UpdatesViewModel : INotifyPropertyChanged
{
    private readonly UpdateService _service;
    private readonly Func<UpdateContext> _context;
    private readonly Action _openDownloads;
    private UpdateNotice _notice;

    public UpdatesViewModel(UpdateService service, Func<UpdateContext> context,
        Action openDownloads)
    {
        _service = service;
        _context = context;
        _openDownloads = openDownloads;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Hidden only in a server workspace for users who are not admins.
    /// </summary>
    public bool IsVisible => !_context().IsServer || _context().IsAdmin;
    public bool IsBusy { get; private set; }
    public bool CanCheck => !IsBusy;
    public string ClientVersion => _context().ClientVersion;
    public string CheckButtonText => IsBusy ? "Checking…" : "Check for updates";
    public bool IsUpToDate => !IsBusy && (_notice?.ClientUpToDate ?? false);
    public bool HasUpdate => _notice?.Available ?? false;
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    public string Message { get; private set; } = "";

    public async Task CheckAsync(bool manual, CancellationToken ct = default)
    {
        // Returns early when a check is already running or the panel is hidden.
        if (IsBusy || !IsVisible) return;
        // Notifies before the await, so the view shows the busy state during the check.
        IsBusy = true; Message = ""; Changed();
        try
        {
            _notice = await _service.CheckAsync(_context(), manual, ct);
            Message = _notice.Message;
        }
        catch
        {
            _notice = null;
            // A manual check says it failed, as the service does for its own failures.
            Message = manual ? "Could not check for updates. Your installed software can still be used normally." : "";
        }
        finally { IsBusy = false; Changed(); }
    }

    public void OpenDownloads()
    {
        // If opening fails, the message tells the user to open the downloads address in a browser
        // instead.
        if (!HasUpdate) return;
        try { _openDownloads(); }
        catch
        { Message = $"Open {UpdateService.DownloadsUrl} in your browser to view the release."; }
        Changed();
    }

    public void RemindLater()
    {
        var key = _notice?.ReleaseKey;
        if (key is null || !HasUpdate) return;
        // The service records the release key, and the local copy is marked unavailable, so the
        // notice stays hidden until the next check.
        _service.RemindLater(key); _notice = _notice with { Available = false }; Message = ""; Changed();
    }

    /// <summary>
    /// A null property name tells bindings that every property may have changed.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
