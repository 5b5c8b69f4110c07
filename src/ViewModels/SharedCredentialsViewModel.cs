/*
 * Lists the shared credentials from the admin service behind a text filter and edits one at a time
 * through Draft. Selecting an item loads its full record; HasChanges compares Draft's JSON with a
 * baseline taken whenever Draft is assigned, and selection or creation is refused while edits are
 * pending. Each load cancels the one before it, and only the newest load clears IsBusy. Passwords
 * are wiped from a draft when it is replaced or the view model is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ViewModels;

public sealed class SharedCredentialsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IAdminService _service;
    private SharedCredentialSummary _selected;
    private SharedCredentialEdit _draft;
    /// <summary>
    /// JSON of Draft at the moment it was assigned; null means no draft or a new blank one.
    /// </summary>
    private string _baseline;
    private bool _busy;
    /// <summary>
    /// While true, the Selected setter doesn't skip a value that has the current id.
    /// </summary>
    private bool _refreshing;
    private string _message;
    private string _filter = string.Empty;
    /// <summary>
    /// Token source of the newest selected-item load, or null when none is running.
    /// </summary>
    private CancellationTokenSource _load;

    public event PropertyChangedEventHandler PropertyChanged;
    public ObservableCollection<SharedCredentialSummary> Items { get; } = new();

    public string Filter
    {
        get => _filter;
        set { if (_filter == value) return; _filter = value; Notify(nameof(Filter)); Notify(nameof(FilteredItems)); Notify(nameof(Selected)); }
    }
    /// <summary>
    /// The filter is trimmed and matched without regard to case against name or domain, so " srv "
    /// matches "Srv01". A null domain never matches.
    /// </summary>
    public IEnumerable<SharedCredentialSummary> FilteredItems =>
        Items.Where(item => string.IsNullOrWhiteSpace(Filter) ||
            item.Name.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase) ||
            (item.Domain?.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase) ?? false));
    public bool IsSupported => _service.SupportsSharedCredentials;
    public bool HasChanges => Draft is not null && JsonSerializer.Serialize(Draft) != _baseline;
    /// <summary>
    /// Guid.Empty marks a credential not yet saved, so it can't be deleted.
    /// </summary>
    public bool CanDelete => !IsBusy && Draft?.Id is { } id && id != Guid.Empty;
    public bool IsBusy { get => _busy; private set { _busy = value; Notify(nameof(IsBusy)); Notify(nameof(CanDelete)); } }

    public string Message { get => _message; private set { _message = value; Notify(nameof(Message)); } }
    public SharedCredentialEdit Draft
    {
        get => _draft;
        private set
        {
            // Wipes the password on the outgoing draft object before it is replaced.
            if (_draft != null) _draft.Password = string.Empty;
            _draft = value;
            // The baseline comes from the new value, so assigning Draft always resets HasChanges
            // to false.
            _baseline = value == null ? null : JsonSerializer.Serialize(value);
            Notify(nameof(Draft)); Notify(nameof(HasChanges)); Notify(nameof(CanDelete));
        }
    }
    public SharedCredentialSummary Selected
    {
        get => _selected;
        set
        {
            // Pending edits reject the change, and the re-notify makes the bound list read back
            // the old selection.
            if (!_refreshing && _selected?.Id == value?.Id) return;
            if (HasChanges)
            {
                Message = "Save or cancel your edits before selecting another credential.";
                Notify(nameof(Selected));
                return;
            }
            // Not awaited; LoadSelectedAsync catches its own errors and reports them through
            // Message.
            _selected = value; Notify(nameof(Selected)); _ = LoadSelectedAsync();
        }
    }

    public SharedCredentialsViewModel(IAdminService service)
    {
        _service = service;
        Items.CollectionChanged += (_, _) => Notify(nameof(FilteredItems));
    }

    /// <summary>
    /// Fetches before touching Items, then rebuilds them and keeps the selection if that id is
    /// still present. The draft is reloaded only when idle and unedited, so a save or delete
    /// already running keeps control of Draft.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct)
    {
        if (!IsSupported) return;
        var items = await _service.GetSharedCredentialsAsync(ct);
        var selectedId = _selected?.Id;
        _refreshing = true;
        try
        {
            Items.Clear();
            foreach (var item in items) Items.Add(item);
            _selected = Items.FirstOrDefault(x => x.Id == selectedId);
        }
        finally { _refreshing = false; }
        Notify(nameof(Selected)); Notify(nameof(IsSupported));
        if (!IsBusy && !HasChanges && selectedId is not null)
            await LoadSelectedAsync();
    }

    private async Task LoadSelectedAsync()
    {
        // Cancels the previous load. The using disposes this source on exit, and the finally block
        // clears _load and IsBusy only if no newer load has taken over.
        _load?.Cancel(); _load?.Dispose(); using var load = new CancellationTokenSource(); _load = load;
        var id = _selected?.Id; Draft = null; Message = null;
        if (!id.HasValue) { IsBusy = false; _load = null; return; }
        IsBusy = true;
        try
        {
            var selected = await _service.LoadSharedCredentialAsync(id.Value, load.Token);
            // The result is dropped if another load or Dispose cancelled this one meanwhile.
            if (!load.IsCancellationRequested) Draft = selected;
            if (!load.IsCancellationRequested && selected is null) Message = "The credential no longer exists. Refresh the list.";
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!load.IsCancellationRequested) Message = "Unable to load this credential. Refresh and try again.";
        }
        finally { if (ReferenceEquals(_load, load)) { _load = null; IsBusy = false; } }
    }

    /// <summary>Starts a blank credential. Ignored while a load or save is in flight.</summary>
    public void Create()
    {
        if (IsBusy) return;
        if (HasChanges)
        {
            Message = "Save or cancel your current edits first.";
            return;
        }
        // Setting _baseline to null after Draft makes HasChanges true for the blank draft, since
        // its JSON never equals null, so selection stays blocked until it is saved or cancelled.
        _selected = null; Notify(nameof(Selected)); Draft = new SharedCredentialEdit(); _baseline = null; Message = null;
    }
    /// <summary>
    /// Discards edits and reloads the selected credential from the service; with nothing selected
    /// this just clears the draft.
    /// </summary>
    public async Task CancelAsync()
    {
        Draft = null;
        await LoadSelectedAsync();
    }

    public async Task<OperationResult> SaveAsync(CancellationToken ct = default)
    {
        if (Draft is null) return OperationResult.Fail("Select or create a credential first.");
        if (IsBusy) return OperationResult.Fail("Wait for the current credential operation to finish.");
        IsBusy = true;
        try
        {
            var result = await _service.SaveSharedCredentialAsync(Draft, ct);
            Message = result.Success ? "Credential saved. Linked connections will use it on their next launch." : result.Error;
            if (!result.Success) return OperationResult.Fail(result.Error ?? "Unable to save the credential.");
            // Draft is cleared before the refresh. IsBusy is still true, so LoadAsync skips its
            // own reload, and the saved id is then selected and loaded below.
            Draft = null; await LoadAsync(ct);
            _selected = Items.FirstOrDefault(x => x.Id == result.Id);
            Notify(nameof(Selected));
            // Reloaded from the service, so draft and baseline match what was stored.
            Draft = await _service.LoadSharedCredentialAsync(result.Id.Value, ct);
            return OperationResult.Ok();
        }
        catch (Exception)
        {
            Message = "Unable to save or refresh the credential. Refresh before trying again.";
            return OperationResult.Fail(Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns without a message when there is no saved draft or work is in progress. The row
    /// version goes with the id to the service.
    /// </summary>
    public async Task DeleteAsync(CancellationToken ct = default)
    {
        if (Draft is null || Draft.Id == Guid.Empty || IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await _service.DeleteSharedCredentialAsync(Draft.Id, Draft.RowVersion, ct);
            Message = result.Success ? "Credential deleted." : result.Error;
            if (!result.Success) return;
            Draft = null; _selected = null; Notify(nameof(Selected));
            await LoadAsync(ct);
        }
        catch (Exception)
        {
            Message = "Unable to delete or refresh the credential. Refresh before trying again.";
        }
        finally { IsBusy = false; }
    }

    private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    /// <summary>
    /// Cancels any load in flight and wipes the current draft's password.
    /// </summary>
    public void Dispose()
    {
        _load?.Cancel();
        if (_draft != null) _draft.Password = string.Empty;
    }
}
