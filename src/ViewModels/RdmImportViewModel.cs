/*
 * Holds an RDM CSV as Base64 and sends it to a server callback, first as a non-committing preview,
 * then as a commit carrying that preview's review token. Row view models report include and
 * credential choices through SelectionChanged and MappingChanged. These update the exclusion set
 * and the mapping dictionary sent with the next request, and they discard the stored preview, so
 * any edit forces a new preview before import is allowed. IsBusy keeps requests from overlapping.
 * Once a commit succeeds, the document and selections are cleared and no further request runs.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.ViewModels;

/// <summary>Two-step client-side RDM CSV preview and explicit import.</summary>
public sealed class RdmImportViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Keyed by connection row, so each row has at most one mapping; rows left on "own" have no
    /// entry.
    /// </summary>
    private readonly Dictionary<int, ApiRdmCredentialMapping> _mappings = [];
    private readonly HashSet<int> _excluded = [];
    private string _document;
    private readonly Func<ApiRdmImportRequest, CancellationToken, Task<ApiRdmImportResult>> _send;
    /// <summary>
    /// The last successful uncommitted response, whose review token a commit sends; clearing it
    /// turns CanImport off.
    /// </summary>
    private ApiRdmImportResult? _preview;
    /// <summary>
    /// Stays false until a successful response from a server that supports row selection, so
    /// earlier requests send null instead of an empty exclusion list.
    /// </summary>
    private bool _selectionInitialized;
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsBusy { get; private set; }
    public bool CanClose => !IsBusy;
    public bool CanPreview => !IsBusy && !Imported;
    /// <summary>
    /// Import needs a live successful preview that would add at least one connection or group.
    /// </summary>
    public bool CanImport => !IsBusy && !Imported && _preview is { Success: true } && (_preview.Connections > 0 || _preview.Groups > 0);
    public bool HasRowSelection { get; private set; }
    public bool CanSelectRows => HasRowSelection && !IsBusy && !Imported;
    public bool HasCredentialMapping { get; private set; }
    public bool CanMapCredentials => HasCredentialMapping && !IsBusy && !Imported;
    public bool Imported { get; private set; }
    public bool ChangesMayHaveBeenSaved { get; private set; }
    public IReadOnlyList<RdmImportRowViewModel> Rows { get; private set; } = Array.Empty<RdmImportRowViewModel>();
    public string Status { get; private set; } = "Preparing preview…";

    public RdmImportViewModel(string documentBase64, Func<ApiRdmImportRequest, CancellationToken, Task<ApiRdmImportResult>> send)
    {
        _document = documentBase64;
        _send = send;
    }

    /// <summary>Reads a bounded CSV without an intermediate encoded copy.</summary>
    public static async Task<RdmImportViewModel> FromStreamAsync(
        Stream stream,
        Func<ApiRdmImportRequest, CancellationToken, Task<ApiRdmImportResult>> send)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8 * 1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(chunk)) > 0)
            {
                // The check runs before writing, so a file of exactly 512 KiB passes and one more
                // byte throws.
                if (buffer.Length + read > 512 * 1024)
                    throw new InvalidDataException("Choose an RDM CSV export no larger than 512 KiB.");
                buffer.Write(chunk, 0, read);
            }
            if (buffer.Length == 0)
                throw new InvalidDataException("The CSV file is empty.");
            // GetBuffer can be longer than the data, so only the first Length bytes are encoded.
            return new(Convert.ToBase64String(buffer.GetBuffer(), 0, checked((int)buffer.Length)), send);
        }
        finally
        {
            // Both the read chunk and the buffer's backing array are wiped, whether encoding
            // succeeded or reading threw.
            Array.Clear(chunk);
            Array.Clear(buffer.GetBuffer());
        }
    }

    public Task PreviewAsync() => RunAsync(false);
    public Task ImportAsync() => RunAsync(true);

    private async Task RunAsync(bool commit)
    {
        // Calls are ignored while a request runs or after import, and a commit also needs
        // CanImport.
        if (IsBusy || Imported || commit && !CanImport) return;
        IsBusy = true; Status = commit ? "Importing…" : "Validating CSV and checking for duplicates…"; Changed();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Each request gets its own 60-second limit, which Dispose can also end through the
            // linked lifetime token.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            // Set before sending, because a commit that fails or times out may still have been
            // applied by the server.
            if (commit) ChangesMayHaveBeenSaved = true;
            IReadOnlyList<int>? excludedRows = _selectionInitialized
                ? _excluded.OrderBy(row => row).ToArray()
                : null;
            var response = await _send(new(
                _document,
                commit,
                commit ? _preview?.ReviewToken : null,
                _mappings.Values.OrderBy(m => m.ConnectionRow).ToArray(),
                excludedRows), timeout.Token);
            HasCredentialMapping = response.SupportsCredentialMapping;
            HasRowSelection = response.SupportsRowSelection;
            // A successful response replaces the local exclusions with the rows the server reports
            // as not included.
            if (response.Success && HasRowSelection)
            {
                _selectionInitialized = true;
                _excluded.Clear();
                foreach (var row in response.Rows.Where(r => !r.Included)) _excluded.Add(row.Row);
            }
            // A failed response with no rows keeps the previous Rows list.
            if (response.Rows.Count > 0 || response.Success)
                Rows = response.Rows.Select(row => new RdmImportRowViewModel(
                    row,
                    response.CredentialOptions ?? Array.Empty<ApiRdmCredentialOption>(),
                    _mappings.TryGetValue(row.Row, out var mapping) ? MappingKey(mapping) : null,
                    HasCredentialMapping,
                    MappingChanged,
                    SelectionChanged)).ToArray();
            _preview = response.Success && !response.Committed ? response : null;
            Imported = response.Success && response.Committed;
            Status = !response.Success
                ? response.Error ?? "The import could not be completed. Preview again before retrying."
                : $"{(Imported ? "Imported" : "Ready to import")}: {response.Connections} connections, {response.Groups} new groups, {response.SharedCredentials} new shared credentials. {response.Skipped} rows skipped, {response.Excluded} excluded.";
            var selectionConflict = false;
            // Mappings whose connection row or credential row is excluded are kept. Any other
            // mapping whose key is missing from the new options is dropped, and the preview is
            // voided.
            if (response.SupportsCredentialMapping && response.CredentialOptions is not null)
                foreach (var mapping in _mappings.Values.ToArray())
                {
                    if (_excluded.Contains(mapping.ConnectionRow)) continue;
                    if (mapping.CredentialRow is { } row && _excluded.Contains(row)) continue;
                    if (!response.CredentialOptions.Any(o => o.Key == MappingKey(mapping)))
                    {
                        _mappings.Remove(mapping.ConnectionRow);
                        selectionConflict = true;
                    }
                }
            if (selectionConflict)
            {
                _preview = null;
                Status = "A selected credential is no longer available. Review the mappings and preview again.";
            }
            // Exclusions exist but the server would ignore them, so voiding the preview blocks an
            // import of every row.
            if (!response.SupportsRowSelection && _excluded.Count > 0)
            {
                _preview = null;
                Status = "This server does not support row selection. Update the API before importing selected rows.";
            }
            // After a successful commit the payload and selections are discarded, and Imported
            // blocks any later request.
            if (Imported) { _document = string.Empty; _mappings.Clear(); _excluded.Clear(); }
        }
        catch (Exception)
        {
            // Any failure, including the 60-second timeout or Dispose, voids the preview, so the
            // user must preview again.
            _preview = null;
            Status = commit
                ? "The import outcome could not be confirmed. Preview again before retrying; connections already imported will be skipped."
                : "The preview could not be loaded. Check your server connection and try again. The server must support RDM import.";
        }
        finally { IsBusy = false; Changed(); }
    }

    /// <summary>
    /// Rebuilds an option key from a mapping: CredentialRow 7 gives "csv:7"; without a credential
    /// row, the shared credential id follows "srm:".
    /// </summary>
    private static string MappingKey(ApiRdmCredentialMapping mapping)
        => mapping.CredentialRow is { } row ? $"csv:{row}" : $"srm:{mapping.SharedCredentialId}";

    private void MappingChanged(RdmImportRowViewModel row)
    {
        // Returns without recording anything while busy, after import, or when the server lacks
        // mapping support.
        if (!CanMapCredentials) return;
        var option = row.SelectedCredential;
        // Choosing "own" removes the mapping, since the row then uses its own credentials.
        if (option.Key == "own")
            _mappings.Remove(row.Row);
        else
            _mappings[row.Row] = new ApiRdmCredentialMapping(row.Row, option.CredentialRow, option.SharedCredentialId);
        _preview = null;
        Status = "Credential mappings changed. Select Preview again to review them before importing.";
        Changed();
    }

    private void SelectionChanged(RdmImportRowViewModel row)
    {
        // Ignored while busy, after import, or when the server lacks row selection.
        if (!CanSelectRows) return;
        if (row.IsIncluded)
            _excluded.Remove(row.Row);
        else
            _excluded.Add(row.Row);
        _preview = null;
        Status = "Row selection changed. Select Preview again to review the included entries before importing.";
        Changed();
    }

    /// <summary>
    /// A null property name signals that every property changed, so bindings re-read derived flags
    /// such as CanImport.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new(null));

    /// <summary>
    /// Cancels any running request and drops the document, preview and selections.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); _lifetime.Dispose(); _document = string.Empty; _preview = null; _mappings.Clear(); _excluded.Clear(); }
}
