using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.ApiServer;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Tests;

/// <summary>
/// The administrator's jobs through the admin view model, the shared-credentials view model and the
/// server admin service, signed in against the API stand-in; then the rules they rest on.
/// </summary>
public class AdminJobsTests
{
    private sealed class Signed(StandIn server, IServiceProvider services, User admin) : IAsyncDisposable
    {
        public StandIn Server { get; } = server;
        public IServiceProvider Services { get; } = services;
        public User Admin { get; } = admin;
        public State State => Server.State;
        public IAdminService Service => Services.GetRequiredService<IAdminService>();
        public ValueTask DisposeAsync() => Server.DisposeAsync();

        public async Task<AdminViewModel> ViewModelAsync()
        {
            var vm = Services.GetRequiredService<AdminViewModel>();
            await vm.LoadAsync();
            await WaitFor(() => !vm.IsUserAssignmentsBusy && !vm.IsConnectionBusy);
            return vm;
        }

        public AdminUserItem Row(AdminViewModel vm, User user) => vm.Users.Single(u => u.Id == user.Id);
    }

    private static async Task<Signed> SignInAsync()
    {
        var (server, services, admin) = await StandIn.StartSignedInAsync();
        return new Signed(server, services, admin);
    }

    private static string[] Actions(State state) { lock (state.Gate) return state.Audit.Select(a => a.Action).ToArray(); }

    [AvaloniaFact]
    public async Task CreatingAUserStopsAtTheLicenceAndAnInvalidEmailAtItsOwnMessage()
    {
        await using var s = await SignInAsync();
        var vm = await s.ViewModelAsync();
        Assert.False(vm.CanCreateUsers);
        Assert.Equal("License not installed.", vm.LicenseStatusMessage);

        var invalid = await vm.CreateUserAsync("not an email", "Sam", UserRole.Standard, true, default);
        Assert.Equal((false, "Email format is invalid."), (invalid.Success, invalid.Error));
        var refused = await vm.CreateUserAsync("sam@example.test", "Sam", UserRole.Standard, true, default);
        Assert.Equal((false, "License not installed."), (refused.Success, refused.Error));
        Assert.Single(s.State.Users);
    }

    [AvaloniaFact]
    public async Task RecoveringAccessGivesARecoveryPasswordAndTheUserSetsUpANewAuthenticatorAtTheNextSignIn()
    {
        await using var s = await SignInAsync();
        var other = s.Server.AddUser("second@example.test", "Second-password-1", UserRole.Admin);
        var vm = await s.ViewModelAsync();

        var result = await vm.ResetOtpAsync(other.Id, default);
        Assert.True(result.Success, result.Error);
        vm.SetTotpResult(result);
        Assert.Equal(result.TemporaryPassword, vm.TemporaryPasswordDisplay);
        Assert.Contains("User.ResetOtp", Actions(s.State));

        // The user signs in with the recovery password, must choose a password and is asked to set
        // up an authenticator again.
        var login = Program.CreateServices(StandIn.ServerConfig(s.Server.Url), publish: false).GetRequiredService<LoginViewModel>();
        login.Email = "second@example.test";
        login.Password = result.TemporaryPassword!;
        await login.LoginCommand.ExecuteAsync();
        Assert.True(login.IsTotpEnrollmentMode && login.HasTotpSetupSecret && login.RequiresPasswordReset, login.Status);
        login.OtpCode = StandIn.Code(login.TotpSetupSecret);
        login.NewPassword = login.ConfirmPassword = "Second-password-2";
        await login.VerifyTotpCommand.ExecuteAsync();
        Assert.True(login.IsAuthenticated, login.Status);
    }

    [AvaloniaFact]
    public async Task AnAdministratorRecoveringTheirOwnAccessIsSignedOutButStillShownTheRecoveryPassword()
    {
        await using var s = await SignInAsync();
        var dialogs = new RecordingDialogs();
        var page = new AdminPage(s.Services.GetRequiredService<AdminViewModel>(), dialogs);
        var window = new Window { Content = page };
        window.Show();
        await page.InitializeAsync();
        Assert.Equal(s.Admin.Id, page.ViewModel.SelectedUser!.Id);

        page.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Recover access (reset OTP)")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await WaitFor(() => dialogs.Shown.Any(m => m.StartsWith("Account recovery")));
        Assert.NotNull(page.ViewModel.TemporaryPasswordDisplay);
        Assert.All(s.State.Sessions, session => Assert.NotNull(session.RevokedUtc));
        window.Close();
    }

    [AvaloniaFact]
    public async Task DeactivatingAndActivatingAUserShowsInTheList()
    {
        await using var s = await SignInAsync();
        var user = s.Server.AddUser("user@example.test", "User-password-1", UserRole.Standard);
        var vm = await s.ViewModelAsync();

        Assert.True((await vm.SetUserActiveAsync(user.Id, false, default)).Success);
        Assert.False(s.Row(vm, user).IsActive);
        Assert.True((await vm.SetUserActiveAsync(user.Id, true, default)).Success);
        Assert.True(s.Row(vm, user).IsActive);
        Assert.Equal(["User.SetActive", "User.SetActive"], Actions(s.State).Where(a => a.StartsWith("User.")));
    }

    [AvaloniaFact]
    public async Task ALicenceSeatIsRefusedWithoutALicenceAndCanBeTakenBack()
    {
        await using var s = await SignInAsync();
        var user = s.Server.AddUser("user@example.test", "User-password-1", UserRole.Standard);
        var vm = await s.ViewModelAsync();

        Assert.Equal("License not installed.", (await vm.AssignLicenseAsync(user.Id, true, default)).Error);
        Assert.False(s.Row(vm, user).HasLicense);
        Assert.StartsWith("Active administrators use a license seat automatically",
            (await vm.AssignLicenseAsync(s.Admin.Id, true, default)).Error);

        // A seat given while a licence was still valid.
        lock (s.State.Gate) s.State.LicenseSeats.Add(new LicenseAssignment { UserId = user.Id });
        await vm.LoadAsync();
        Assert.True(s.Row(vm, user).HasLicense);
        vm.SelectedUser = s.Row(vm, user);
        Assert.Equal("Remove License", vm.UserLicenseActionLabel);
        Assert.True((await vm.AssignLicenseAsync(user.Id, false, default)).Success);
        Assert.False(s.Row(vm, user).HasLicense);
        Assert.Empty(s.State.LicenseSeats);
    }

    [AvaloniaFact]
    public async Task AUsersAssignedConnectionsAreShownByGroupAndSaved()
    {
        await using var s = await SignInAsync();
        var user = s.Server.AddUser("user@example.test", "User-password-1", UserRole.Standard);
        var lab = new Group { Name = "Lab" };
        var desktop = s.Server.AddConnection("Lab desktop", lab, user);
        var printer = s.Server.AddConnection("Lab printer", lab);
        var vm = await s.ViewModelAsync();

        vm.SelectedUser = s.Row(vm, user);
        await WaitFor(() => vm.UserConnectionOptions.Count == 2);
        Assert.Equal(1, vm.AssignedConnectionCount);
        var group = Assert.Single(vm.UserConnectionGroups);
        Assert.Null(group.IsAssigned);
        vm.UserConnectionOptions.Single(o => o.Id == printer.Id).IsAssigned = true;
        vm.UserConnectionOptions.Single(o => o.Id == desktop.Id).IsAssigned = false;
        Assert.True(vm.CanSaveUserAssignments);

        Assert.True((await vm.SaveSelectedUserAssignmentsAsync(default)).Success);
        Assert.Equal([printer.Id], s.State.Assignments.Where(a => a.UserId == user.Id).Select(a => a.ConnectionId));
        Assert.Equal(1, s.Row(vm, user).ConnectionCount);
        Assert.Contains("User.AssignmentsSave", Actions(s.State));
    }

    [AvaloniaFact]
    public async Task ConnectionsAreCreatedEditedWithOwnOrSharedCredentialsAndDeleted()
    {
        await using var s = await SignInAsync();
        var lab = new Group { Name = "Lab" };
        s.Server.AddConnection("Existing", lab);
        var shared = await s.Service.SaveSharedCredentialAsync(new SharedCredentialEdit { Name = "Backup", Username = "svc", Password = "Svc-1" }, default);
        var vm = await s.ViewModelAsync();

        // An empty name is refused and nothing is added.
        Assert.True(await vm.BeginCreateConnectionAsync());
        Assert.Equal("Name is required.", (await vm.SaveConnectionAsync(default)).Error);
        var draft = vm.ConnectionDraft!;
        (draft.Name, draft.Host, draft.GroupId, draft.Username, draft.Password, draft.Domain) = ("New desk", "desk01:3390", lab.Id, "ann", "Ann-pass-1", "CORP");
        var created = await vm.SaveConnectionAsync(default);
        Assert.True(created.Success, created.Error);
        Assert.Equal("Lab", created.Connection!.GroupName);
        Assert.Equal(created.Connection, vm.SelectedConnection);
        await WaitFor(() => vm.ConnectionDraft is { Name: "New desk" });
        var stored = s.State.Connections.Single(c => c.Id == created.Connection.Id);
        Assert.Equal(("ann", "Ann-pass-1", "CORP"), (stored.Username, stored.Password, stored.Domain));
        Assert.Equal(("ann", "", true), (vm.ConnectionDraft!.Username, vm.ConnectionDraft.Password, vm.ConnectionDraft.RememberPassword));

        // Edited with the password left blank: the stored one stays.
        vm.ConnectionDraft.Name = "Renamed desk";
        vm.ConnectionDraft.Username = "anne";
        Assert.True((await vm.SaveConnectionAsync(default)).Success);
        Assert.Equal(("Renamed desk", "anne", "Ann-pass-1"), (stored.Name, stored.Username, stored.Password));

        // Switched to the shared credential: the connection's own login and domain are dropped.
        await WaitFor(() => vm.ConnectionDraft is { Name: "Renamed desk" });
        vm.ConnectionDraft!.UseSharedCredentials = true;
        vm.ConnectionDraft.SharedCredentialId = shared.Id;
        Assert.True((await vm.SaveConnectionAsync(default)).Success);
        Assert.Equal((shared.Id, "", "", (string?)null), (stored.SharedCredentialId, stored.Username, stored.Password, stored.Domain));

        Assert.True((await vm.DeleteConnectionAsync()).Success);
        Assert.DoesNotContain(vm.Connections, c => c.Id == stored.Id);
        Assert.DoesNotContain(stored, s.State.Connections);
        Assert.Equal(["Connection.Save", "Connection.Save", "Connection.Save", "Connection.Delete"],
            Actions(s.State).Where(a => a is "Connection.Save" or "Connection.Delete"));
    }

    [AvaloniaFact]
    public async Task TheConnectionEditorShowsEachConnectionsGroupAndCredentialNoneToo()
    {
        await using var s = await SignInAsync();
        var shared = await s.Service.SaveSharedCredentialAsync(new SharedCredentialEdit { Name = "Backup", Username = "svc", Password = "Svc-1" }, default);
        var grouped = s.Server.AddConnection("Grouped", new Group { Name = "Lab" });
        grouped.SharedCredentialId = shared.Id;
        var loose = s.Server.AddConnection("Loose");
        var page = s.Services.GetRequiredService<AdminPage>();
        var window = new Window { Content = page };
        window.Show();
        await page.InitializeAsync(grouped.Id);
        var vm = page.ViewModel;
        await WaitFor(() => vm.ConnectionDraft is { Name: "Grouped" });
        Dispatcher.UIThread.RunJobs();
        var boxes = page.FindControl<Border>("ConnectionEditorHost")!.GetVisualDescendants().OfType<ComboBox>().ToList();
        var (box, credential) = (boxes[0], boxes[1]);
        Assert.Equal("Lab", ((GroupChoice)box.SelectedItem!).Name);
        Assert.Equal("Backup", ((SharedCredentialSummary)credential.SelectedItem!).Name);

        vm.SelectedConnection = vm.Connections.Single(c => c.Id == loose.Id);
        await WaitFor(() => vm.ConnectionDraft is { Name: "Loose" });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Ungrouped", ((GroupChoice)box.SelectedItem!).Name);
        // Switched to the shared credential, it shows none chosen until one is picked.
        vm.ConnectionDraft!.UseSharedCredentials = true;
        Dispatcher.UIThread.RunJobs();
        Assert.Null(credential.SelectedItem);
        credential.SelectedIndex = 0;
        Assert.Equal(shared.Id, vm.ConnectionDraft.SharedCredentialId);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UsersAreAssignedToAConnectionAndItIsClonedForThem()
    {
        await using var s = await SignInAsync();
        var ann = s.Server.AddUser("ann@example.test", "Ann-password-1", UserRole.Standard);
        ann.DisplayName = "Ann";
        var bob = s.Server.AddUser("bob@example.test", "Bob-password-1", UserRole.Standard);
        var lab = new Group { Name = "Lab" };
        var source = s.Server.AddConnection("Desk", lab, ann);
        source.Notes = "Second floor";
        var vm = await s.ViewModelAsync();

        var before = await vm.GetConnectionUserAssignmentsAsync(source.Id);
        Assert.Equal(3, before.Users.Count);
        Assert.Equal([ann.Id], before.AssignedUserIds);
        Assert.True((await vm.SaveConnectionUserAssignmentsAsync(source.Id, [bob.Id])).Success);
        Assert.Equal([bob.Id], (await vm.GetConnectionUserAssignmentsAsync(source.Id)).AssignedUserIds);

        vm.SelectedConnection = vm.Connections.Single(c => c.Id == source.Id);
        var result = await vm.CloneConnectionForUsersAsync(source.Id, [ann.Id, bob.Id], new ConnectionCloneOptions());
        Assert.True(result.Success, result.Error);
        Assert.Equal((2, 0), (result.CreatedCount, result.Failures.Count));
        Assert.Equal(["Desk", "Desk -", "Desk - Ann"], vm.Connections.Select(c => c.Name).Order());
        Assert.Equal(source.Id, vm.SelectedConnection!.Id);
        var annCopy = s.State.Connections.Single(c => c.Name == "Desk - Ann");
        Assert.Equal(("ann@example.test", "", "Second floor", lab.Id), (annCopy.Username, annCopy.Password, annCopy.Notes, annCopy.GroupId));
        Assert.Equal([ann.Id], s.State.Assignments.Where(a => a.ConnectionId == annCopy.Id).Select(a => a.UserId));
        Assert.Contains("Connection.AssignUsers", Actions(s.State));
    }

    [AvaloniaFact]
    public async Task GroupsAreCreatedRenamedAndDeletedAndAnEmptyNameIsRefused()
    {
        await using var s = await SignInAsync();
        var vm = await s.ViewModelAsync();

        Assert.Equal("Group name is required.", (await vm.CreateGroupAsync("   ")).Error);
        Assert.True((await vm.CreateGroupAsync(" Lab ")).Success);
        var lab = vm.SelectedGroup!;
        Assert.Equal("Lab", lab.Name);
        var desk = s.Server.AddConnection("Desk", s.State.Groups.Single());

        Assert.Equal("Group name is required.", (await vm.RenameGroupAsync(lab, "")).Error);
        Assert.True((await vm.RenameGroupAsync(lab, "Office")).Success);
        Assert.Equal(["Office"], vm.Groups.Select(g => g.Name));
        Assert.True((await vm.DeleteGroupAsync(vm.SelectedGroup)).Success);
        Assert.Empty(vm.Groups);
        Assert.Null(desk.GroupId);
        Assert.Equal(["Group.Save", "Group.Save", "Group.Delete"], Actions(s.State).Where(a => a.StartsWith("Group.")));
    }

    [AvaloniaFact]
    public async Task SharedCredentialsAreListedCreatedEditedAndDeletedOnceNoConnectionUsesThem()
    {
        await using var s = await SignInAsync();
        var vm = await s.ViewModelAsync();
        var credentials = vm.Credentials;
        Assert.True(credentials.IsSupported);

        credentials.Create();
        (credentials.Draft.Name, credentials.Draft.Username, credentials.Draft.Domain) = ("Backup", "svc", "CORP");
        Assert.Equal("Password is required.", (await credentials.SaveAsync()).Error);
        credentials.Draft.Password = "Svc-password-1";
        Assert.True((await credentials.SaveAsync()).Success, credentials.Message);
        var id = credentials.Selected.Id;
        Assert.Equal(("Backup", "svc", ""), (credentials.Draft.Name, credentials.Draft.Username, credentials.Draft.Password));

        // Edited with the password left blank, as the editor always holds it: the stored one stays.
        credentials.Draft.Username = "svc-backup";
        Assert.True((await credentials.SaveAsync()).Success, credentials.Message);
        Assert.Equal(("svc-backup", "Svc-password-1"), s.State.SharedCredentialSecrets[id]);

        var desk = s.Server.AddConnection("Desk");
        desk.SharedCredentialId = id;
        await credentials.LoadAsync(default);
        Assert.Equal(1, Assert.Single(credentials.Items).ConnectionCount);
        Assert.Equal(["Desk"], credentials.Draft.UsedBy.Select(u => u.Name));
        await credentials.DeleteAsync();
        Assert.Equal("This credential is used by connections. Remove their links before deleting it.", credentials.Message);
        Assert.Single(s.State.SharedCredentials);

        desk.SharedCredentialId = null;
        await credentials.DeleteAsync();
        Assert.Equal("Credential deleted.", credentials.Message);
        Assert.Empty(credentials.Items);
        Assert.Empty(s.State.SharedCredentialSecrets);
        Assert.Equal(["SharedCredential.Save", "SharedCredential.Save", "SharedCredential.Delete"],
            Actions(s.State).Where(a => a is "SharedCredential.Save" or "SharedCredential.Delete"));
    }

    [AvaloniaFact]
    public async Task TheLicenceStatusIsShownAndEveryImportIsRefused()
    {
        await using var s = await SignInAsync();
        var vm = await s.ViewModelAsync();
        Assert.False(vm.IsLicenseValid);
        Assert.Equal("1/0 seats in use — import a valid license", vm.LicenseSeatSummary);

        var file = Path.Combine(TestProfile.Home, "customer.license");
        File.WriteAllText(file, """{ "payload": { "customerId": "c", "maxSeats": 5, "expiresUtc": "2099-01-01T00:00:00Z" }, "signature": "AA==" }""");
        var result = await vm.ImportLicenseAsync(file);
        Assert.Equal((false, "The license file is invalid, expired, or unsupported."), (result.Success, result.ErrorMessage));
        Assert.False(vm.IsLicenseValid);
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), "The expected state did not come.");
    }
}
