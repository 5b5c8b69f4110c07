/*
 * Code-behind for an admin page that turns button clicks and list selections into calls on one
 * AdminViewModel, using an IUiDialogs service for every prompt, confirmation and error message.
 * The constructor first builds the code-made panels and templates into the named hosts, and only
 * then sets the view model as DataContext. The host must call InitializeAsync before the page
 * shows any data. Most handlers follow the same path: check for a selection, ask for confirmation,
 * await the view model, and on failure show its Error text or a fixed fallback. The RDM CSV import
 * and the licence import also drive file pickers and modal dialogs owned by the enclosing window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

using System.Collections.Generic;
using System.IO;
using System;


public partial class AdminPage : UserControl
{
    /// <summary>
    /// The only source of selection and data state; handlers read the current user, group and
    /// connection from it rather than from the list controls.
    /// </summary>
    private readonly AdminViewModel _vm;
    private readonly Cynovik.RemoteManager.Services.IUiDialogs _dialogs;

    // Keep design-time and runtime construction distinct: Avalonia commonly
    // uses a parameterless constructor while generating/rendering partial XAML.
    [Obsolete("For XAML designer only.")]
    public AdminPage() : this(
        new AdminViewModel(
            new Cynovik.RemoteManager.Services.NullAdminService(),
            new Cynovik.RemoteManager.Storage.LocalStorageProvider(new Cynovik.RemoteManager.Storage.JsonLocalStore()),
            new Cynovik.RemoteManager.Services.NullLicenseAuthority()),
        new Cynovik.RemoteManager.Services.UiDialogs(null))
    {
    }

    /// <summary>
    /// Runtime constructor. InitializeComponent must run first because FillBuiltParts writes into
    /// named controls that exist only once the markup is loaded.
    /// </summary>
    public AdminPage(AdminViewModel vm, Cynovik.RemoteManager.Services.IUiDialogs dialogs)
    {
        InitializeComponent();
        FillBuiltParts();
        _vm = vm;
        _dialogs = dialogs;
        // DataContext is assigned after the code-built parts are inserted, so their bindings pick
        // it up through inheritance from the page.
        DataContext = _vm;
    }

    /// <summary>
    /// Exposes the same instance the page binds to, so a host can drive it directly.
    /// </summary>
    public AdminViewModel ViewModel => _vm;

    /// <summary>
    /// The user summary, the connection editor and the shared-credential list and editor are
    /// built in code (AdminPage.UserSummary, .ConnectionEditor and .Templates); they go into the
    /// hosts and lists the markup names.
    /// </summary>
    private void FillBuiltParts()
    {
        UserSummaryHost.Child = BuildUserSummary();
        ConnectionEditorHost.Child = BuildConnectionEditor();
        CredentialEditorHost.Child = Templates.BuildCredentialEditor();
        // The template functions ignore the item argument; each built control gets its values from
        // bindings against the item set as its DataContext.
        GroupList.ItemTemplate = new FuncDataTemplate<Group>((_, _) => Templates.BuildGroupItem());
        CredentialList.ItemTemplate = new FuncDataTemplate<SharedCredentialSummary>((_, _) => Templates.BuildCredentialItem());
        // A group's box assigns or removes all its connections; a partly assigned group shows the
        // third state, and a click on it removes them all.
        UserGroupAssignments.ItemTemplate = new FuncDataTemplate<UserConnectionAssignmentGroup>((_, _) =>
        {
            // The connection-count label sits beside the checkbox, centred vertically and styled
            // with the "muted" class.
            var count = Templates.BuildGroupConnectionCount();
            count.VerticalAlignment = VerticalAlignment.Center;
            count.Classes.Add("muted");
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new CheckBox
                    {
                        // The two-way binding writes a click back to the group item's IsAssigned,
                        // so the checkbox can change the assignment as well as display it.
                        [!CheckBox.IsCheckedProperty] = new Binding("IsAssigned") { Mode = BindingMode.TwoWay },
                        [!CheckBox.ContentProperty] = new Binding("Name")
                    },
                    count
                }
            };
        });
    }

    /// <summary>
    /// Only switches tabs; it loads nothing.
    /// </summary>
    public void ShowLicenses()
    {
        LicensesTab.IsSelected = true;
    }

    /// <summary>
    /// Parent for dialogs and file pickers. The cast holds only while the page sits inside a
    /// Window; otherwise it throws.
    /// </summary>
    private Window Owner => (Window)TopLevel.GetTopLevel(this)!;

    /// <summary>
    /// Loads first so that Connections is filled before a connection is looked up by id.
    /// createConnection takes precedence: if both arguments are given, the create path runs and
    /// connectionId is ignored.
    /// </summary>
    public async Task InitializeAsync(Guid? connectionId = null, bool createConnection = false)
    {
        await _vm.LoadAsync();
        if (connectionId.HasValue || createConnection)
        {
            ConnectionsTab.IsSelected = true;
            if (createConnection)
            {
                if (!await _vm.BeginCreateConnectionAsync())
                    await _dialogs.AlertAsync("Connections", "Unable to start creating a connection.");
                return;
            }
            // An id that is not in the loaded list gives null here, which clears the selection
            // rather than keeping the previous one.
            _vm.SelectedConnection = _vm.Connections.FirstOrDefault(c => c.Id == connectionId);
        }
    }

    private void OnConnectionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // When the list's selection becomes null, the pattern does not match and the view model
        // keeps its previous selection; the same applies to the two handlers below.
        if (sender is ListBox list && list.SelectedItem is ConnectionSummary selected)
            _vm.SelectedConnection = selected;
    }

    private void OnGroupSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox list && list.SelectedItem is Group group)
            _vm.SelectedGroup = group;
    }

    private void OnCredentialSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox list && list.SelectedItem is SharedCredentialSummary selected)
            _vm.Credentials.Selected = selected;
    }

    private void OnAddCredential(object? sender, RoutedEventArgs e) { _vm.Credentials.Create(); }

    private async void OnCancelCredential(object? sender, RoutedEventArgs e) { await _vm.Credentials.CancelAsync(); }

    private async void OnSaveCredential(object? sender, RoutedEventArgs e) { await _vm.Credentials.SaveAsync(); }

    private async void OnDeleteCredential(object? sender, RoutedEventArgs e)
    {
        var draft = _vm.Credentials.Draft;
        // A null draft means nothing is being edited, and Guid.Empty marks a draft that has never
        // been saved, so in either case there is nothing on the server to delete.
        if (draft is null || draft.Id == Guid.Empty) return;
        if (!await _dialogs.ConfirmAsync("Delete credential", "Delete this shared credential? Credentials used by connections cannot be deleted.",
            "Delete", "Cancel")) return;
        await _vm.Credentials.DeleteAsync();
    }

    private AdminUserItem? CurrentUser => _vm.SelectedUser;

    private Group? CurrentGroup => _vm.SelectedGroup;

    /// <summary>
    /// Each step updates stage before it starts, so the catch block can word its message and
    /// diagnostic by the last step reached.
    /// </summary>
    private async void OnImportRdm(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !_vm.SupportsRdmImport) return;
        // Importing is refused while edits are pending, because a successful import ends with a
        // full reload of the catalogue.
        if (_vm.HasUnsavedChanges)
        {
            await _dialogs.AlertAsync("Import connections", "Save or cancel your current edits before importing connections.");
            return;
        }

        // Disabling the button prevents a second import from starting during the first. The
        // finally block re-enables it on every exit, including a cancelled picker.
        button.IsEnabled = false;
        var stage = RdmImportStage.ChooseFile;
        try
        {
            var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Devolutions RDM export",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("CSV export") { Patterns = new[] { "*.csv" } }
                }
            });
            // An empty result means the picker was cancelled.
            if (files.Count != 1) return;

            stage = RdmImportStage.OpenFile;
            RdmImportViewModel import;
            // The stream is disposed as soon as FromStreamAsync returns, so the import view model
            // must have read everything it needs by then. A failure in OpenReadAsync itself is
            // reported as OpenFile.
            using (var input = await files[0].OpenReadAsync())
            {
                stage = RdmImportStage.ReadFile;
                import = await RdmImportViewModel.FromStreamAsync(input, _vm.ImportRdmAsync);
            }
            // The import view model lives only until the preview dialog closes and the optional
            // reload finishes.
            using (import)
            {
                stage = RdmImportStage.OpenPreview;
                await new RdmImportDialog(import).ShowDialog(Owner);
                // The reload runs only when the dialog reports that something may have been saved.
                // A failure here is reported under RefreshCatalogue.
                if (import.ChangesMayHaveBeenSaved)
                {
                    stage = RdmImportStage.RefreshCatalogue;
                    await _vm.LoadAsync();
                }
            }
        }
        catch (Exception ex)
        {
            var message = RdmImportFailurePolicy.Message(stage, ex);
            // InvalidDataException while reading is treated as bad file content: the user sees
            // only the message, with no reference and no diagnostic file.
            if (stage == RdmImportStage.ReadFile && ex is InvalidDataException)
            {
                await _dialogs.AlertAsync("Import connections", message);
                return;
            }
            // The "N" format gives 32 hex digits without hyphens, and [..12] keeps the first 12 as
            // a short reference. The diagnostic path line is appended only when SaveDiagnostic
            // returns a path.
            var reference = Guid.NewGuid().ToString("N")[..12];
            var diagnosticPath = RdmImportFailurePolicy.SaveDiagnostic(reference, stage, ex);
            await _dialogs.AlertAsync("Import connections",
                message + $"\n\nReference: {reference}" + (diagnosticPath is null ? "" : $"\nDiagnostic log: {diagnosticPath}"));
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void OnRefresh(object? sender, RoutedEventArgs e) { await _vm.LoadAsync(); }

    private async void OnAddGroup(object? sender, RoutedEventArgs e)
    {
        // The rename prompt is reused with "New Group" as its starting text. A null or blank
        // answer, such as a cancelled prompt, creates nothing.
        var name = await _dialogs.PromptRenameGroupAsync("New Group", "Create Group");
        if (string.IsNullOrWhiteSpace(name)) return;
        var result = await _vm.CreateGroupAsync(name);
        if (!result.Success) await _dialogs.AlertAsync("Create Group", result.Error ?? "Failed to create group.");
    }

    private async void OnRenameGroup(object? sender, RoutedEventArgs e)
    {
        var group = CurrentGroup;
        if (group is null) { await _dialogs.AlertAsync("Rename Group", "Select a group first."); return; }
        // The prompt starts from the group's current name.
        var name = await _dialogs.PromptRenameGroupAsync(group.Name, "Rename Group");
        if (string.IsNullOrWhiteSpace(name)) return;
        var result = await _vm.RenameGroupAsync(group, name);
        if (!result.Success) await _dialogs.AlertAsync("Rename Group", result.Error ?? "Failed to rename group.");
    }

    private async void OnDeleteGroup(object? sender, RoutedEventArgs e)
    {
        var group = CurrentGroup;
        if (group is null) { await _dialogs.AlertAsync("Delete Group", "Select a group first."); return; }
        if (!await _dialogs.ConfirmAsync("Delete Group", $"Delete “{group.Name}”? Its connections will be kept as ungrouped.",
            "Delete", "Cancel")) return;
        // The group is the one captured before the confirmation, even if the selection changes
        // while the dialog is open.
        var result = await _vm.DeleteGroupAsync(group);
        if (!result.Success) await _dialogs.AlertAsync("Delete Group", result.Error ?? "Failed to delete group.");
    }

    private async void OnRefreshGroups(object? sender, RoutedEventArgs e)
    {
        await _vm.RefreshGroupsAsync();
    }

    private async void OnAddUser(object? sender, RoutedEventArgs e)
    {
        var dlg = new CreateUserDialog();

        // A null result means the dialog was cancelled.
        var result = await dlg.ShowDialog<CreateUserDialogResult?>(Owner);
        if (result is null) return;

        var createResult = await _vm.CreateUserAsync(result.Email, result.DisplayName, result.Role, result.AssignLicense, CancellationToken.None);
        if (!createResult.Success)
        {
            await _dialogs.AlertAsync("Create User", createResult.Error ?? "Failed to create user.");
            return;
        }

        // Any earlier recovery result is cleared before the new temporary password is stored, so
        // the panel does not show the two together.
        _vm.ClearTransientTotp();
        _vm.SetTemporaryPassword(createResult.TemporaryPassword);

        // A null TemporaryPassword selects the message that mentions no password.
        var message = createResult.TemporaryPassword is null
            ? "User created. Ask them to install the client; they'll be prompted to set up their authenticator on first login."
            : "User created. The temporary password is displayed in the panel—share it securely. It expires in 24 hours. They'll be asked to set a new password and enroll an authenticator on first login.";
        await _dialogs.AlertAsync("Create User", message);
    }

    private async void OnResetOtp(object? sender, RoutedEventArgs e)
    {
        if (CurrentUser is null) { await _dialogs.AlertAsync("Recover access", "Select a user first."); return; }
        if (!await _dialogs.ConfirmAsync("Recover access", $"Recover access for {CurrentUser.Email}? Their password and authenticator will be replaced and sessions signed out. A recovery password will expire in 30 minutes.",
            "Recover", "Cancel")) return;

        // CurrentUser is read through the view model again at each use, not captured once.
        var result = await _vm.ResetOtpAsync(CurrentUser.Id, CancellationToken.None);
        if (!result.Success) { await _dialogs.AlertAsync("Recover access", result.Error ?? "Failed to recover access."); return; }
        // Recovering one's own account signs this session out as well, so the reload is refused;
        // the recovery password must still be shown, or nobody would ever see it.
        try { await _vm.LoadAsync(); }
        catch (Cynovik.RemoteManager.Services.ServerResponseException ex) when (ex.StatusCode == 401) { }
        // The recovery result is stored only after the reload attempt has completed or been
        // refused with 401.
        _vm.SetTotpResult(result);
        await _dialogs.AlertAsync("Account recovery", "Share the recovery password securely with the user. It expires in 30 minutes. They must choose a new password and enrol their own authenticator.");
    }

    private async void OnToggleActive(object? sender, RoutedEventArgs e)
    {
        if (CurrentUser is null) { await _dialogs.AlertAsync("Toggle Active", "Select a user first."); return; }

        // The action is the inverse of the current state. For example, an active user gives
        // targetState false, the title "Deactivate User", the warning text and a "Deactivate"
        // button.
        var targetState = !CurrentUser.IsActive;
        var title = targetState ? "Activate User" : "Deactivate User";
        var message = targetState
            ? $"Activate {CurrentUser.Email}?"
            : $"Deactivate {CurrentUser.Email}? They will lose access immediately.";

        if (!await _dialogs.ConfirmAsync(title, message,
            targetState ? "Activate" : "Deactivate", "Cancel")) return;

        var result = await _vm.SetUserActiveAsync(CurrentUser.Id, targetState, CancellationToken.None);
        if (!result.Success) await _dialogs.AlertAsync(title, result.Error ?? "Operation failed.");
    }

    private async void OnAssignLicense(object? sender, RoutedEventArgs e)
    {
        if (CurrentUser is null) { await _dialogs.AlertAsync("Assign License", "Select a user first."); return; }

        // Same toggle pattern: a user without a licence gets the assign wording and assign = true,
        // while a licensed user gets the remove wording.
        var assign = !CurrentUser.HasLicense;
        var title = assign ? "Assign License" : "Remove License";
        var message = assign
            ? $"Assign a license seat to {CurrentUser.Email}?"
            : $"Remove the license seat from {CurrentUser.Email}?";

        if (!await _dialogs.ConfirmAsync(title, message,
            assign ? "Assign" : "Remove", "Cancel")) return;

        var result = await _vm.AssignLicenseAsync(CurrentUser.Id, assign, CancellationToken.None);
        if (!result.Success) await _dialogs.AlertAsync(title, result.Error ?? "Operation failed.");
    }

    private async void OnCloneConnectionForUsers(object? sender, RoutedEventArgs e)
    {
        var connection = _vm.SelectedConnection;
        if (connection is null)
        {
            await _dialogs.AlertAsync("Clone Connection", "Select a connection first.");
            return;
        }
        // Cloning needs at least one target user, so an empty user list stops here before the
        // dialog opens.
        if (_vm.Users.Count == 0)
        {
            await _dialogs.AlertAsync("Clone Connection", "No users available to assign.");
            return;
        }

        var dlg = new ConnectionCloneDialog();
        dlg.Load(connection, _vm.Users);

        var result = await dlg.ShowDialog<ConnectionCloneDialogResult?>(Owner);
        if (result is null) return;

        // Unlike most handlers, this one catches any exception from the clone call and shows its
        // message instead of letting it escape.
        try
        {
            var cloneResult = await _vm.CloneConnectionForUsersAsync(connection.Id, result.UserIds, result.Options);

            if (!cloneResult.Success)
            {
                await _dialogs.AlertAsync("Clone Connection", cloneResult.Error ?? "Failed to clone connection for users.");
                return;
            }

            // A call can succeed overall and still skip some users. For example, CreatedCount 2
            // with one failure shows "Created 2 connection(s).", then "Skipped:" and one bullet
            // line giving that user's email and reason.
            if (cloneResult.Failures.Count > 0)
            {
                var failureDetails = string.Join("\n", cloneResult.Failures.Select(f => $"• {f.UserEmail}: {f.Reason}"));
                await _dialogs.AlertAsync("Clone Connection",
                    $"Created {cloneResult.CreatedCount} connection(s).\nSkipped:{Environment.NewLine}{failureDetails}");
                return;
            }

            await _dialogs.AlertAsync("Clone Connection", $"Created {cloneResult.CreatedCount} connection(s).");
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Clone Connection", ex.Message);
        }
    }

    private async void OnSaveUserAssignments(object? sender, RoutedEventArgs e)
    {
        // When saving is not allowed, the click is ignored without a message.
        if (!_vm.CanSaveUserAssignments) return;

        var result = await _vm.SaveSelectedUserAssignmentsAsync(CancellationToken.None);
        if (!result.Success) await _dialogs.AlertAsync("Assignments", result.Error ?? "Failed to save assignments.");
    }

    private async void OnAddConnection(object? sender, RoutedEventArgs e)
    {
        // Both this handler and InitializeAsync start creation through BeginCreateConnectionAsync
        // and show the same alert when it returns false.
        if (!await _vm.BeginCreateConnectionAsync())
            await _dialogs.AlertAsync("Connections", "Unable to start creating a connection.");
    }

    private async void OnSaveConnection(object? sender, RoutedEventArgs e)
    {
        var result = await _vm.SaveConnectionAsync(CancellationToken.None);
        if (!result.Success)
            await _dialogs.AlertAsync("Connections", result.Error ?? "Failed to save connection.");
    }

    /// <summary>
    /// Cancelling is synchronous and needs no confirmation.
    /// </summary>
    private void OnCancelConnection(object? sender, RoutedEventArgs e) { _vm.CancelConnectionEdit(); }

    private async void OnDeleteConnection(object? sender, RoutedEventArgs e)
    {
        var selected = _vm.SelectedConnection;
        if (selected is null) { await _dialogs.AlertAsync("Connections", "Select a connection first."); return; }
        // The confirmation names the connection, and the delete acts on the view model's current
        // selection.
        if (!await _dialogs.ConfirmAsync("Delete Connection", $"Delete “{selected.Name}”?", "Delete", "Cancel")) return;
        var result = await _vm.DeleteConnectionAsync();
        if (!result.Success) await _dialogs.AlertAsync("Delete Connection", result.Error ?? "Failed to delete connection.");
    }

    private async void OnAssignConnectionUsers(object? sender, RoutedEventArgs e)
    {
        var selected = _vm.SelectedConnection;
        if (selected is null)
        {
            await _dialogs.AlertAsync("Assign Users", "Select a connection first.");
            return;
        }

        // Always fetch fresh assignment state from the server before opening, so the dialog
        // can never contradict the edit-panel display or drift after connection switches
        var fresh = await _vm.GetConnectionUserAssignmentsAsync(selected.Id);
        var dlg = new ConnectionUserAssignmentsDialog();
        // The dialog is filled from the fresh server data, not from the view model's cached lists.
        dlg.Load(fresh.Users, fresh.AssignedUserIds);

        // The dialog returns the full list of chosen user ids, or null when cancelled.
        var result = await dlg.ShowDialog<List<Guid>?>(Owner);
        if (result is null) return;

        // selected.Id was captured before the awaits, so the save targets the connection the
        // dialog was opened for even if the selection changed meanwhile.
        var saveResult = await _vm.SaveConnectionUserAssignmentsAsync(selected.Id, result);
        if (!saveResult.Success) await _dialogs.AlertAsync("Assign Users", saveResult.Error ?? "Failed to update assignments.");
    }

    private async void OnImportLicense(object? sender, RoutedEventArgs e)
    {
        var storage = Owner.StorageProvider;
        var pickerResult = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Import License",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("License Files")
                {
                    // Licence files are offered first, but the "All" filter also lets any file be
                    // chosen.
                    Patterns = new[] { "*.license", "*.json" }
                },
                FilePickerFileTypes.All
            }
        });

        // TryGetLocalPath can give null for a picked item with no local path; that case, like a
        // cancelled picker, returns without importing.
        var path = pickerResult.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;

        // The button is disabled only when the sender is a Button, and the finally block applies
        // the same check before re-enabling it.
        if (sender is Button importButton) importButton.IsEnabled = false;
        try
        {
            var result = await _vm.ImportLicenseAsync(path);
            if (!result.Success)
            {
                // Licence results report failure through ErrorMessage rather than the Error
                // property used by the other operations.
                await _dialogs.AlertAsync("Import License", result.ErrorMessage ?? "Failed to import license.");
                return;
            }
            await _dialogs.AlertAsync("Import License", "License imported successfully.");
        }
        catch (Exception)
        {
            // Any exception is replaced by one generic message; its details are not shown.
            await _dialogs.AlertAsync("Import License", "The server could not complete the license import.");
        }
        finally
        {
            if (sender is Button enabledButton) enabledButton.IsEnabled = true;
        }
    }
}
