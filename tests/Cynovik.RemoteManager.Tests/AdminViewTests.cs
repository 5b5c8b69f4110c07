/*
 * Drives the real AdminPage in a headless Avalonia window against an in-memory IAdminService and
 * checks what each tab renders from that service's rows. The single test moves through the tabs
 * with Shown, which selects a tab and pumps the dispatcher so its content is built. It reads
 * rendered text with Texts, which flattens TextBlocks, including those built from Run inlines.
 * FakeAdminService hands out one user, group, connection and shared credential whose ids point at
 * each other. It counts audit queries and keeps the last saved connection for the final check, and
 * each write other than SaveConnectionAsync throws.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Tests;

public class AdminViewTests
{
    [AvaloniaFact]
    public async Task AdminPageShowsEveryTabWithTheServiceRows()
    {
        TestProfile.Fresh();
        var service = new FakeAdminService();
        var page = new AdminPage(new AdminViewModel(service, new LocalStorageProvider(new JsonLocalStore()), new NullLicenseAuthority()),
            new UiDialogs());
        var window = new Window { Width = 1200, Height = 800, Content = page };
        // The window is shown before InitializeAsync so the page is in a live visual tree, and
        // RunJobs then flushes queued UI work so bound lists and generated items exist before any
        // lookup.
        window.Show();
        await page.InitializeAsync();
        Dispatcher.UIThread.RunJobs();

        // Single fails the test if the page holds no TabControl or more than one.
        var tabs = page.GetVisualDescendants().OfType<TabControl>().Single();
        // Only visible tabs are compared, and in order, so hiding, adding or reordering a tab
        // breaks this assert.
        Assert.Equal(new[] { "Users", "Connections", "Groups", "Shared credentials", "Licenses", "Audit" },
            tabs.Items.Cast<TabItem>().Where(t => t.IsVisible).Select(t => (string)t.Header!));

        // Users: the list, the summary (BuildUserSummary), the assigned connection by group and by name.
        var users = Shown(page, "UsersTab", tabs);
        Assert.Contains(service.User.Email, Texts(page.FindControl<ListBox>("UserList")!));
        var summary = Texts(page.FindControl<Border>("UserSummaryHost")!);
        Assert.Contains("Ada Admin", summary);
        Assert.Contains("Role:  Admin", summary);
        // The labels carry two spaces after the colon; any change to that spacing in the summary
        // text breaks these asserts.
        Assert.Contains("License:  True", summary);
        var boxes = users.GetVisualDescendants().OfType<CheckBox>().ToList();
        // The fake assigns its only connection to the user, and both of the expected ticked boxes
        // come from that one assignment.
        Assert.Equal(2, boxes.Count(b => b.IsChecked == true));
        Assert.Contains("Servers", Texts(users));
        Assert.Contains("1 assigned", Texts(users));

        // Connections: the list and the editor (BuildConnectionEditor) on the loaded draft.
        var connections = Shown(page, "ConnectionsTab", tabs);
        Assert.Contains("db01", Texts(page.FindControl<ListBox>("ConnectionList")!));
        var editor = page.FindControl<Border>("ConnectionEditorHost")!;
        // The host exists only in the draft that LoadConnectionAsync returns, so finding it proves
        // the editor loaded the selected connection.
        Assert.Contains("db01.example.test", editor.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text));
        var group = editor.GetVisualDescendants().OfType<ComboBox>().First();
        // The first ComboBox in the editor is taken to be the group picker; its choice must carry
        // the draft's GroupId.
        Assert.Equal(service.Group.Id, ((GroupChoice)group.SelectedItem!).Id);
        // The fake returns true for SupportsRdmImport, so the import button must exist and also be
        // visible.
        Assert.Contains(connections.GetVisualDescendants().OfType<Button>(), b => b.IsVisible && b.Content as string == "Import RDM export…");
        // Refresh (OnRefresh) replaces the list's rows; the open connection stays selected in it.
        var refresh = page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Refresh");
        // Raising ClickEvent runs the handler without pointer input; the fake's tasks are already
        // complete, so one RunJobs pass lets the refresh finish.
        refresh.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The fake returns the same Connection instance on every load, so the reloaded list's row
        // can equal the field directly.
        Assert.Equal(service.Connection, page.FindControl<ListBox>("ConnectionList")!.SelectedItem);
        Assert.NotNull(page.ViewModel.ConnectionDraft);

        Shown(page, "GroupsTab", tabs);
        Assert.Contains("Servers", Texts(page.FindControl<ListBox>("GroupList")!));

        // Shared credentials: the list (BuildCredentialItem) and the editor with its users
        // (BuildCredentialEditor, BuildCredentialUsageItem).
        Shown(page, "CredentialsTab", tabs);
        // The text comes from the credential summary's count of 1; the plural is expected
        // unchanged.
        Assert.Contains("Used by 1 connections", Texts(page.FindControl<ListBox>("CredentialList")!));
        // Selecting the first row loads the editor through LoadSharedCredentialAsync, and RunJobs
        // lets it render before the host is read.
        page.FindControl<ListBox>("CredentialList")!.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        var credential = page.FindControl<Border>("CredentialEditorHost")!;
        Assert.Contains("svc-backup", credential.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text));
        // Here db01 comes from the credential's UsedBy entry, not from the connection list.
        Assert.Contains("db01", Texts(credential));

        var licenses = Shown(page, "LicensesTab", tabs);
        Assert.Contains("License not installed.", Texts(licenses));
        // Both lines are built from the dashboard's LicenseSummary, whose message field is the
        // first string checked.
        Assert.Contains("1/0 seats in use — import a valid license", Texts(licenses));

        Shown(page, "AuditTab", tabs);
        // Opening the Audit tab must query exactly once; a second query on tab load would make
        // this 2.
        Assert.Equal(1, service.AuditQueries);

        // Back on Connections after the other tabs and a group reload, the untouched draft still
        // holds its group and shared credential, counts as unedited, and saves them unchanged.
        Shown(page, "ConnectionsTab", tabs);
        // Reloading groups can rebuild the group choices under the draft; the asserts after it
        // check the draft keeps its ids and still counts as unedited.
        await page.ViewModel.RefreshGroupsAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.False(page.ViewModel.HasConnectionChanges);
        page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Save connection")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Saved is set by the fake's SaveConnectionAsync, and the tuple compares both ids in one
        // assert.
        Assert.Equal((service.Group.Id, service.Credential.Id), (service.Saved!.GroupId, service.Saved.SharedCredentialId));
        window.Close();
    }

    /// <summary>
    /// Selects the named tab, pumps the dispatcher so its content is created, and returns that
    /// content for searches scoped to the tab.
    /// </summary>
    private static Control Shown(AdminPage page, string tab, TabControl tabs)
    {
        var item = page.FindControl<TabItem>(tab)!;
        tabs.SelectedItem = item;
        Dispatcher.UIThread.RunJobs();
        return (Control)item.Content!;
    }

    /// <summary>
    /// A TextBlock with inlines yields only the text of its Run inlines joined together; one
    /// without yields Text, or an empty string when Text is null.
    /// </summary>
    private static List<string> Texts(Control root) => root.GetVisualDescendants().OfType<TextBlock>()
        .Select(t => t.Inlines is { Count: > 0 } inlines ? string.Concat(inlines.OfType<Run>().Select(r => r.Text)) : t.Text ?? "")
        .ToList();

    private sealed class FakeAdminService : IAdminService
    {
        /// <summary>
        /// Ids come from Guid.NewGuid and differ on every run, so the test reads them back through
        /// these fields instead of literals.
        /// </summary>
        public readonly UserSummary User = new(Guid.NewGuid(), "ada@example.test", "Ada Admin", UserRole.Admin, true, true, 1,
            new DateTime(2026, 1, 2), null);
        /// <summary>
        /// Group.Id is compared later, so this one instance is returned by every method that hands
        /// out a group.
        /// </summary>
        public readonly Group Group = new() { Name = "Servers" };
        public readonly ConnectionSummary Connection = new(Guid.NewGuid(), "db01", "Servers");
        public readonly SharedCredentialSummary Credential = new(Guid.NewGuid(), "Backup account", "CORP", 1);
        /// <summary>
        /// Incremented by GetAuditAsync only, so it counts how often the view asked for audit rows.
        /// </summary>
        public int AuditQueries;
        public ConnectionEdit? Saved;

        public bool IsEnabled => true;
        public bool SupportsAudit => true;
        public bool SupportsRdmImport => true;
        public bool SupportsSharedCredentials => true;

        /// <summary>
        /// One user, one connection and a license that reports itself not installed, which the
        /// Users, Connections and Licenses tabs all read.
        /// </summary>
        public Task<AdminDashboard> LoadDashboardAsync(CancellationToken ct) => Task.FromResult(new AdminDashboard(
            new LicenseSummary(Guid.Empty, "", "", 0, 1, null, null, null, false, "License not installed."), [User], [Connection]));

        /// <summary>
        /// The same connection is both offered and assigned, giving the user exactly one
        /// assignment.
        /// </summary>
        public Task<UserAssignments> GetUserAssignmentsAsync(Guid userId, CancellationToken ct)
            => Task.FromResult(new UserAssignments([Connection], [Connection.Id]));

        public Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<Group>>([Group]);

        /// <summary>
        /// Each call builds a new draft for the requested id with fixed group and shared-credential
        /// ids, so edits never carry between loads.
        /// </summary>
        public Task<ConnectionEdit?> LoadConnectionAsync(Guid connectionId, CancellationToken ct)
            => Task.FromResult<ConnectionEdit?>(new ConnectionEdit
            {
                Id = connectionId, GroupId = Group.Id, Name = "db01", Host = "db01.example.test",
                UseSharedCredentials = true, SharedCredentialId = Credential.Id
            });

        public Task<IReadOnlyList<SharedCredentialSummary>> GetSharedCredentialsAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<SharedCredentialSummary>>([Credential]);

        public Task<SharedCredentialEdit?> LoadSharedCredentialAsync(Guid id, CancellationToken ct)
            => Task.FromResult<SharedCredentialEdit?>(new SharedCredentialEdit
            {
                Id = id, Name = Credential.Name, Domain = "CORP", Username = "svc-backup", UsedBy = [new(Connection.Id, "db01")]
            });

        /// <summary>
        /// Returns an empty first page that echoes the requested page size, counting each call
        /// first.
        /// </summary>
        public Task<ApiAuditPage> GetAuditAsync(ApiAuditQuery query, CancellationToken ct)
        {
            AuditQueries++;
            return Task.FromResult(new ApiAuditPage([], 0, 1, query.PageSize, DateTime.UtcNow));
        }

        /// <summary>
        /// Records the edit so the test can inspect the saved ids, then reports success with the
        /// fake's connection.
        /// </summary>
        public Task<ConnectionSaveResult> SaveConnectionAsync(ConnectionEdit edit, CancellationToken ct)
        {
            Saved = edit;
            return Task.FromResult(new ConnectionSaveResult(true, null, Connection));
        }

        // The view only reads otherwise; every other change is out of this test's reach.
        public Task<ApiAuditExport> ExportAuditAsync(ApiAuditQuery query, CancellationToken ct) => throw new NotSupportedException();
        public Task<SharedCredentialSaveResult> SaveSharedCredentialAsync(SharedCredentialEdit edit, CancellationToken ct) => throw new NotSupportedException();
        public Task<OperationResult> DeleteSharedCredentialAsync(Guid id, byte[]? rowVersion, CancellationToken ct) => throw new NotSupportedException();
        public Task<ApiRdmImportResult> ImportRdmAsync(ApiRdmImportRequest request, CancellationToken ct) => throw new NotSupportedException();
        public Task<UserProvisionResult> CreateUserAsync(string email, string? displayName, UserRole role, bool assignLicense, CancellationToken ct) => throw new NotSupportedException();
        public Task<UserProvisionResult> ResetUserOtpAsync(Guid userId, CancellationToken ct) => throw new NotSupportedException();
        public Task<OperationResult> SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct) => throw new NotSupportedException();
        public Task<OperationResult> AssignLicenseAsync(Guid userId, bool assign, CancellationToken ct) => throw new NotSupportedException();
        public Task<OperationResult> SaveUserAssignmentsAsync(Guid userId, IEnumerable<Guid> connectionIds, CancellationToken ct) => throw new NotSupportedException();
        public Task<OperationResult> DeleteConnectionAsync(Guid connectionId, CancellationToken ct) => throw new NotSupportedException();
        public Task<ConnectionUserAssignments> GetConnectionUserAssignmentsAsync(Guid connectionId, CancellationToken ct) => throw new NotSupportedException();
        public Task<OperationResult> SaveConnectionUserAssignmentsAsync(Guid connectionId, IEnumerable<Guid> userIds, CancellationToken ct) => throw new NotSupportedException();
        public Task<ConnectionCloneResult> CloneConnectionForUsersAsync(Guid connectionId, IEnumerable<Guid> userIds, ConnectionCloneOptions options, CancellationToken ct) => throw new NotSupportedException();
    }
}
