/*
 * Wraps one import row for display, holding its include flag and chosen credential source. It
 * reports each real change through PropertyChanged and to the owner's callbacks. The credential
 * list always begins with an "own" entry, so a row without a usable key falls back to the row's
 * own credentials.
 */
using System.ComponentModel;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.ViewModels;

/// <summary>A selectable credential source for one RDM import row.</summary>
public sealed class RdmImportRowViewModel(
    ApiRdmImportRow row,
    IReadOnlyList<ApiRdmCredentialOption> options,
    string? selectedKey,
    bool canMap,
    Action<RdmImportRowViewModel> mappingChanged,
    Action<RdmImportRowViewModel>? selectionChanged = null) : INotifyPropertyChanged
{
    private readonly Action<RdmImportRowViewModel> _mappingChanged = mappingChanged;
    private bool _included = row.Included;
    /// <summary>
    /// A missing selection callback becomes a no-op, so IsIncluded can call it unconditionally.
    /// </summary>
    private readonly Action<RdmImportRowViewModel> _selectionChanged = selectionChanged ?? (_ => { });
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsIncluded { get => _included; set { if (_included == value) return; _included = value; PropertyChanged?.Invoke(this, new(nameof(IsIncluded))); _selectionChanged(this); } }
    public int Row { get; } = row.Row;
    public string Name { get; } = row.Name;
    public string Host { get; } = row.Host;
    public string Group { get; } = row.Group;
    public string Status { get; } = row.Status;
    public string Message { get; } = row.Message;
    /// <summary>
    /// Mapping needs both the owner's flag and a status of exactly "Ready"; any other status or
    /// casing disables it.
    /// </summary>
    public bool CanMapCredentials { get; } = canMap && row.Status == "Ready";
    public IReadOnlyList<ApiRdmCredentialOption> CredentialOptions { get; } =
        new[] { new ApiRdmCredentialOption("own", "Use credentials from this connection row", null, null) }.Concat(options).ToArray();
    private ApiRdmCredentialOption? _selected;

    public ApiRdmCredentialOption SelectedCredential
    {
        // Resolved lazily on first read: the option whose key equals selectedKey, else the leading
        // "own" entry, so a null selectedKey gives "own".
        get => _selected ??= CredentialOptions.FirstOrDefault(o => o.Key == selectedKey) ?? CredentialOptions[0];
        set
        {
            // Null and re-selecting the current option are ignored, so _mappingChanged fires only on
            // a real change.
            if (value is null || value.Key == SelectedCredential.Key) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new(nameof(SelectedCredential)));
            _mappingChanged(this);
        }
    }
}
