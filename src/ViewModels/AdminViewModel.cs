/*
 * Backs an admin screen by loading a dashboard from the admin service into observable lists of
 * users, connections and groups, and by keeping a selected user, connection and group whose
 * details are loaded on demand. Selecting a connection or a user starts a background load with its
 * own CancellationTokenSource, and a result is applied only while that source is still the current
 * one, so a newer selection wins over a slower, older load. Connection edits are detected by
 * comparing a JSON snapshot of the draft, and user assignment edits by a set of connection ids
 * that item toggles keep up to date. Successful user, license, connection and assignment changes
 * usually end in LoadAsync, which rebuilds every list and restores selections by id, while group
 * edits reload only the groups. Derived properties are announced by hand from the setters they
 * depend on, so any new computed property must be added to those setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.ViewModels;

public sealed class AdminViewModel : IDisposable, INotifyPropertyChanged
{
    private readonly IAdminService _adminService;
    private readonly IStorageProvider _storage;
    private readonly ILicenseAuthority _licenseAuthority;
    private AdminDashboard? _dashboard;
    private Bitmap? _qrBitmap;
    private string _userFilter = string.Empty;
    private string _userAssignmentConnectionFilter = string.Empty;
    private string _userAssignmentGroupFilter = string.Empty;
    private string _connectionFilter = string.Empty;
    private string _groupFilter = string.Empty;
    private ConnectionSummary? _selectedConnection;
    private ConnectionEdit? _connectionDraft;
    /// <summary>
    /// JSON of the draft as it was when last assigned or saved; HasConnectionChanges compares a
    /// fresh serialization against it.
    /// </summary>
    private string? _connectionBaseline;
    private bool _isCreatingConnection;
    private bool _isConnectionBusy;
    /// <summary>
    /// Source for the connection detail load in flight; its identity, not just its token, decides
    /// whether a finished load is still current.
    /// </summary>
    private CancellationTokenSource? _connectionLoadCts;
    /// <summary>
    /// Connection to select after the next LoadAsync, set before the reloads that follow a save or
    /// clone; LoadAsync reads it once and resets it to null.
    /// </summary>
    private Guid? _pendingSelectedConnectionId;
    /// <summary>
    /// Same role as _connectionLoadCts, for the selected user's assignment load.
    /// </summary>
    private CancellationTokenSource? _userAssignmentsCts;
    private bool _isUserAssignmentsBusy;
    /// <summary>
    /// True while option items are rebuilt, so their initial IsAssigned values are not counted as
    /// user edits.
    /// </summary>
    private bool _suppressAssignmentChangeNotifications;
    /// <summary>
    /// Connection ids currently assigned to the selected user, kept in step with item toggles and
    /// sent as they are when assignments are saved.
    /// </summary>
    private HashSet<Guid> _assignedConnectionIds = new();
    private Group? _selectedGroup;
    private bool _isGroupBusy;
    private bool _hasUserAssignmentChanges;
    private LicenseSummary? _license;
    private AdminUserItem? _selectedUser;
    /// <summary>
    /// True while LoadAsync clears and refills Users; the SelectedUser setter ignores every
    /// assignment made during that window.
    /// </summary>
    private bool _refreshingUsers;
    private string? _totpSecretDisplay;
    private string? _totpUriDisplay;
    private string? _temporaryPasswordDisplay;

    public SharedCredentialsViewModel Credentials { get; }
    public AuditViewModel Audit { get; }
    public bool SupportsSharedCredentials => Credentials.IsSupported;
    public bool SupportsRdmImport => _adminService.SupportsRdmImport;

    /// <summary>
    /// Passes straight to the service; unlike most operations here it does not reload the dashboard
    /// afterwards.
    /// </summary>
    public Task<ApiRdmImportResult> ImportRdmAsync(ApiRdmImportRequest request, CancellationToken ct)
        => _adminService.ImportRdmAsync(request, ct);

    /// <summary>
    /// Create mode counts as a change even while the blank draft is untouched. Otherwise the draft
    /// is reserialized on each read: if a loaded draft has Name "A" and is edited to "B", the JSON
    /// differs and this is true; editing it back to "A" makes it false again.
    /// </summary>
    public bool HasConnectionChanges
    {
        get
        {
            if (IsCreatingConnection)
            {
                return true;
            }

            if (ConnectionDraft == null)
            {
                return false;
            }

            return System.Text.Json.JsonSerializer.Serialize(ConnectionDraft) != _connectionBaseline;
        }
    }

    /// <summary>
    /// Covers the same three sources that SavePendingChangesAsync writes, in the same order.
    /// </summary>
    public bool HasUnsavedChanges => HasConnectionChanges || HasUserAssignmentChanges || Credentials.HasChanges;

    public string UserFilter
    {
        get => _userFilter;
        set
        {
            // An equal value returns early, so no notifications fire for it.
            if (_userFilter == value)
                return;

            _userFilter = value;
            OnPropertyChanged(nameof(UserFilter));
            // FilteredUsers is recomputed on every read, so it has to be announced whenever the
            // filter text changes.
            OnPropertyChanged(nameof(FilteredUsers));
        }
    }

    public string UserAssignmentConnectionFilter
    {
        get => _userAssignmentConnectionFilter;
        set
        {
            if (_userAssignmentConnectionFilter == value)
            {
                return;
            }

            _userAssignmentConnectionFilter = value;
            OnPropertyChanged(nameof(UserAssignmentConnectionFilter));
            OnPropertyChanged(nameof(FilteredUserConnectionOptions));
        }
    }

    public string UserAssignmentGroupFilter
    {
        get => _userAssignmentGroupFilter;
        set
        {
            if (_userAssignmentGroupFilter == value)
            {
                return;
            }

            _userAssignmentGroupFilter = value;
            OnPropertyChanged(nameof(UserAssignmentGroupFilter));
            OnPropertyChanged(nameof(FilteredUserConnectionGroups));
        }
    }

    /// <summary>
    /// A blank or null filter matches everything. Otherwise the filter is trimmed and looked for as
    /// a case-insensitive substring, and null text never matches: filter " ann " matches "Joanne"
    /// but not a null display name.
    /// </summary>
    private static bool MatchesFilter(string? text, string? filter)
    {
        return string.IsNullOrWhiteSpace(filter) ||
               (text?.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// A user is shown when either the email or the display name matches.
    /// </summary>
    public IEnumerable<AdminUserItem> FilteredUsers => Users.Where(user =>
        MatchesFilter(user.Email, UserFilter) ||
        MatchesFilter(user.DisplayName, UserFilter));

    public IEnumerable<UserConnectionAssignmentItem> FilteredUserConnectionOptions => UserConnectionOptions
        .Where(item =>
            MatchesFilter(item.Name, UserAssignmentConnectionFilter) ||
            MatchesFilter(item.GroupName, UserAssignmentConnectionFilter));

    public IEnumerable<UserConnectionAssignmentGroup> FilteredUserConnectionGroups => UserConnectionGroups
        .Where(group => MatchesFilter(group.Name, UserAssignmentGroupFilter));

    public string ConnectionFilter
    {
        get => _connectionFilter;
        set
        {
            if (_connectionFilter == value)
                return;

            _connectionFilter = value;
            OnPropertyChanged(nameof(ConnectionFilter));
            OnPropertyChanged(nameof(FilteredConnections));
            // Announced again so a list that just received a new FilteredConnections sequence
            // re-reads the selection; the field itself is not changed.
            OnPropertyChanged(nameof(SelectedConnection));
        }
    }

    public string GroupFilter
    {
        get => _groupFilter;
        set
        {
            if (_groupFilter == value)
                return;

            _groupFilter = value;
            OnPropertyChanged(nameof(GroupFilter));
            OnPropertyChanged(nameof(FilteredGroups));
            OnPropertyChanged(nameof(SelectedGroup));
        }
    }

    /// <summary>
    /// A blank filter shows every connection; otherwise the trimmed filter must appear in the name
    /// or the group name, ignoring case.
    /// </summary>
    public IEnumerable<ConnectionSummary> FilteredConnections => Connections
        .Where(c => string.IsNullOrWhiteSpace(ConnectionFilter) ||
                    c.Name.Contains(ConnectionFilter.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    c.GroupName.Contains(ConnectionFilter.Trim(), StringComparison.OrdinalIgnoreCase));

    public IEnumerable<Group> FilteredGroups => Groups
        .Where(g => string.IsNullOrWhiteSpace(GroupFilter) ||
                    g.Name.Contains(GroupFilter.Trim(), StringComparison.OrdinalIgnoreCase));

    public ConnectionSummary? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            // Equals decides whether this is a change, so a summary equal to the current one
            // neither notifies nor reloads; LoadAsync covers that case by reloading explicitly.
            if (!Equals(_selectedConnection, value))
            {
                _selectedConnection = value;
                OnPropertyChanged(nameof(SelectedConnection));
                // Choosing an existing connection always leaves create mode; the detail load that
                // follows replaces the draft, and a null value just clears it.
                IsCreatingConnection = false;
                LoadSelectedConnection(value?.Id);
            }
        }
    }

    public ConnectionEdit? ConnectionDraft
    {
        get => _connectionDraft;
        private set
        {
            // Only a different instance resets the baseline, so reassigning the same draft object
            // keeps its pending edits counted as changes.
            if (_connectionDraft != value)
            {
                _connectionDraft = value;
                _connectionBaseline = value == null
                    ? null
                    : System.Text.Json.JsonSerializer.Serialize(value);
                OnPropertyChanged(nameof(ConnectionDraft));
                OnPropertyChanged(nameof(HasConnectionSelection));
            }
        }
    }

    public bool IsCreatingConnection
    {
        get => _isCreatingConnection;
        private set
        {
            if (_isCreatingConnection != value)
            {
                _isCreatingConnection = value;
                OnPropertyChanged(nameof(IsCreatingConnection));
                OnPropertyChanged(nameof(HasConnectionSelection));
            }
        }
    }

    public bool IsConnectionBusy
    {
        get => _isConnectionBusy;
        private set
        {
            if (_isConnectionBusy != value)
            {
                _isConnectionBusy = value;
                OnPropertyChanged(nameof(IsConnectionBusy));
            }
        }
    }

    /// <summary>
    /// True while a draft is loaded or a new connection is being created.
    /// </summary>
    public bool HasConnectionSelection => ConnectionDraft != null || IsCreatingConnection;

    public ObservableCollection<AdminUserItem> Users { get; } = new();

    public ObservableCollection<ConnectionSummary> Connections { get; } = new();

    public ObservableCollection<Group> Groups { get; } = new();

    public ObservableCollection<UserConnectionAssignmentItem> UserConnectionOptions { get; } = new();

    public ObservableCollection<UserConnectionAssignmentGroup> UserConnectionGroups { get; } = new();

    public bool HasConnectionOptions => UserConnectionOptions.Count > 0;

    /// <summary>
    /// Counts by scanning the items on every read.
    /// </summary>
    public int AssignedConnectionCount => UserConnectionOptions.Count(x => x.IsAssigned);

    public bool HasUserConnections => AssignedConnectionCount > 0;

    /// <summary>
    /// These three message flags never show together: no user gives the select message; a user with
    /// options but none assigned gives the empty message; a user with no options gives the
    /// no-options message; the last two stay hidden while assignments load.
    /// </summary>
    public bool ShowSelectUserMessage => SelectedUser == null;

    public bool ShowEmptyUserConnectionsMessage =>
        SelectedUser != null && !IsUserAssignmentsBusy && HasConnectionOptions && !HasUserConnections;

    public bool ShowNoConnectionOptionsMessage =>
        SelectedUser != null && !IsUserAssignmentsBusy && !HasConnectionOptions;

    public bool HasUserAssignmentChanges
    {
        get => _hasUserAssignmentChanges;
        private set
        {
            if (_hasUserAssignmentChanges == value)
            {
                return;
            }

            _hasUserAssignmentChanges = value;
            OnPropertyChanged(nameof(HasUserAssignmentChanges));
            OnPropertyChanged(nameof(CanSaveUserAssignments));
        }
    }

    /// <summary>
    /// Saving is blocked while assignments load or save, even when edits are pending.
    /// </summary>
    public bool CanSaveUserAssignments => HasUserAssignmentChanges && !IsUserAssignmentsBusy;

    public bool IsUserAssignmentsBusy
    {
        get => _isUserAssignmentsBusy;
        private set
        {
            if (_isUserAssignmentsBusy == value)
            {
                return;
            }

            _isUserAssignmentsBusy = value;
            OnPropertyChanged(nameof(IsUserAssignmentsBusy));
            // Several message flags depend on the busy state, so all of them are re-announced.
            UpdateUserAssignmentState();
        }
    }

    public Group? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (!Equals(_selectedGroup, value))
            {
                _selectedGroup = value;
                OnPropertyChanged(nameof(SelectedGroup));
                OnPropertyChanged(nameof(CanRenameSelectedGroup));
                OnPropertyChanged(nameof(CanDeleteSelectedGroup));
            }
        }
    }

    /// <summary>
    /// Prepends an "Ungrouped" entry with a null id so a connection without a group has a choice;
    /// new objects are built from Groups on every read.
    /// </summary>
    public IEnumerable<GroupChoice> ConnectionGroups =>
        new[] { new GroupChoice(null, "Ungrouped", false) }
            .Concat(Groups.Select(g => new GroupChoice(g.Id, g.Name, false)));

    public bool CanRenameSelectedGroup => SelectedGroup != null;

    public bool CanDeleteSelectedGroup => SelectedGroup != null;

    public bool IsGroupBusy
    {
        get => _isGroupBusy;
        private set
        {
            if (_isGroupBusy != value)
            {
                _isGroupBusy = value;
                OnPropertyChanged(nameof(IsGroupBusy));
            }
        }
    }

    public LicenseSummary? License
    {
        get => _license;
        private set
        {
            if (_license != value)
            {
                _license = value;
                OnPropertyChanged(nameof(License));
                OnPropertyChanged(nameof(IsLicenseValid));
                OnPropertyChanged(nameof(CanCreateUsers));
                OnPropertyChanged(nameof(LicenseStatusMessage));
                OnPropertyChanged(nameof(LicenseSeatSummary));
            }
        }
    }

    public AdminUserItem? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // During a Users refill any value is ignored, including nulls from bound controls;
            // LoadAsync restores the selection itself afterwards.
            if (_refreshingUsers)
            {
                return;
            }

            // Refuses a null while the current user still exists but is hidden by the filter, so
            // filtering the row out of view keeps the selection and its assignment panel.
            if (value == null && _selectedUser != null &&
                Users.Contains(_selectedUser) &&
                !FilteredUsers.Contains(_selectedUser))
            {
                return;
            }

            // On a real change (by reference) the dependent labels are announced and the
            // assignments reload, which discards unsaved assignment toggles.
            if (!ReferenceEquals(_selectedUser, value))
            {
                _selectedUser = value;
                OnPropertyChanged(nameof(SelectedUser));
                OnPropertyChanged(nameof(HasSelectedUser));
                OnPropertyChanged(nameof(CanChangeSelectedUserLicense));
                OnPropertyChanged(nameof(UserActiveActionLabel));
                OnPropertyChanged(nameof(UserLicenseActionLabel));
                OnPropertyChanged(nameof(ShowSelectUserMessage));
                OnPropertyChanged(nameof(ShowEmptyUserConnectionsMessage));
                LoadSelectedUserAssignments(value?.Id);
            }
        }
    }

    public bool HasSelectedUser => SelectedUser != null;

    /// <summary>
    /// License changes are offered only for users in the Standard role.
    /// </summary>
    public bool CanChangeSelectedUserLicense =>
        SelectedUser?.Role == UserRole.Standard;

    public string UserActiveActionLabel =>
        (SelectedUser?.IsActive ?? false) ? "Deactivate User" : "Activate User";

    public string UserLicenseActionLabel =>
        (SelectedUser?.HasLicense ?? false) ? "Remove License" : "Assign License";

    public string? TotpSecretDisplay
    {
        get => _totpSecretDisplay;
        private set
        {
            if (_totpSecretDisplay != value)
            {
                _totpSecretDisplay = value;
                OnPropertyChanged(nameof(TotpSecretDisplay));
            }
        }
    }

    public string? TotpUriDisplay
    {
        get => _totpUriDisplay;
        private set
        {
            if (_totpUriDisplay != value)
            {
                _totpUriDisplay = value;
                OnPropertyChanged(nameof(TotpUriDisplay));
            }
        }
    }

    public Bitmap? TotpQrBitmap
    {
        get => _qrBitmap;
        private set
        {
            // The setter disposes the previous bitmap, so this view model owns it: setting null
            // releases it, and no one may use an old bitmap after it is replaced.
            if (!ReferenceEquals(_qrBitmap, value))
            {
                _qrBitmap?.Dispose();
                _qrBitmap = value;
                OnPropertyChanged(nameof(TotpQrBitmap));
            }
        }
    }

    public string? TemporaryPasswordDisplay
    {
        get => _temporaryPasswordDisplay;
        private set
        {
            if (_temporaryPasswordDisplay != value)
            {
                _temporaryPasswordDisplay = value;
                OnPropertyChanged(nameof(TemporaryPasswordDisplay));
                OnPropertyChanged(nameof(HasTemporaryPassword));
            }
        }
    }

    public bool HasTemporaryPassword => !string.IsNullOrWhiteSpace(TemporaryPasswordDisplay);

    public bool IsLicenseValid => License?.IsValid ?? false;

    public bool CanCreateUsers => IsLicenseValid;

    public string LicenseStatusMessage
    {
        get
        {
            // A valid license shows its expiry date when there is one; an invalid one shows its
            // own message, or "License not installed." when that is blank.
            if (License is { } l)
            {
                if (l.IsValid)
                {
                    return l.ExpiresUtc is { } expires
                        ? $"Active — expires {expires:yyyy-MM-dd}."
                        : "Active.";
                }

                return string.IsNullOrWhiteSpace(l.Message) ? "License not installed." : l.Message!;
            }

            return "License information unavailable.";
        }
    }

    public string LicenseSeatSummary
    {
        get
        {
            // A missing license gives an empty summary. An invalid one shows the raw total, for
            // example "3/0 seats in use — import a valid license"; a valid license with TotalSeats
            // 0 shows "3/Unlimited seats in use".
            if (License is not { } l)
            {
                return string.Empty;
            }

            if (!l.IsValid)
            {
                return $"{l.AssignedSeats}/{l.TotalSeats} seats in use — import a valid license";
            }

            return $"{l.AssignedSeats}/{(l.TotalSeats > 0 ? l.TotalSeats.ToString() : "Unlimited")} seats in use";
        }
    }

    public AdminViewModel(IAdminService adminService, IStorageProvider storage, ILicenseAuthority licenseAuthority)
    {
        _adminService = adminService;
        Credentials = new SharedCredentialsViewModel(adminService);
        Audit = new AuditViewModel(adminService);
        // The filtered views are computed on every read, so any change to a source collection
        // re-announces the matching view.
        Users.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FilteredUsers));
        UserConnectionOptions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FilteredUserConnectionOptions));
        UserConnectionGroups.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FilteredUserConnectionGroups));
        Connections.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FilteredConnections));
        Groups.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FilteredGroups));
        _storage = storage;
        _licenseAuthority = licenseAuthority;
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        ClearTransientTotp();

        // A pending id from a save or clone wins over the current selection, and it is reset so it
        // applies to this load only.
        var targetConnectionId = _pendingSelectedConnectionId ?? SelectedConnection?.Id;
        _pendingSelectedConnectionId = null;
        // The in-flight detail load is cancelled and the draft dropped before the lists change, so
        // no stale draft lands afterwards; any unsaved draft edits are discarded here.
        CancelPendingConnectionLoad();
        ConnectionDraft = null;

        // Exceptions propagate to the caller; if this call throws, the draft is already cleared
        // but the lists keep their old content.
        var dashboard = await _adminService.LoadDashboardAsync(ct);
        _dashboard = dashboard;

        License = dashboard.License;

        // Remembered before the refill because the new items are new objects, so the selection is
        // found again by id.
        var targetUserId = SelectedUser?.Id;
        _refreshingUsers = true;
        try
        {
            Users.Clear();
            foreach (var u in dashboard.Users)
            {
                Users.Add(new AdminUserItem
                {
                    Id = u.Id,
                    Email = u.Email,
                    DisplayName = u.DisplayName,
                    Role = u.Role,
                    IsActive = u.IsActive,
                    HasLicense = u.HasLicense,
                    ConnectionCount = u.ConnectionCount,
                    CreatedUtc = u.CreatedUtc,
                    LastLoginUtc = u.LastLoginUtc
                });
            }
        }
        finally
        {
            _refreshingUsers = false;
        }

        // Falls back to the first user only when nothing was selected; if the selected user no
        // longer exists, newUser is null and the selection clears.
        var newUser = targetUserId is { } uid
            ? Users.FirstOrDefault(u => u.Id == uid)
            : Users.FirstOrDefault();
        // When the old and new selections compare equal (both null, for example) the setter would
        // do nothing, so the assignments are reloaded explicitly.
        if (!Equals(_selectedUser, newUser))
        {
            SelectedUser = newUser;
        }
        else
        {
            LoadSelectedUserAssignments(newUser?.Id);
        }

        Connections.Clear();
        foreach (var c in dashboard.Connections)
            Connections.Add(c);

        // Groups are reloaded here as well, so the group picker matches the refreshed connections.
        await LoadGroupsAsync(ct);

        await Credentials.LoadAsync(ct);
        OnPropertyChanged(nameof(SupportsSharedCredentials));

        ConnectionSummary? newConn = null;
        // If the target id is gone, newConn stays null and the selection is cleared; the first
        // connection is used only when there was no target.
        if (targetConnectionId is { } connId)
        {
            newConn = Connections.FirstOrDefault(c => c.Id == connId);
        }
        else if (Connections.Count > 0)
        {
            newConn = Connections.First();
        }

        // The draft was cleared above, so an unchanged selection still needs its detail reloaded;
        // a changed one reloads through the setter.
        if (!Equals(SelectedConnection, newConn))
        {
            SelectedConnection = newConn;
        }
        else if (newConn != null)
        {
            LoadSelectedConnection(newConn.Id);
        }

        OnPropertyChanged(nameof(Users));
        OnPropertyChanged(nameof(Connections));
        // An equal summary keeps the selection without a change event, so bound lists, whose items
        // were just replaced, re-read it here, as after a filter change.
        OnPropertyChanged(nameof(SelectedConnection));
    }

    /// <summary>
    /// Reads groups from the admin service when it is enabled, otherwise from local storage, and
    /// lists them by name. The previous selection is restored by id, with a fallback to the first
    /// group, so a non-empty list always has a selected group.
    /// </summary>
    private async Task LoadGroupsAsync(CancellationToken ct)
    {
        var selectedId = SelectedGroup?.Id;
        IReadOnlyList<Group> groups = _adminService.IsEnabled
            ? await _adminService.GetGroupsAsync(ct)
            : await _storage.GetGroupsAsync(ct);

        Groups.Clear();
        foreach (var group in groups.OrderBy(g => g.Name))
        {
            Groups.Add(group);
        }

        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(ConnectionGroups));

        if (Groups.Count == 0)
        {
            SelectedGroup = null;
            return;
        }

        var toSelect = selectedId is { } gid
            ? Groups.FirstOrDefault(g => g.Id == gid)
            : null;
        SelectedGroup = toSelect ?? Groups.First();
    }

    /// <summary>
    /// Fire-and-forget: the method returns before the draft arrives, and the busy flag shows the
    /// load until it ends.
    /// </summary>
    private void LoadSelectedConnection(Guid? connectionId)
    {
        CancelPendingConnectionLoad();
        ConnectionDraft = null;

        if (connectionId == null)
        {
            return;
        }

        // The new source becomes current before the load starts, so a newer call that replaces it
        // makes this load's result obsolete.
        var cts = new CancellationTokenSource();
        _connectionLoadCts = cts;
        _ = LoadSelectedConnectionAsync(connectionId.Value, cts);
    }

    private async Task LoadSelectedConnectionAsync(Guid connectionId, CancellationTokenSource cts)
    {
        var token = cts.Token;
        try
        {
            IsConnectionBusy = true;
            var draft = await _adminService.LoadConnectionAsync(connectionId, token);
            // Dropped if cancelled or superseded: after selecting A and then B quickly, A's source
            // is cancelled and replaced by B's, so A's late draft never overwrites B's.
            if (token.IsCancellationRequested || !ReferenceEquals(_connectionLoadCts, cts))
            {
                return;
            }

            ConnectionDraft = draft;
        }
        finally
        {
            // Only the current load clears the busy flag, so an older load that finishes late does
            // not hide a newer load's busy state.
            if (ReferenceEquals(_connectionLoadCts, cts))
            {
                IsConnectionBusy = false;
            }
        }
    }

    private void CancelPendingConnectionLoad()
    {
        if (_connectionLoadCts == null)
        {
            return;
        }

        // Any exception from Cancel is ignored, so switching selection always continues.
        try
        {
            _connectionLoadCts.Cancel();
        }
        catch
        {
        }

        _connectionLoadCts.Dispose();
        _connectionLoadCts = null;
        // A cancelled load no longer owns the current source, so its finally block will not clear
        // the flag; it is cleared here instead.
        IsConnectionBusy = false;
    }

    private void LoadSelectedUserAssignments(Guid? userId)
    {
        // Resets to an empty state right away, so the panel never shows the previous user's items
        // while the new ones load.
        CancelPendingUserAssignmentsLoad();
        ClearUserConnectionOptions();
        HasUserAssignmentChanges = false;
        _assignedConnectionIds = new HashSet<Guid>();
        UpdateUserAssignmentState();

        // No user means nothing to load; the panel stays empty and not busy.
        if (userId is not { } id)
        {
            IsUserAssignmentsBusy = false;
            return;
        }

        IsUserAssignmentsBusy = true;
        var cts = new CancellationTokenSource();
        _userAssignmentsCts = cts;
        _ = LoadSelectedUserAssignmentsAsync(id, cts);
    }

    private async Task LoadSelectedUserAssignmentsAsync(Guid userId, CancellationTokenSource cts)
    {
        var token = cts.Token;
        try
        {
            var assignments = await _adminService.GetUserAssignmentsAsync(userId, token);
            // Same supersede check as the connection load: a late result for an earlier user is
            // discarded.
            if (token.IsCancellationRequested || !ReferenceEquals(_userAssignmentsCts, cts))
            {
                return;
            }

            // Replaces the id set with the server's list, so unsaved toggles never carry over from
            // another user.
            _assignedConnectionIds = assignments.Assigned.ToHashSet();
            _suppressAssignmentChangeNotifications = true;
            // Cleared again just before filling, so the lists hold only this result.
            ClearUserConnectionOptions();

            // Options are sorted by group and then by name. Because GroupBy keeps first-appearance
            // order, the groups built below come out in group-name order: options (B, x), (A, y),
            // (A, z) give group A [y, z] and then group B [x].
            foreach (var option in assignments.Options
                         .OrderBy(o => o.GroupName)
                         .ThenBy(o => o.Name))
            {
                var item = new UserConnectionAssignmentItem(
                    option.Id,
                    option.Name,
                    option.GroupName,
                    _assignedConnectionIds.Contains(option.Id));
                // Each item's handler keeps _assignedConnectionIds in step with its checkbox;
                // ClearUserConnectionOptions detaches it again.
                item.PropertyChanged += OnUserConnectionAssignmentChanged;
                UserConnectionOptions.Add(item);
            }

            foreach (var group in UserConnectionOptions
                         .GroupBy(item => item.GroupName, StringComparer.Ordinal))
            {
                UserConnectionGroups.Add(new UserConnectionAssignmentGroup(group.Key, group.ToArray()));
            }

            // Notifications are resumed and the change flag is reset only after every item exists
            // with its loaded state.
            _suppressAssignmentChangeNotifications = false;
            HasUserAssignmentChanges = false;
            UpdateUserAssignmentState();
        }
        finally
        {
            if (ReferenceEquals(_userAssignmentsCts, cts))
            {
                IsUserAssignmentsBusy = false;
            }
        }
    }

    private void CancelPendingUserAssignmentsLoad()
    {
        if (_userAssignmentsCts == null)
        {
            return;
        }

        try
        {
            _userAssignmentsCts.Cancel();
        }
        catch
        {
        }

        _userAssignmentsCts.Dispose();
        _userAssignmentsCts = null;
        IsUserAssignmentsBusy = false;
    }

    private void ClearUserConnectionOptions()
    {
        // The groups are disposed and the item handlers detached before both lists are cleared, so
        // discarded items can no longer change the id set.
        foreach (var group in UserConnectionGroups)
        {
            group.Dispose();
        }

        UserConnectionGroups.Clear();
        foreach (var item in UserConnectionOptions)
        {
            item.PropertyChanged -= OnUserConnectionAssignmentChanged;
        }

        UserConnectionOptions.Clear();
    }

    private void OnUserConnectionAssignmentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores the rebuild phase and every property except IsAssigned.
        if (_suppressAssignmentChangeNotifications || e.PropertyName != nameof(UserConnectionAssignmentItem.IsAssigned))
        {
            return;
        }

        if (sender is UserConnectionAssignmentItem item)
        {
            if (item.IsAssigned)
            {
                _assignedConnectionIds.Add(item.Id);
            }
            else
            {
                _assignedConnectionIds.Remove(item.Id);
            }

            // Any toggle counts as a change, even toggling back: turning an item on and then off
            // leaves the set as loaded, but the flag stays true until a save or reload.
            HasUserAssignmentChanges = true;
            UpdateUserAssignmentState();
        }
    }

    /// <summary>
    /// These flags are all computed from the items and the busy state, so each one is announced
    /// after any change to them.
    /// </summary>
    private void UpdateUserAssignmentState()
    {
        OnPropertyChanged(nameof(HasConnectionOptions));
        OnPropertyChanged(nameof(AssignedConnectionCount));
        OnPropertyChanged(nameof(HasUserConnections));
        OnPropertyChanged(nameof(ShowEmptyUserConnectionsMessage));
        OnPropertyChanged(nameof(ShowNoConnectionOptionsMessage));
        OnPropertyChanged(nameof(CanSaveUserAssignments));
    }

    public Task RefreshGroupsAsync(CancellationToken ct = default) => LoadGroupsAsync(ct);

    public async Task<OperationResult> CreateGroupAsync(string name, CancellationToken ct = default)
    {
        // The name is trimmed first, so a name made only of spaces fails without any storage call.
        var trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return OperationResult.Fail("Group name is required.");
        }

        IsGroupBusy = true;
        try
        {
            // The created group is selected by the id storage returns, after the reload has built
            // the new list.
            var created = await _storage.UpsertGroupAsync(new Group { Name = trimmed }, ct);
            await LoadGroupsAsync(ct);
            SelectedGroup = Groups.FirstOrDefault(g => g.Id == created.Id);
            return OperationResult.Ok();
        }
        catch (StorageException ex)
        {
            return OperationResult.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail(ex.Message);
        }
        finally
        {
            IsGroupBusy = false;
        }
    }

    public async Task<OperationResult> RenameGroupAsync(Group? group, string newName, CancellationToken ct = default)
    {
        if (group == null)
        {
            return OperationResult.Fail("Select a group first.");
        }

        var trimmed = newName.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return OperationResult.Fail("Group name is required.");
        }

        // The comparison is ordinal, so a case-only rename such as "team" to "Team" is still
        // saved, while an identical name succeeds without a call.
        if (string.Equals(group.Name, trimmed, StringComparison.Ordinal))
        {
            return OperationResult.Ok();
        }

        IsGroupBusy = true;
        try
        {
            // A new object carrying the id and the RowVersion from when the group was loaded; the
            // listed group is not changed until the reload.
            var updated = new Group
            {
                Id = group.Id,
                Name = trimmed,
                RowVersion = group.RowVersion
            };
            await _storage.UpsertGroupAsync(updated, ct);
            await LoadGroupsAsync(ct);
            SelectedGroup = Groups.FirstOrDefault(g => g.Id == updated.Id);
            return OperationResult.Ok();
        }
        catch (StorageException ex)
        {
            return OperationResult.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail(ex.Message);
        }
        finally
        {
            IsGroupBusy = false;
        }
    }

    public async Task<OperationResult> DeleteGroupAsync(Group? group, CancellationToken ct = default)
    {
        if (group == null)
        {
            return OperationResult.Fail("Select a group first.");
        }

        IsGroupBusy = true;
        try
        {
            // After the reload the deleted id is gone, so LoadGroupsAsync selects the first
            // remaining group, or none if the list is empty.
            await _storage.DeleteGroupAsync(group.Id, group.RowVersion, ct);
            await LoadGroupsAsync(ct);
            return OperationResult.Ok();
        }
        catch (StorageException ex)
        {
            return OperationResult.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail(ex.Message);
        }
        finally
        {
            IsGroupBusy = false;
        }
    }

    public async Task<bool> BeginCreateConnectionAsync(CancellationToken ct = default)
    {
        // Groups are reloaded first so the group picker is current for the new connection.
        await LoadGroupsAsync(ct);
        CancelPendingConnectionLoad();
        // Clearing the selection runs the setter, which turns off create mode and clears the
        // draft; the blank draft and create mode must therefore be set afterwards, or the setter
        // would undo them.
        SelectedConnection = null;
        // Guid.Empty marks an unsaved connection; this blank draft becomes the baseline, and
        // create mode alone makes it count as a change.
        ConnectionDraft = new ConnectionEdit
        {
            Id = Guid.Empty,
            GroupId = null,
            Name = string.Empty,
            Host = string.Empty,
            Username = string.Empty,
            Password = string.Empty,
            Notes = string.Empty,
            UseSharedCredentials = false,
            RememberPassword = false
        };
        IsCreatingConnection = true;
        return true;
    }

    public async Task<OperationResult> SavePendingChangesAsync(CancellationToken ct)
    {
        // Credentials, then the connection, then assignments: the first failure is returned at
        // once, and saves already made are kept.
        if (Credentials.HasChanges)
        {
            var credsResult = await Credentials.SaveAsync(ct);
            if (!credsResult.Success)
            {
                return credsResult;
            }
        }

        if (HasConnectionChanges && ConnectionDraft != null)
        {
            var saveResult = await _adminService.SaveConnectionAsync(ConnectionDraft, ct);
            if (!saveResult.Success)
            {
                return OperationResult.Fail(saveResult.Error ?? "Failed to save connection.");
            }

            // After a successful save the draft is reloaded from the service so it reflects the
            // stored values; unlike SaveConnectionAsync, the lists are not reloaded here.
            if (saveResult.Connection != null)
            {
                // The new id is written onto the current draft, so it carries the saved id even
                // when the reload returns null and the old instance is kept.
                ConnectionDraft.Id = saveResult.Connection.Id;
                var draft = await _adminService.LoadConnectionAsync(saveResult.Connection.Id, ct);
                if (draft != null)
                {
                    ConnectionDraft = draft;
                }
            }

            // The baseline is taken again because the draft setter resets it only when a different
            // instance is assigned.
            _connectionBaseline = System.Text.Json.JsonSerializer.Serialize(ConnectionDraft);
            IsCreatingConnection = false;
        }

        if (HasUserAssignmentChanges && SelectedUser != null)
        {
            var assignResult = await _adminService.SaveUserAssignmentsAsync(
                SelectedUser.Id,
                _assignedConnectionIds,
                ct);
            if (!assignResult.Success)
            {
                return assignResult;
            }

            HasUserAssignmentChanges = false;
        }

        return OperationResult.Ok();
    }

    public async Task<ConnectionSaveResult> SaveConnectionAsync(CancellationToken ct)
    {
        if (ConnectionDraft == null)
        {
            return new ConnectionSaveResult(false, "Select or create a connection first.", null);
        }

        IsConnectionBusy = true;
        try
        {
            var result = await _adminService.SaveConnectionAsync(ConnectionDraft, ct);
            if (result.Success && result.Connection != null)
            {
                // The pending id makes LoadAsync reselect the saved connection, including the new
                // id of a created one; create mode is cleared before the reload.
                _pendingSelectedConnectionId = result.Connection.Id;
                IsCreatingConnection = false;
                await LoadAsync(ct);
            }

            // A failed save returns without reloading, so the draft keeps its edits for
            // correction.
            return result;
        }
        finally
        {
            IsConnectionBusy = false;
        }
    }

    public async Task<OperationResult> DeleteConnectionAsync(CancellationToken ct = default)
    {
        if (SelectedConnection == null)
        {
            return OperationResult.Fail("Select a connection first.");
        }

        IsConnectionBusy = true;
        try
        {
            var result = await _adminService.DeleteConnectionAsync(SelectedConnection.Id, ct);
            if (result.Success)
            {
                // With no pending id and no selection, LoadAsync has no target and selects the
                // first remaining connection.
                _pendingSelectedConnectionId = null;
                SelectedConnection = null;
                await LoadAsync(ct);
            }

            return result;
        }
        finally
        {
            IsConnectionBusy = false;
        }
    }

    public void CancelConnectionEdit()
    {
        // Edits are discarded by reloading the draft from the service; create mode returns to the
        // selected connection if there is one, or leaves no draft.
        if (IsCreatingConnection)
        {
            IsCreatingConnection = false;
            ConnectionDraft = null;
            if (SelectedConnection != null)
            {
                LoadSelectedConnection(SelectedConnection.Id);
            }
        }
        else if (SelectedConnection != null)
        {
            LoadSelectedConnection(SelectedConnection.Id);
        }
        else
        {
            ConnectionDraft = null;
        }
    }

    public async Task<UserProvisionResult> CreateUserAsync(
        string email,
        string displayName,
        UserRole role,
        bool assignLicense,
        CancellationToken ct)
    {
        // The result is returned for display: LoadAsync begins by clearing the transient TOTP
        // data, so SetTotpResult must be called after this method returns.
        var result = await _adminService.CreateUserAsync(email, displayName, role, assignLicense, ct);
        if (result.Success)
        {
            // Refresh to show the new row.
            await LoadAsync(ct);
        }

        return result;
    }

    public async Task<UserProvisionResult> ResetOtpAsync(Guid userId, CancellationToken ct)
    {
        // Nothing is reloaded, and no TOTP data is stored here; the caller passes the result to
        // SetTotpResult.
        return await _adminService.ResetUserOtpAsync(userId, ct);
    }

    public async Task<OperationResult> SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct)
    {
        var result = await _adminService.SetUserActiveAsync(userId, isActive, ct);
        if (result.Success)
        {
            await LoadAsync(ct);
        }

        return result;
    }

    public async Task<OperationResult> AssignLicenseAsync(Guid userId, bool assign, CancellationToken ct)
    {
        var result = await _adminService.AssignLicenseAsync(userId, assign, ct);
        if (result.Success)
        {
            await LoadAsync(ct);
        }

        return result;
    }

    public async Task<OperationResult> SaveSelectedUserAssignmentsAsync(CancellationToken ct)
    {
        // The user is captured before any await, so the save targets the user selected at the time
        // of the call.
        var user = SelectedUser;
        if (user == null)
        {
            return OperationResult.Fail("Select a user first.");
        }

        IsUserAssignmentsBusy = true;
        try
        {
            // Sends the in-memory id set; after a successful reload the assignments are loaded
            // again from the server.
            var result = await _adminService.SaveUserAssignmentsAsync(user.Id, _assignedConnectionIds, ct);
            if (result.Success)
            {
                HasUserAssignmentChanges = false;
                await LoadAsync(ct);
            }

            return result;
        }
        finally
        {
            IsUserAssignmentsBusy = false;
        }
    }

    public async Task<LicenseOperationResult> ImportLicenseAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return LicenseOperationResult.Fail("License file path is required.");
        }

        // Missing or blank paths fail without opening anything; errors while opening an existing
        // file propagate as exceptions.
        if (!File.Exists(filePath))
        {
            return LicenseOperationResult.Fail("License file not found.");
        }

        // The stream stays open for the whole import and is closed by await using, even when the
        // import fails.
        await using var fs = File.OpenRead(filePath);
        var result = await _licenseAuthority.ImportAsync(fs, ct);
        if (result.Success)
        {
            await LoadAsync(ct);
        }

        return result;
    }

    public async Task<UserAssignments> GetAssignmentsAsync(Guid userId, CancellationToken ct)
    {
        // Reads assignments for any user without touching the selection or the edit state.
        return await _adminService.GetUserAssignmentsAsync(userId, ct);
    }

    public async Task<OperationResult> SaveAssignmentsAsync(Guid userId, IEnumerable<Guid> connectionIds, CancellationToken ct)
    {
        // Saves for any user, not just the selected one; the reload then refreshes the selected
        // user's panel from the server.
        var result = await _adminService.SaveUserAssignmentsAsync(userId, connectionIds, ct);
        if (result.Success)
        {
            await LoadAsync(ct);
        }

        return result;
    }

    public Task<ConnectionUserAssignments> GetConnectionUserAssignmentsAsync(Guid connectionId, CancellationToken ct = default)
        => _adminService.GetConnectionUserAssignmentsAsync(connectionId, ct);

    public async Task<OperationResult> SaveConnectionUserAssignmentsAsync(
        Guid connectionId,
        IEnumerable<Guid> userIds,
        CancellationToken ct = default)
    {
        var result = await _adminService.SaveConnectionUserAssignmentsAsync(connectionId, userIds, ct);
        if (result.Success)
        {
            await LoadAsync(ct);
        }

        return result;
    }

    public async Task<ConnectionCloneResult> CloneConnectionForUsersAsync(
        Guid connectionId,
        IEnumerable<Guid> userIds,
        ConnectionCloneOptions options,
        CancellationToken ct = default)
    {
        var result = await _adminService.CloneConnectionForUsersAsync(connectionId, userIds, options, ct);
        if (result.Success)
        {
            // The source connection stays selected after the reload.
            _pendingSelectedConnectionId = connectionId;
            await LoadAsync(ct);
        }

        return result;
    }

    /// <summary>
    /// Stores transient TOTP secret / QR data for the one-time post-provision display.
    /// </summary>
    public void SetTotpResult(UserProvisionResult result)
    {
        // Cleared first, so a failed result leaves nothing on screen from an earlier provisioning;
        // the QR bitmap is built only when a URI is present.
        ClearTransientTotp();
        if (!result.Success)
        {
            return;
        }

        TotpSecretDisplay = result.Secret;
        TotpUriDisplay = result.TotpUri;
        if (!string.IsNullOrWhiteSpace(result.TotpUri))
        {
            TotpQrBitmap = LoginViewModel.GenerateQrCode(result.TotpUri);
        }

        if (!string.IsNullOrWhiteSpace(result.TemporaryPassword))
        {
            SetTemporaryPassword(result.TemporaryPassword);
        }
    }

    public void ClearTransientTotp()
    {
        TotpSecretDisplay = null;
        TotpUriDisplay = null;
        TotpQrBitmap = null;
        TemporaryPasswordDisplay = null;
    }

    public void SetTemporaryPassword(string? password)
    {
        // Whitespace-only input is stored as null, so HasTemporaryPassword stays false for it.
        TemporaryPasswordDisplay = string.IsNullOrWhiteSpace(password) ? null : password;
    }

    public void Dispose()
    {
        // Child view models are disposed first; the loads are then cancelled, item handlers
        // detached and groups disposed, and the QR bitmap is released through its setter.
        Credentials.Dispose();
        Audit.Dispose();
        CancelPendingUserAssignmentsLoad();
        CancelPendingConnectionLoad();
        ClearUserConnectionOptions();
        TotpQrBitmap = null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every notification, computed properties included, goes through this one helper.
    /// </summary>
    private void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
