/*
 * Drives the main window of a remote desktop manager. It loads groups and connections from the
 * storage provider, filters them for display, and runs inline add, edit, save, delete and launch.
 * LoadAsync rebuilds Groups and Connections and restores the earlier group filter and selection by
 * Id, and each save path writes the whole list back and then reloads. Edit state is held in
 * IsEditing, Editable, _pendingNewConnection and _previousSelection. UpdateCommandStates must
 * follow any change to that state so the RelayCommands re-query whether they can run.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.ViewModels;

/// <summary>
/// Properties are announced by hand through OnChanged. Computed ones such as FilteredConnections,
/// GroupFilters and ConnectionGroups have no backing field, so every setter that affects them must
/// name them explicitly.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly IStorageProvider _storage;
    private readonly IRemoteDesktopLauncher _launcher;
    private readonly IUiDialogs _dialogs;
    private readonly ISecretStore _secretStore;
    private readonly IAuthService _auth;
    private readonly IConfigService _config;
    /// <summary>
    /// Reads the embedded license text on first use, when the About dialog opens.
    /// ExecutionAndPublication makes concurrent first reads share one load.
    /// </summary>
    private readonly Lazy<string> _licenseInfo;
    /// <summary>
    /// The row that AddConnection inserted but that has not been saved yet. CancelEdit removes it,
    /// CanDeleteConnection refuses to delete it, and a successful save clears it.
    /// </summary>
    private Connection? _pendingNewConnection;
    /// <summary>
    /// The row that was selected before Add or Edit began. CancelEdit returns the selection to it
    /// when a pending new row is dropped.
    /// </summary>
    private Connection? _previousSelection;

    public ObservableCollection<Group> Groups { get; } = new();
    public ObservableCollection<Connection> Connections { get; } = new();

    /// <summary>
    /// Choices for a connection's group picker: Ungrouped with a null Id, then one entry per group
    /// in Groups order. A new sequence is built on each read, so bindings only refresh after
    /// OnChanged(nameof(ConnectionGroups)).
    /// </summary>
    public System.Collections.Generic.IEnumerable<GroupChoice> ConnectionGroups =>
        new[] { new GroupChoice(null, "Ungrouped", IsAll: false) }
            .Concat(Groups.Select(g => new GroupChoice(g.Id, g.Name, IsAll: false)));

    /// <summary>
    /// Filter choices: the All entry ahead of ConnectionGroups. All and Ungrouped both have a null
    /// Id, so IsAll is what tells them apart, both here and in FilteredConnections.
    /// </summary>
    public System.Collections.Generic.IEnumerable<GroupChoice> GroupFilters =>
        new[] { new GroupChoice(null, "All connections", IsAll: true) }
            .Concat(ConnectionGroups);

    private GroupChoice? _selectedGroup;
    public GroupChoice? SelectedGroup
    {
        get => _selectedGroup;
        // There is no equality check, so assigning the same value still re-announces the list and
        // re-queries commands. Null behaves like All in FilteredConnections.
        set
        {
            _selectedGroup = value;
            OnChanged(nameof(SelectedGroup));
            OnChanged(nameof(FilteredConnections));
            UpdateCommandStates();
        }
    }

    /// <summary>
    /// With sign-in disabled everyone counts as admin. With sign-in on, only a current user whose
    /// Role is Admin does, and having no current user means not admin.
    /// </summary>
    private bool IsAdmin => !_auth.IsEnabled || _auth.CurrentUser?.Role == UserRole.Admin;

    /// <summary>True when this installation is talking to the server (no local
    /// credential writes; server is the source of truth).</summary>
    public bool IsServerMode => _config.Settings.Storage.Mode == StorageMode.Server;

    /// <summary>Editing the list and writing credentials is an admin-only
    /// operation against the server; install mode keeps the existing behaviour.</summary>
    public bool CanEditLocally => !IsServerMode && IsAdmin;

    /// <summary>Bottom-status line: who's signed in against which server.</summary>
    public string SessionDescription =>
        $"{_auth.CurrentUser?.Email} · {_config.Settings.Storage.Server.BaseUrl}";

    /// <summary>
    /// The Add hint is dropped in server mode, because AddCommand needs CanEditLocally, which is
    /// false there.
    /// </summary>
    public string SelectionHint => IsServerMode
        ? "Select a connection from the list."
        : "Select a connection from the list, or click Add to create one.";

    private string _filter = "";
    /// <summary>
    /// A change only re-announces the filtered list. Selected is not touched, even if the new text
    /// hides it.
    /// </summary>
    public string Filter { get => _filter; set { _filter = value; OnChanged(nameof(Filter)); OnChanged(nameof(FilteredConnections)); } }

    /// <summary>
    /// Needs sign-in to be on: without it IsAdmin is true for everyone, yet the menu stays hidden.
    /// </summary>
    public bool ShowAdminMenu => _auth.IsEnabled && IsAdmin;

    private bool _showAllConnections;
    public bool ShowAllConnections
    {
        get => _showAllConnections;
        // Assigning the current value does nothing. Turning it off can hide the selected row, so
        // EnsureSelectionVisible moves the selection to a row that is still listed.
        set
        {
            if (_showAllConnections == value)
                return;
            _showAllConnections = value;
            OnChanged(nameof(ShowAllConnections));
            OnChanged(nameof(FilteredConnections));
            EnsureSelectionVisible();
            UpdateCommandStates();
            UpdateAssignmentState();
        }
    }

    /// <summary>
    /// Only matters with sign-in on, where an empty list means this user has no assigned
    /// connections.
    /// </summary>
    private bool IsAssignmentRestricted => _auth.IsEnabled;

    private bool _isAssignmentRequired;
    public bool IsAssignmentRequired
    {
        get => _isAssignmentRequired;
        // Set only by UpdateAssignmentState: true when sign-in is on and Connections is empty.
        private set
        {
            if (_isAssignmentRequired == value)
                return;
            _isAssignmentRequired = value;
            OnChanged(nameof(IsAssignmentRequired));
        }
    }

    public string AssignmentRequiredMessage =>
        "No connections are assigned to your account yet. Please contact an administrator.";

    /// <summary>What the credential area means in the current mode: with sign-in
    /// enabled, credentials are checked out from the server at launch, so the
    /// local "stored locally" controls have nothing to manage.</summary>
    public string StoredCredentialStatusLabel => _auth.IsEnabled
        ? "Credentials checked out from server at launch"
        : "Password stored in Windows Credential Manager";

    /// <summary>
    /// Decides whether the current user may launch a row. ConnectCommand, the list filter and
    /// LoadAsync's row skipping all use it.
    /// </summary>
    private bool CanAccessConnection(Connection c)
    {
        // Server mode: the server already owns the list and enforces assignments
        // on every call (403 is handled at the Connect site, not by hiding rows).
        if (IsServerMode)
            return true;
        // Without sign-in every row is accessible.
        if (!_auth.IsEnabled)
            return true;
        // A signed-in user may use only Ids in AllowedConnectionIds. With no current user, no row
        // is accessible.
        User? user = _auth.CurrentUser;
        return user != null && user.AllowedConnectionIds.Contains(c.Id);
    }

    /// <summary>
    /// ShowAllConnections lists rows the user cannot access, but ConnectCommand still checks
    /// CanAccessConnection itself, so those rows stay unlaunchable.
    /// </summary>
    private bool CanDisplayConnection(Connection c)
        => ShowAllConnections || CanAccessConnection(c);

    private Connection? _selected;
    public Connection? Selected
    {
        get => _selected;
        set
        {
            // The handler moves from the old row to the new one, so only the selected row's edits
            // reach OnSelectedChanged. Without the unsubscribe, earlier rows would keep firing it.
            if (_selected != null)
                _selected.PropertyChanged -= OnSelectedChanged;

            _selected = value;

            if (_selected != null)
                _selected.PropertyChanged += OnSelectedChanged;

            // A row chosen while editing gets its stored password as BeginEdit gives it, or saving
            // would delete it.
            Editable = value == null ? null : IsEditing ? EditWithStoredPassword(value) : ConnectionEdit.From(value);
            OnChanged(nameof(Selected));
            OnChanged(nameof(ShowHint));
            // Credential status lives in the secret store or in the HasStoredCredentials flag, not
            // in the editor, so it is rechecked for each selection.
            RefreshStoredCredentialStatus();
            UpdateCommandStates();
        }
    }

    private void OnSelectedChanged(object? s, PropertyChangedEventArgs e)
    {
        // A changed GroupId on the selected row renames its label at once, so the search filter
        // and the list text match the new group.
        if (e.PropertyName == nameof(Connection.GroupId) && s is Connection sel)
            UpdateConnectionGroupName(sel);

        if (e.PropertyName is nameof(Connection.Name)
            or nameof(Connection.Host)
            or nameof(Connection.GroupId))
            UpdateCommandStates();
    }

    private ConnectionEdit? _editable;
    /// <summary>
    /// The buffer the edit pane binds to. Its values reach Selected only through ApplyTo in
    /// SaveEditsAsync, so dropping edits just means rebuilding it from Selected.
    /// </summary>
    public ConnectionEdit? Editable
    {
        get => _editable;
        private set
        {
            _editable = value;
            OnChanged(nameof(Editable));
            UpdateCommandStates();
        }
    }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            // Assigning the current value returns early, so commands are re-queried only on a real
            // change.
            if (_isEditing == value) return;
            _isEditing = value;
            OnChanged(nameof(IsEditing));
            OnChanged(nameof(ShowHint));
            UpdateCommandStates();
        }
    }

    private bool _hasStoredPassword;
    /// <summary>
    /// Says whether Selected has a saved credential: the HasStoredCredentials flag with sign-in on,
    /// otherwise whether the secret store holds an entry. It enables ForgetPasswordCommand.
    /// </summary>
    public bool HasStoredPassword
    {
        get => _hasStoredPassword;
        private set
        {
            _hasStoredPassword = value;
            OnChanged(nameof(HasStoredPassword));
            UpdateCommandStates();
        }
    }

    public bool ShowHint => Selected == null && !IsEditing;

    private bool _isLoaded;
    /// <summary>
    /// Set at the end of LoadAsync whether loading worked or failed. AddCommand stays disabled
    /// until then.
    /// </summary>
    public bool IsLoaded
    {
        get => _isLoaded;
        private set
        {
            _isLoaded = value;
            OnChanged(nameof(IsLoaded));
        }
    }

    /// <summary>
    /// Three filters run in order: display permission, then group, then search. For the group, null
    /// or IsAll keeps every row; otherwise GroupId must equal the choice's Id, so Ungrouped keeps
    /// rows with no group. The search trims the text and matches Name, Host, Username or the group
    /// label without regard to case, and the result is sorted by Name. Example: filter " web "
    /// under All keeps "WebSrv01" and a row in group "Web farm". A new sequence is built on each
    /// read.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Connection> FilteredConnections =>
        Connections
            .Where(CanDisplayConnection)
            .Where(c => SelectedGroup == null || SelectedGroup.IsAll || c.GroupId == SelectedGroup.Id)
            .Where(c => string.IsNullOrWhiteSpace(Filter)
                     || (c.Name?.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)
                     || (c.Host?.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)
                     || (c.Username?.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)
                     || c.GroupDisplayName.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Name);

    public RelayCommand AddCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand SaveAllCommand { get; }
    public RelayCommand ConnectCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand SaveEditsCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public RelayCommand ForgetPasswordCommand { get; }
    public System.Windows.Input.ICommand QuitCommand { get; }
    public System.Windows.Input.ICommand AboutCommand { get; }

    public MainWindowViewModel(IStorageProvider storage, IRemoteDesktopLauncher launcher, IUiDialogs dialogs, ISecretStore secretStore, IAuthService auth, IConfigService config)
    {
        _storage = storage;
        _launcher = launcher;
        _dialogs = dialogs;
        _secretStore = secretStore;
        _auth = auth;
        _config = config;
        _licenseInfo = new Lazy<string>(LoadLicenseInfo, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        // Keep GroupDisplayName in sync when the list changes
        Connections.CollectionChanged += OnConnectionsChanged;
        // Any change to Groups relabels every connection. A row whose group was removed falls back
        // to Ungrouped.
        Groups.CollectionChanged += delegate
        {
            foreach (var c in Connections)
                UpdateConnectionGroupName(c);
            OnChanged(nameof(FilteredConnections));
        };

        // Each predicate below is checked again only when UpdateCommandStates raises
        // CanExecuteChanged.
        AddCommand = new RelayCommand(AddConnection, () => IsLoaded && !IsEditing && CanEditLocally);
        DeleteCommand = new RelayCommand(async () => await DeleteConnectionAsync(), CanDeleteConnection);
        SaveAllCommand = new RelayCommand(async () => await SaveAllAsync(), () => IsEditing && CanEditLocally);
        // Connect needs access, not just visibility, so rows shown only through ShowAllConnections
        // cannot be launched.
        ConnectCommand = new RelayCommand(async () => await ConnectAsync(), () => Selected != null && CanAccessConnection(Selected));
        EditCommand = new RelayCommand(() => { if (Selected != null) BeginEdit(Selected); }, () => !IsEditing && Selected != null && CanEditLocally);
        SaveEditsCommand = new RelayCommand(async () => await SaveEditsAsync(), () => IsEditing && Editable != null && CanEditLocally);
        CancelEditCommand = new RelayCommand(() => CancelEdit(), () => IsEditing);
        ForgetPasswordCommand = new RelayCommand(async () => await ForgetPasswordAsync(), () => HasStoredPassword && CanEditLocally);
        AboutCommand = ReactiveCommand.CreateFromTask(ShowAboutDialogAsync);
        // Quit closes the main window, so it asks about unsaved changes as closing the window does;
        // closing the main window ends the program.
        QuitCommand = ReactiveCommand.Create(() =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow?.Close();
        });

        // The load starts without being awaited, so the constructor returns with IsLoaded false.
        // Storage errors are reported inside LoadAsync through a dialog.
        _ = LoadAsync();
    }


    /// <summary>Re-runs the load pipeline from the server (or local roster).</summary>
    public async Task RefreshAsync() => await LoadAsync();

    /// <summary>
    /// Rebuilds both lists from a fresh root, then restores the earlier group choice and selection
    /// by Id. If they are gone, it falls back to All and to the first visible row.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Only Ids carry over, because the reload replaces every Connection and Group object.
            // showAll defaults to true when no group was chosen, so the first load lands on All.
            System.Guid? selectedId = Selected?.Id;
            System.Guid? selectedGroupId = SelectedGroup?.Id;
            bool showAll = SelectedGroup?.IsAll ?? true;
            ConfigRoot root = await _storage.LoadRootAsync();

            if (_config.Settings.Storage.Mode == StorageMode.Server)
            {
                // In server mode the launcher is given the set of Ids that were just loaded.
                _launcher.ReconcileCredentials(
                    root.Connections.Select(c => c.Id).ToHashSet());
            }
            var orderedGroups = root.Groups.OrderBy(g => g.Name).ToList();

            Connections.Clear();
            foreach (Connection c in root.Connections)
            {
                // In server mode CanAccessConnection is always true, so this only drops rows when
                // sign-in is used with local storage, and never for an admin: their save writes
                // back the whole list.
                if (_auth.IsEnabled && !CanEditLocally && !CanAccessConnection(c))
                    continue;
                // A row loaded without timestamps gets CreatedUtc set to now, and ModifiedUtc set
                // equal to CreatedUtc.
                if (c.CreatedUtc == default)
                    c.CreatedUtc = DateTime.UtcNow;
                if (c.ModifiedUtc == default)
                    c.ModifiedUtc = c.CreatedUtc;
                Connections.Add(c);
            }

            Groups.Clear();
            // Without sign-in, or for an admin with local storage, every saved group is listed,
            // including empty ones. Otherwise a group with no loaded connection disappears.
            if (!_auth.IsEnabled || CanEditLocally)
            {
                // Admins see every group so they can manage them. Only use saved groups.
                foreach (Group g in orderedGroups)
                    Groups.Add(g);
            }
            else
            {
                // Restricted users only see groups that contain connections they can access.
                System.Collections.Generic.HashSet<System.Guid?> activeGroupIds =
                    Connections
                        .Select(c => c.GroupId)
                        .Distinct()
                        .ToHashSet();
                // Groups keep their name order, and a group is kept only if some loaded row's
                // GroupId points to it.
                foreach (Group g in orderedGroups)
                {
                    if (activeGroupIds.Contains(g.Id))
                        Groups.Add(g);
                }
            }

            // Seed placeholder when the list is completely empty and the
            // user can edit locally. (Server mode never seeds: an empty list
            // is a real server answer, not a missing-file situation.)
            if (Connections.Count == 0 && CanEditLocally)
            {
                // The placeholder exists only in memory. It is written to storage only if the user
                // later saves, since every save writes the whole list.
                Connections.Add(new Connection
                {
                    Name = "Example",
                    Host = "server:3389",
                    Username = "user",
                    GroupId = null,
                    Notes = "Placeholder only. Replace with your real connection information.",
                    CreatedUtc = DateTime.UtcNow,
                    ModifiedUtc = DateTime.UtcNow
                });
            }

            // The choices are announced before they are searched. Matching on both IsAll and Id
            // lets All and Ungrouped, which share a null Id, restore separately.
            OnChanged(nameof(GroupFilters));
            OnChanged(nameof(ConnectionGroups));
            SelectedGroup = GroupFilters.FirstOrDefault(g => g.IsAll == showAll && g.Id == selectedGroupId)
                ?? GroupFilters.First();
            // The earlier row is found only if it is still visible under the restored filters. If
            // the user is still editing, the Selected setter fills the editor with the stored
            // password.
            Selected = FilteredConnections.FirstOrDefault(c => c.Id == selectedId)
                     ?? FilteredConnections.FirstOrDefault();
            IsLoaded = true;
            UpdateCommandStates();
            OnChanged(nameof(FilteredConnections));
            EnsureSelectionVisible();
            OnChanged(nameof(ShowAdminMenu));
            UpdateAssignmentState();
        }
        catch (StorageException ex)
        {
            // A storage failure leaves both lists empty with All selected. IsLoaded is still set
            // so the window leaves its loading state.
            await _dialogs.AlertAsync("Database Error", ex.Message);
            Groups.Clear();
            Connections.Clear();
            SelectedGroup = GroupFilters.First();
            IsLoaded = true;
            OnChanged(nameof(ShowAdminMenu));
            UpdateAssignmentState();
        }
    }


    /// <summary>Save all connections and groups to storage.</summary>
    private async Task SaveAllAsync()
    {
        // The lists are written as they are. A failure shows a "Save Failed" dialog, and the
        // reload runs either way.
        if (!CanEditLocally) return;

        ConfigRoot root = new()
        {
            Groups = Groups.ToList(),
            Connections = Connections.ToList()
        };

        await WithErrorDialog(() => _storage.SaveRootAsync(root), "Save Failed");
        await LoadAsync();
    }

    /// <summary>
    /// The key depends only on the connection Id, so renaming a row keeps its credential.
    /// </summary>
    private static string CredKeyFor(Connection c) => $"cynovik-remote:rdp:{c.Id}";

    /// <summary>
    /// Commit any pending edits to storage.
    /// When done, the user is no longer in edit mode.</summary>
    public async Task<bool> SavePendingEditsAsync()
    {
        // Returns true when nothing was being edited or the save ended edit mode. It returns false
        // when the save failed or was skipped and editing continues.
        await SaveEditsAsync();
        return !IsEditing;
    }

    /// <summary>Commit the editable buffer back to the underlying Connection.</summary>
    private async Task SaveEditsAsync()
    {
        if (!CanEditLocally || !IsEditing || Selected == null || Editable == null) return;

        // These are read before ApplyTo overwrites Selected. Example with sign-in: a row that had
        // stored credentials, saved with blank fields, keeps the flag true. A row without them,
        // saved with username "ops", gets it set to true.
        bool previouslyStored = Selected.HasStoredCredentials;
        string enteredUsername = Editable.Username;
        string enteredPassword = Editable.Password;

        Editable.ApplyTo(Selected);

        Selected.ModifiedUtc = DateTime.UtcNow;

        // With sign-in on, the local secret store is left alone; only the HasStoredCredentials
        // flag is updated.
        if (_auth.IsEnabled)
        {
            bool enteredAny = !string.IsNullOrWhiteSpace(enteredUsername)
                              || !string.IsNullOrEmpty(enteredPassword);

            Selected.HasStoredCredentials = enteredAny || previouslyStored;
        }
        else if (!string.IsNullOrEmpty(Selected.Password))
        {
            // The password goes into the secret store and is blanked on the row before the list is
            // written, so the saved row has an empty password.
            _secretStore.Save(CredKeyFor(Selected), Selected.Username, Selected.Password);
            Selected.Password = "";
        }
        else
        {
            // Password was cleared in the editor — also remove any stored entry
            // so the user isn't silently falling back to saved creds.
            _secretStore.Delete(CredKeyFor(Selected));
        }

        try
        {
            await _storage.SaveRootAsync(new ConfigRoot
            {
                Groups = Groups.ToList(),
                Connections = Connections.ToList()
            });

            // If the edited row moved out of the group being shown, the filter switches to All so
            // the reload still finds and reselects it.
            if (SelectedGroup is { IsAll: false } && SelectedGroup.Id != Selected.GroupId)
                SelectedGroup = GroupFilters.First();
            // LoadAsync handles storage errors itself, so this catch mainly covers a failed
            // SaveRootAsync. In that case edit mode stays on and the user can retry.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Save Edits Failed", ex.Message);
            return;
        }

        IsEditing = false;
        // After the reload Selected is a fresh object, and the buffer is rebuilt from it without
        // the stored password.
        Editable = Selected == null ? null : ConnectionEdit.From(Selected);
        RefreshStoredCredentialStatus();

        _pendingNewConnection = null;
        _previousSelection = null;

        if (SelectedGroup == null)
            SelectedGroup = GroupFilters.First();
        OnChanged(nameof(FilteredConnections));
        UpdateCommandStates();
    }

    /// <summary>Enter inline-edit mode for the currently selected connection.</summary>
    private void BeginEdit(Connection existing)
    {
        // Remembers the row, so CancelEdit can return to it, and clears any pending new row before
        // edit mode starts.
        if (!CanEditLocally) return;

        _previousSelection = existing;
        _pendingNewConnection = null;

        Editable = EditWithStoredPassword(existing);
        IsEditing = true;
        UpdateCommandStates();
    }

    /// <summary>
    /// The stored password fills the editor, so a save without retyping it keeps it and clearing
    /// it removes it.
    /// </summary>
    private ConnectionEdit EditWithStoredPassword(Connection existing)
    {
        var edit = ConnectionEdit.From(existing);
        // The secret store is read only without sign-in. With sign-in, the editor starts with
        // whatever ConnectionEdit.From copies from the row.
        if (!_auth.IsEnabled && _secretStore.Get(CredKeyFor(existing)) is { } stored)
            edit.Password = stored.Password;
        return edit;
    }

    /// <summary>Cancel inline editing and discard changes.</summary>
    private void CancelEdit()
    {
        // A pending new row is removed from the list. The selection then returns to the row chosen
        // before Add, or else to the first visible row.
        if (_pendingNewConnection != null)
        {
            Connection pending = _pendingNewConnection;
            _pendingNewConnection = null;
            Connections.Remove(pending);
            OnChanged(nameof(FilteredConnections));

            if (ReferenceEquals(Selected, pending))
                Selected = _previousSelection ?? FilteredConnections.FirstOrDefault();
            else if (Selected != null && !Connections.Contains(Selected))
                Selected = FilteredConnections.FirstOrDefault();
        }
        else if (Selected != null)
        {
            // For an existing row the buffer is rebuilt from Selected. ApplyTo never ran, so
            // Selected still holds the values from before the edit.
            Editable = ConnectionEdit.From(Selected);
        }
        IsEditing = false;
        _previousSelection = null;
        RefreshStoredCredentialStatus();
        UpdateCommandStates();
    }

    private void EnsureSelectionVisible()
    {
        if (Selected == null) return;
        if (CanDisplayConnection(Selected)) return;

        // Admin toggled to hide restricted rows — fall back to the first accessible
        // connection so the inline-edit pane doesn't reference a hidden row.
        Selected = FilteredConnections.FirstOrDefault();
    }

    /// <summary>
    /// The unsaved new row cannot be deleted; Cancel is the way to drop it.
    /// </summary>
    private bool CanDeleteConnection()
    {
        if (!CanEditLocally)
            return false;
        if (Selected == null)
            return false;
        if (_pendingNewConnection != null && ReferenceEquals(Selected, _pendingNewConnection))
            return false;
        return true;
    }

    /// <summary>
    /// A separate launch Connection is built, so credentials fetched for the launch are never
    /// written onto the row in the list.
    /// </summary>
    private async Task ConnectAsync()
    {
        Connection? connection = Selected;
        if (connection == null) return;

        try
        {
            // The row's own values are the defaults. With sign-in on and local storage they are
            // used unchanged.
            string launchUsername = connection.Username;
            string launchPassword = connection.Password;
            string launchDomain = connection.Domain;

            if (_config.Settings.Storage.Mode == StorageMode.Server)
            {
                // The server session is looked up from Program.Services at each launch. If it is
                // missing, the user gets a dialog instead of a launch.
                if (Program.Services.GetService(typeof(ServerApiSession)) is not ServerApiSession serverApi)
                {
                    await _dialogs.AlertAsync("Launch Failed",
                        "Server credential checkout is not available.");
                    return;
                }

                // Checkout cannot be cancelled. A status error arrives as ServerResponseException
                // and is handled in the catch blocks below.
                ApiCredentialCheckoutResponse? checkout =
                    await serverApi.CheckoutAsync(connection.Id, CancellationToken.None);
                if (checkout is null)
                {
                    await _dialogs.AlertAsync("Launch Failed",
                        "Server did not return credentials for this connection.");
                    return;
                }

                launchUsername = checkout.Username;
                launchPassword = checkout.Password;
                launchDomain   = checkout.Domain;
            }
            else if (!_auth.IsEnabled)
            {
                (string Username, string Password)? stored = _secretStore.Get(CredKeyFor(connection));
                if (stored != null)
                {
                    // An empty stored username keeps the row's username, and a null stored
                    // password keeps the row's password. Example: row user "ops" with stored ("",
                    // "pw") launches as "ops" with "pw".
                    launchUsername = string.IsNullOrEmpty(stored.Value.Username)
                                         ? launchUsername
                                         : stored.Value.Username;
                    launchPassword = stored.Value.Password ?? launchPassword;
                }
            }

            Connection launchConnection = new()
            {
                Id       = connection.Id,
                Name     = connection.Name,
                Host     = connection.Host,
                Port     = connection.Port,
                Domain   = launchDomain,
                Username = launchUsername,
                Password = launchPassword
            };

            await _launcher.LaunchAsync(launchConnection);
        }
        catch (ServerResponseException ex) when (ex.StatusCode == 402)
        {
            // 402: checkout rejected by the license gate. Reclaim the staged
            // temporary launch credential before the session can start.
            try { _launcher.RevokeCredentials(connection.Id); }
            catch (System.Exception cleanupEx)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "RDP credential cleanup failed ({0}).", cleanupEx.GetType().Name);
            }
            await _dialogs.AlertAsync("License required",
                "Connection launch requires a valid server license and "
                + "available license seats. Ask an administrator to review "
                + "Administration → Licenses.");
        }
        catch (ServerResponseException ex) when (ex.StatusCode is 403 or 404)
        {
            // Assignment rejected (or access revoked since the last roster load).
            try { _launcher.RevokeCredentials(connection.Id); }
            catch (System.Exception cleanupEx)
            {
                // When the cleanup throws, this message replaces the usual advice to refresh, and
                // the method returns.
                System.Diagnostics.Trace.TraceWarning(
                    "Revoked RDP credential cleanup failed ({0}).", cleanupEx.GetType().Name);
                await _dialogs.AlertAsync("Access denied",
                    "Access to this connection was denied. Its temporary credential could not be removed "
                    + "immediately; the cleanup helper will retry.");
                return;
            }
            await _dialogs.AlertAsync("Access denied",
                "This connection is no longer available to you. Refresh your "
                + "connections to update the list.");
        }
        catch (RemoteDesktopConnectionException connectionEx)
        {
            // Launcher failures carry their own messages and are shown as they are. Any other
            // error gets the generic "Launch Failed" text.
            await _dialogs.AlertAsync("Couldn't connect", connectionEx.Message);
        }
        catch (RemoteDesktopSessionEndedException sessionEx)
        {
            await _dialogs.AlertAsync("Remote desktop session ended", sessionEx.Message);
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Launch Failed",
                "Unable to start the remote desktop client. " + ex.Message);
        }
    }

    /// <summary>
    /// Confirms first, then removes the secret-store entry (without sign-in only) and the row.
    /// SaveAllAsync writes the whole list and reloads.
    /// </summary>
    private async Task DeleteConnectionAsync()
    {
        if (!CanEditLocally || Selected == null) return;

        if (!await _dialogs.ConfirmAsync("Delete Connection",
                $"Are you sure you want to delete “{Selected.Name}”?", "Delete", "Cancel"))
            return;

        if (!_auth.IsEnabled)
            _secretStore.Delete(CredKeyFor(Selected));

        Connections.Remove(Selected);
        _pendingNewConnection = null;
        _previousSelection = null;
        await WithErrorDialog(SaveAllAsync, "Delete Failed");
        // The reload may have reselected something, but the selection is reset to the first
        // visible row and edit mode ends.
        Selected = FilteredConnections.FirstOrDefault();
        IsEditing = false;
        Editable = Selected == null ? null : ConnectionEdit.From(Selected);
        RefreshStoredCredentialStatus();
        UpdateCommandStates();
        OnChanged(nameof(FilteredConnections));
    }

    /// <summary>
    /// The new row goes into the group being shown. For All or Ungrouped that Id is null, so the
    /// row has no group.
    /// </summary>
    private void AddConnection()
    {
        if (!CanEditLocally) return;

        _previousSelection = Selected;

        DateTime now = DateTime.UtcNow;
        Connection newConnection = new()
        {
            Name = "New Connection",
            GroupId = SelectedGroup?.Id,
            CreatedUtc = now,
            ModifiedUtc = now
        };

        Connections.Add(newConnection);

        // A new row is in no user's AllowedConnectionIds, so with sign-in on an admin's view is
        // widened, or the row would be filtered out.
        if (!_showAllConnections && IsAdmin)
            ShowAllConnections = true;
        // A search text would filter it out as well.
        Filter = "";

        OnChanged(nameof(FilteredConnections));

        // Widening the view and clearing the search make the new row visible here, which the
        // null-forgiving use below relies on.
        Selected = FilteredConnections.FirstOrDefault(x => x.Id == newConnection.Id);
        Editable = ConnectionEdit.From(Selected!);
        IsEditing = true;

        // This is set only after IsEditing, so CancelEdit and CanDeleteConnection can recognise
        // the row as unsaved.
        _pendingNewConnection = Selected;

        UpdateCommandStates();
    }
    /// <summary>
    /// Sets HasStoredPassword from the flag with sign-in on, or from a secret-store lookup without
    /// it, and to false when nothing is selected.
    /// </summary>
    private void RefreshStoredCredentialStatus()
    {
        if (Selected == null)
        {
            HasStoredPassword = false;
            return;
        }

        if (_auth.IsEnabled)
        {
            HasStoredPassword = Selected.HasStoredCredentials;
            return;
        }

        HasStoredPassword = _secretStore.Get(CredKeyFor(Selected)) != null;
    }

    private async Task ForgetPasswordAsync()
    {
        if (!CanEditLocally || Selected == null) return;

        if (!await _dialogs.ConfirmAsync("Forget Stored Password",
                $"Remove the stored password for “{Selected.Name}”?", "Forget", "Cancel"))
            return;

        // With sign-in the row's password and flag are cleared and the whole list is saved, which
        // also reloads. Without sign-in only the secret-store entry is deleted.
        if (_auth.IsEnabled)
        {
            Selected.Password = "";
            Selected.HasStoredCredentials = false;
            await WithErrorDialog(SaveAllAsync, "Forget Stored Password Failed");
        }
        else
        {
            _secretStore.Delete(CredKeyFor(Selected));
        }
        HasStoredPassword = false;
        UpdateCommandStates();
    }

    /// <summary>
    /// Must run after any change to state that a command predicate reads, or buttons keep their old
    /// enabled state.
    /// </summary>
    private void UpdateCommandStates()
    {
        SaveAllCommand.RaiseCanExecuteChanged();
        SaveEditsCommand.RaiseCanExecuteChanged();
        CancelEditCommand.RaiseCanExecuteChanged();
        EditCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        AddCommand.RaiseCanExecuteChanged();
        ForgetPasswordCommand.RaiseCanExecuteChanged();
        ConnectCommand.RaiseCanExecuteChanged();
    }

    private void OnConnectionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Clear raises a Reset whose NewItems is null, so it only refreshes the assignment state.
        if (e.NewItems != null)
        {
            foreach (Connection conn in e.NewItems)
                UpdateConnectionGroupName(conn);
        }

        UpdateAssignmentState();
    }

    private void UpdateConnectionGroupName(Connection connection)
    {
        // A GroupId that matches no group, including null, is labelled Ungrouped.
        var groupName = Groups.FirstOrDefault(group => group.Id == connection.GroupId)?.Name;
        connection.GroupDisplayName = groupName ?? "Ungrouped";
    }

    private void UpdateAssignmentState()
    {
        // The message text is constant; it is announced again alongside the flag.
        IsAssignmentRequired = IsAssignmentRestricted && Connections.Count == 0;
        OnChanged(nameof(AssignmentRequiredMessage));
    }

    private async Task ShowAboutDialogAsync()
    {
        string version    = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "Unknown";
        int    year       = DateTime.Now.Year;
        string licenseInfo = _licenseInfo.Value;

        var dialog = new AboutDialog(version, year, licenseInfo);
        Avalonia.Controls.Window? owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        // With no main window to own the dialog, a plain alert with the version is shown instead.
        if (owner == null)
        {
            string message = $"Cynovik Remote Manager\nVersion {version}\n\n© {year} Brirolin Ltd.";
            await _dialogs.AlertAsync("About Cynovik Remote Manager", message);
            return;
        }

        await dialog.ShowDialog(owner);
    }

    private string LoadLicenseInfo()
    {
        const string resourceName = "Cynovik.RemoteManager.Resources.ThirdPartyLicenses.txt";
        using System.IO.Stream? stream = typeof(App).Assembly.GetManifestResourceStream(resourceName);
        // A missing resource yields a message instead of an exception, so the About dialog still
        // opens.
        if (stream == null)
            return "License information resource not found.";

        using var reader = new System.IO.StreamReader(stream);
        return reader.ReadToEnd();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling member's name when no name is passed. Every call in
    /// this class passes nameof explicitly.
    /// </summary>
    private void OnChanged([CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Only StorageException becomes a dialog with the given title. Any other exception reaches the
    /// caller.
    /// </summary>
    private async Task WithErrorDialog(Func<Task> action, string title)
    {
        try
        {
            await action();
        }
        catch (StorageException ex)
        {
            await _dialogs.AlertAsync(title, ex.Message);
        }
    }
}
