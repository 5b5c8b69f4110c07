/*
 * Drives the Local workspace end to end, either on view models directly or through real windows on
 * the headless Avalonia platform. Services come from Program.CreateServices over a profile that
 * TestProfile.Fresh resets. State lasts only as files in TestProfile.DataDir, so a later
 * Start(fresh: false) reads back what an earlier provider wrote, and that is how a restart is
 * checked. Launches are observed by putting a recording xfreerdp first on PATH. Environment
 * variables give it an exit code and a log file, and the tests read that log. Until polls for
 * asynchronous results, and Click answers dialogs by raising button clicks without pointer input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Tests;

/// <summary>
/// The jobs of the Local workspace, run through the services as Program.CreateServices joins them,
/// each on a fresh profile; a "restart" builds new services over the same profile.
/// </summary>
public class LocalWorkspaceTests
{
    /// <summary>
    /// Answers every dialog without opening a window: a rename prompt gives null, as if cancelled,
    /// every confirmation is accepted, and each alert is recorded as "title: message" for later
    /// assertions.
    /// </summary>
    private sealed class FakeDialogs : IUiDialogs
    {
        /// <summary>
        /// AlertAsync adds to this list under a lock. Tests read it only after Until has seen the
        /// count they expect.
        /// </summary>
        public List<string> Alerts { get; } = [];
        public Task<string?> PromptRenameGroupAsync(string currentName, string title) => Task.FromResult<string?>(null);
        /// <summary>
        /// Always true, so a delete or any other confirmation goes ahead without a prompt.
        /// </summary>
        public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Delete", string cancelText = "Cancel") => Task.FromResult(true);
        public Task AlertAsync(string title, string message) { lock (Alerts) Alerts.Add($"{title}: {message}"); return Task.CompletedTask; }
    }

    /// <summary>
    /// Builds the app's services with publish: false over a new ConfigService. fresh: false keeps
    /// the files an earlier provider wrote, which is how a restart is simulated.
    /// </summary>
    private static IServiceProvider Start(bool fresh = true)
    {
        if (fresh) TestProfile.Fresh();
        return Program.CreateServices(new ConfigService(), publish: false);
    }

    /// <summary>
    /// Run on the UI thread (AvaloniaFact), as in the program, so the view model's own load has
    /// finished, not just set IsLoaded, when this returns.
    /// </summary>
    private static async Task<MainWindowViewModel> MainAsync(IServiceProvider sp, IUiDialogs dialogs)
    {
        // ActivatorUtilities fills the other constructor parameters from the provider and takes
        // dialogs as an explicit argument, so the view model reports to the caller's recorder.
        var vm = ActivatorUtilities.CreateInstance<MainWindowViewModel>(sp, dialogs);
        await Until(() => vm.IsLoaded);
        return vm;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls at most 200 times, 50 ms apart, about ten seconds in all, and stops as soon as the
        // condition holds.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        // Checks one last time so that a timeout fails the test with an assertion instead of
        // returning quietly.
        Assert.True(condition());
    }

    /// <summary>
    /// Reads a file from the profile's data folder, so a test can check what actually reached disk,
    /// such as a password kept in secrets.json but never in connections.json.
    /// </summary>
    private static string Stored(string file) => File.ReadAllText(Path.Combine(TestProfile.DataDir, file));

    /// <summary>
    /// A log that does not exist yet reads as no lines, so Until can poll before the client has
    /// written anything.
    /// </summary>
    private static string[] Lines(string path) => File.Exists(path) ? File.ReadAllLines(path) : [];

    /// <summary>Puts the recording xfreerdp first on PATH; returns the file it writes its arguments to.</summary>
    private static string RecordingClient(int exitCode = 0)
    {
        // Creates a bin folder under the profile home to hold the copy of the recording script.
        var bin = Directory.CreateDirectory(Path.Combine(TestProfile.Home, "bin")).FullName;
        var script = Path.Combine(bin, "xfreerdp");
        // The script comes from the test output folder. It must be marked executable for the user
        // before a Unix process start can run it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "xfreerdp"), script);
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending the folder makes this xfreerdp the first one found on PATH, so a launch
        // resolves to it. The ':' separator is the Unix one.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The script reads its exit code and log path from these variables. A test can change
        // FAKE_XFREERDP_EXIT afterwards, as the connect test does to make the next run exit with
        // 3.
        Environment.SetEnvironmentVariable("FAKE_XFREERDP_EXIT", exitCode.ToString());
        var log = Path.Combine(TestProfile.Home, "xfreerdp.log");
        Environment.SetEnvironmentVariable("FAKE_XFREERDP_LOG", log);
        return log;
    }

    /// <summary>
    /// Takes the first visible button whose Content is exactly the label string and raises its
    /// Click routed event on it. First throws when no such button exists, which fails the test.
    /// </summary>
    private static void Click(Visual root, string label) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == label && b.IsEffectivelyVisible)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Web sits in the Servers group and Desk is ungrouped. Both are stored before the view model
    /// loads, so its first load sees them.
    /// </summary>
    [AvaloniaFact]
    public async Task SearchAndGroupFilterNarrowTheList()
    {
        var sp = Start();
        var servers = new Group { Name = "Servers" };
        await sp.GetRequiredService<IStorageProvider>().SaveRootAsync(new ConfigRoot
        {
            Groups = [servers],
            Connections = [new() { Name = "Web", Host = "web01", GroupId = servers.Id }, new() { Name = "Desk", Host = "pc7" }]
        });
        var vm = await MainAsync(sp, new FakeDialogs());

        // The list shows Desk before Web even though Web was stored first, so it is not kept in
        // storage order.
        Assert.Equal(["Desk", "Web"], vm.FilteredConnections.Select(c => c.Name));
        vm.SelectedGroup = vm.GroupFilters.Single(g => g.Name == "Servers");
        Assert.Equal("Web", Assert.Single(vm.FilteredConnections).Name);
        // The first filter entry lifts the group restriction, which is why the next search can
        // find the ungrouped Desk.
        vm.SelectedGroup = vm.GroupFilters.First();
        // The search trims the text and ignores case: " PC7 " matches the host pc7.
        vm.Filter = " PC7 ";
        Assert.Equal("Desk", Assert.Single(vm.FilteredConnections).Name);
        vm.Filter = "nothing";
        // With no match and nothing selected, ShowHint turns on.
        vm.Selected = null;
        Assert.Empty(vm.FilteredConnections);
        Assert.True(vm.ShowHint);

        // Add clears the search text, so the new connection is listed and selected for editing.
        vm.AddCommand.Execute(null);
        Assert.Equal("New Connection", vm.Editable?.Name);
    }

    /// <summary>
    /// Creates, edits and deletes a connection, checking after each restart what connections.json
    /// and secrets.json hold.
    /// </summary>
    [AvaloniaFact]
    public async Task ConnectionCreatedEditedAndDeletedInTheEditorSurvivesARestart()
    {
        var dialogs = new FakeDialogs();
        var vm = await MainAsync(Start(), dialogs);
        vm.AddCommand.Execute(null);
        var edit = vm.Editable!;
        (edit.Name, edit.Host, edit.Domain, edit.Username, edit.Password, edit.Notes) = ("Web", "web01", "CORP", "alice", "s3cret", "front");
        // SavePendingEditsAsync returns true once the edit is stored.
        Assert.True(await vm.SavePendingEditsAsync());

        // A restart: new services over the same profile must read the connection back from disk.
        vm = await MainAsync(Start(fresh: false), dialogs);
        var saved = vm.Connections.Single(c => c.Name == "Web");
        Assert.Equal(("web01", "CORP", "alice", "front"), (saved.Host, saved.Domain, saved.Username, saved.Notes));
        // The password goes to secrets.json only. The next assertion proves connections.json
        // carries none of it.
        Assert.Contains("s3cret", Stored("secrets.json"));
        Assert.DoesNotContain("s3cret", Stored("connections.json"));

        // The editor opens with the stored password, so saving other edits keeps it; so does
        // choosing the connection in the list while another one is being edited.
        vm.Selected = saved;
        vm.EditCommand.Execute(null);
        Assert.Equal("s3cret", vm.Editable!.Password);
        // Example is the connection a fresh profile already holds. Selecting it and then Web again
        // is the switch that must not lose the password.
        vm.Selected = vm.Connections.Single(c => c.Name == "Example");
        vm.Selected = saved;
        Assert.Equal("s3cret", vm.Editable!.Password);
        (vm.Editable.Domain, vm.Editable.Notes) = ("LAB", "moved");
        Assert.True(await vm.SavePendingEditsAsync());

        vm = await MainAsync(Start(fresh: false), dialogs);
        saved = vm.Connections.Single(c => c.Name == "Web");
        Assert.Equal(("LAB", "moved"), (saved.Domain, saved.Notes));
        Assert.Contains("s3cret", Stored("secrets.json"));

        vm.Selected = saved;
        vm.DeleteCommand.Execute(null);
        // Delete runs in the background, so the file is polled until Example is still present and
        // no JSON string equal to "Web" remains.
        await Until(() => Stored("connections.json") is var json && json.Contains("Example") && !json.Contains("\"Web\""));
        // Deleting the connection also removes its password from secrets.json. No alert was raised
        // at any point in the test.
        Assert.DoesNotContain("s3cret", Stored("secrets.json"));
        Assert.Empty(dialogs.Alerts);
    }

    [AvaloniaFact]
    public async Task ForgetPasswordRemovesItFromTheSecretFile()
    {
        var vm = await MainAsync(Start(), new FakeDialogs());
        // Edits the connection that is selected once loading finishes.
        vm.EditCommand.Execute(null);
        vm.Editable!.Password = "s3cret";
        await vm.SavePendingEditsAsync();
        Assert.True(vm.HasStoredPassword);
        // With nothing being edited, saving pending edits leaves the stored password alone.
        Assert.True(await vm.SavePendingEditsAsync());
        Assert.Contains("s3cret", Stored("secrets.json"));

        // Forget runs asynchronously, so the test waits for HasStoredPassword to drop before
        // reading the file.
        vm.ForgetPasswordCommand.Execute(null);
        await Until(() => !vm.HasStoredPassword);
        Assert.DoesNotContain("s3cret", Stored("secrets.json"));
    }

    [AvaloniaFact]
    public async Task ConnectStartsXfreerdpWithTheStoredCredentialsAndAFailureShowsTheAlert()
    {
        var sp = Start();
        var log = RecordingClient();
        var dialogs = new FakeDialogs();
        var vm = await MainAsync(sp, dialogs);
        vm.EditCommand.Execute(null);
        (vm.Editable!.Host, vm.Editable.Domain, vm.Editable.Username, vm.Editable.Password) = ("web01:3390", "CORP", "alice", "pa ss");
        await vm.SavePendingEditsAsync();

        vm.ConnectCommand.Execute(null);
        // Six lines: five command-line arguments, then the password as the script read it from
        // standard input, prefixed stdin:.
        await Until(() => Lines(log).Length == 6);
        // Domain and user are joined with a backslash, and /from-stdin:force keeps the password
        // off the command line: it appears only on standard input.
        Assert.Equal(["/v:web01:3390", @"/u:CORP\alice", "/from-stdin:force", "/cert:tofu", "+clipboard", "stdin:pa ss"], Lines(log));

        // Only the next run sees exit code 3, and that non-zero exit becomes a Launch Failed alert
        // that names the code.
        Environment.SetEnvironmentVariable("FAKE_XFREERDP_EXIT", "3");
        vm.ConnectCommand.Execute(null);
        await Until(() => dialogs.Alerts.Count == 1);
        Assert.Equal("Launch Failed: Unable to start the remote desktop client. xfreerdp exited with code 3.", dialogs.Alerts[0]);
    }

    [AvaloniaFact]
    public async Task CustomLauncherCommandFromSettingsRunsThroughShWithItsPlaceholders()
    {
        var sp = Start();
        var log = Path.Combine(TestProfile.Home, "custom.log");
        var settings = sp.GetRequiredService<SettingsViewModel>();
        settings.LinuxLauncherUseDefault = false;
        // The template runs through sh. printf puts each argument on its own line, so each
        // replaced placeholder becomes one line in the log.
        settings.LinuxLauncherCommand = $"printf '%s\\n' {{Host}} {{Username}} \"{{Password}}\" \"{{Domain}}\" > '{log}'";
        // ApplyAndSave writes settings.json, which the next line reads back before any launch
        // happens.
        settings.ApplyAndSave();
        Assert.Contains("printf", Stored("settings.json"));

        var vm = await MainAsync(sp, new FakeDialogs());
        vm.ConnectCommand.Execute(null);
        await Until(() => Lines(log).Length == 4);
        // Example's host and port, its user, then empty lines for the password and domain it does
        // not have.
        Assert.Equal(["server:3389", "user", "", ""], Lines(log));
    }

    [AvaloniaFact]
    public async Task GroupsAreAddedRenamedAndDeletedAndTheirConnectionsBecomeUngrouped()
    {
        var storage = Start().GetRequiredService<IStorageProvider>();
        var groups = new GroupsViewModel(storage, new FakeDialogs(), () => true);
        await groups.LoadAsync();
        groups.Add();
        // A name made only of whitespace fails validation and sets Error.
        groups.Name = " ";
        Assert.False(await groups.SaveAsync());
        Assert.Equal("Group name is required.", groups.Error);
        groups.Name = "Servers";
        Assert.True(await groups.SaveAsync());
        // Puts a connection in the new group so the later rename and delete have a member to count
        // and ungroup.
        await storage.UpsertConnectionAsync(new Connection { Name = "Web", Host = "web01", GroupId = groups.SelectedGroup!.Group.Id }, default);

        // After reloading, setting Name edits the only group, Servers, and marks it as unsaved.
        await groups.LoadAsync();
        groups.Name = "Desktops";
        Assert.True(groups.HasUnsavedChanges);
        Assert.True(await groups.SaveAsync());
        // The rename keeps the group's member: its ConnectionCount is still 1.
        Assert.Equal(("Desktops", 1), (groups.Groups[0].Name, groups.Groups[0].ConnectionCount));

        // Deleting the group keeps its connection in storage, and the connection's GroupId becomes
        // null.
        await groups.DeleteAsync();
        Assert.Empty(groups.Groups);
        var root = await storage.LoadRootAsync();
        Assert.Empty(root.Groups);
        Assert.Null(Assert.Single(root.Connections).GroupId);
    }

    [AvaloniaFact]
    public async Task ThemeIsAppliedOnSaveAndKeptInSettingsJson()
    {
        var sp = Start();
        var vm = sp.GetRequiredService<SettingsViewModel>();
        var page = new SettingsPage(vm, sp.GetRequiredService<UpdatesViewModel>());
        // The data path shown is connections.json in the profile's data folder.
        Assert.Equal(Path.Combine(TestProfile.DataDir, "connections.json"), vm.LocalDataPath);

        (vm.SelectedTheme, vm.SelectedColorMode) = ("Gruvbox", "Light");
        Assert.True(vm.HasUnsavedChanges);
        // Saving through the page both applies the theme to the running Application and stores it.
        Assert.True(await page.SaveAsync());

        Assert.Equal(AppThemes.GruvboxLight, Application.Current!.RequestedThemeVariant);
        Assert.Equal("Preferences saved.", vm.Status);
        // A new ConfigService reads settings.json again, which proves the choice was written as
        // "Gruvbox (Light)".
        Assert.Equal("Gruvbox (Light)", new ConfigService().Settings.ThemeVariant);
        // Clears the theme on the shared headless Application so tests that run later start
        // without it.
        App.ApplyThemeVariant(null);
    }

    [AvaloniaFact]
    public async Task LeavingAnEditedConnectionAsksFirstAndStayKeepsTheEdit()
    {
        var sp = Start();
        // MainWindow sets its DataContext to the view model it is given, which the next line casts
        // back.
        var window = new MainWindow(sp, sp.GetRequiredService<MainWindowViewModel>());
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        await Until(() => vm.IsLoaded);
        vm.EditCommand.Execute(null);
        // Forces a layout pass so the editor's text boxes exist in the visual tree before it is
        // searched.
        window.UpdateLayout();
        // The editor's fields are bound to the edited connection and its group choices.
        var editor = window.GetVisualDescendants().OfType<TextBox>().Where(b => b.IsEffectivelyVisible).ToList();
        Assert.Contains(editor, b => b.Text == "server:3389");
        editor.First(b => b.Text == "Example").Text = "Renamed";
        Assert.Equal("Renamed", vm.Editable!.Name);
        // The last combo box is the group picker. A fresh profile offers only Ungrouped.
        Assert.Equal(["Ungrouped"], window.GetVisualDescendants().OfType<ComboBox>().Last().Items.Cast<GroupChoice>().Select(g => g.Name));

        Click(window, "Groups");
        // Leaving for Groups opens a single UnsavedChangesDialog owned by the window. Stay cancels
        // the navigation.
        Click(Assert.IsType<UnsavedChangesDialog>(Assert.Single(window.OwnedWindows)), "Stay");
        // Runs the queued UI jobs so anything the dialog set off has finished before the
        // assertion.
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.IsEditing);

        // Quit asks the same; Stay keeps the window open with the edit. The headless app's lifetime
        // cannot be set once it runs, so its field is written for this step only.
        var lifetimeField = typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        using (var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown, MainWindow = window })
        {
            lifetimeField.SetValue(Application.Current, lifetime);
            vm.QuitCommand.Execute(null);
            Click(Assert.IsType<UnsavedChangesDialog>(Assert.Single(window.OwnedWindows)), "Stay");
            // Cleared inside the using block, so the lifetime is never left on the Application
            // after it is disposed.
            lifetimeField.SetValue(Application.Current, null);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.IsEditing && window.IsVisible);

        Click(window, "Groups");
        // Discard drops the edit, so the navigation goes ahead and the host shows the Groups page.
        Click(Assert.Single(window.OwnedWindows), "Discard");
        await Until(() => window.FindControl<ContentControl>("PageHost")!.Content is GroupsPage);
        Assert.False(vm.IsEditing);
        window.Close();
    }

    [AvaloniaFact]
    public void AboutShowsTheBundledThirdPartyLicencesAndCtrlQIsQuit()
    {
        var sp = Start();
        var vm = sp.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow(sp, vm);
        window.Show();
        // The headless app has no desktop lifetime, so About's dialog is opened here as the view
        // model opens it, with the licence text it embeds.
        using var text = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("Cynovik.RemoteManager.Resources.ThirdPartyLicenses.txt")!);
        var about = new AboutDialog("1.0.0", 2026, text.ReadToEnd());
        about.Show(window);
        // View Licenses opens a ScrollableTextDialog owned by the About dialog. The embedded text
        // must mention Avalonia.
        Click(about, "View Licenses");
        var licences = Assert.IsType<ScrollableTextDialog>(Assert.Single(about.OwnedWindows));
        Assert.Contains("Avalonia", licences.ContentText);

        // Ctrl+Q is bound on the window to the very same QuitCommand instance as the view model's.
        var quit = window.KeyBindings.Single(k => k.Gesture == new KeyGesture(Key.Q, KeyModifiers.Control));
        Assert.Same(vm.QuitCommand, quit.Command);
        window.Close();
    }

    /// <summary>
    /// A plain xUnit Theory: calling the launcher needs no UI thread.
    /// </summary>
    [Theory]
    [InlineData(@"back\""slash and space")]
    public async Task PasswordReachesXfreerdpUnchangedOnItsStandardInput(string password)
    {
        var sp = Start();
        var log = RecordingClient();
        // The password holds a backslash, a double quote and spaces, and must come out byte for
        // byte.
        await sp.GetRequiredService<IRemoteDesktopLauncher>().LaunchAsync(new Connection { Host = "web01", Username = "u", Password = password });
        // Without a domain, the user is passed on its own.
        Assert.Equal(["/v:web01", "/u:u", "/from-stdin:force", "/cert:tofu", "+clipboard", "stdin:" + password], Lines(log));
    }

    [Fact]
    public async Task WindowsCustomLauncherStartsItsProgramWithEachTemplateWordAsOneArgument()
    {
        var sp = Start();
        var log = RecordingClient();
        // Cast to the concrete class to reach LaunchWindowsAsync, so that code path can run on
        // this system too.
        var launcher = (RemoteDesktopLauncher)sp.GetRequiredService<IRemoteDesktopLauncher>();
        await launcher.LaunchWindowsAsync(new Connection { Host = "web01", Username = "u", Password = "pa ss" },
            new LauncherSettings { UseSystemDefault = false, Command = "xfreerdp \"/v:{Host}\" /u:{Username} /p:{Password}" }, default);
        // Three arguments: the quotes are gone, and the password with its space stays one
        // argument.
        Assert.Equal(["/v:web01", "/u:u", "/p:pa ss"], Lines(log));
    }

    /// <summary>
    /// Rows: an explicit Port replaces the port written in Host; an IPv6 host gets brackets; an
    /// empty domain leaves the user alone; a user containing @ is passed without the domain.
    /// </summary>
    [Theory]
    [InlineData("web01:3389", 3390, "CORP", "bob", "/v:web01:3390", @"/u:CORP\bob")]
    [InlineData("::1", 3390, "", "bob", "/v:[::1]:3390", "/u:bob")]
    [InlineData("web01", null, "CORP", "bob@corp.example", "/v:web01", "/u:bob@corp.example")]
    public async Task LaunchTargetAndUserFollowTheLauncherRules(string host, int? port, string domain, string user, string target, string account)
    {
        var sp = Start();
        var log = RecordingClient();
        await sp.GetRequiredService<IRemoteDesktopLauncher>().LaunchAsync(new Connection { Host = host, Port = port, Domain = domain, Username = user });
        // Only the first two arguments, target and account, are compared.
        Assert.Equal([target, account], Lines(log).Take(2));
    }

    [Theory]
    [InlineData(" ", null, "Host is required.")]
    [InlineData("web01", 0, "Port must be between 1 and 65535.")]
    public async Task AMistakenHostOrPortStopsTheLaunchWithTheLaunchersMessage(string host, int? port, string message)
    {
        var sp = Start();
        RecordingClient();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sp.GetRequiredService<IRemoteDesktopLauncher>().LaunchAsync(new Connection { Host = host, Port = port }));
        // The exception text is the launcher's own message for a blank host or for port 0.
        Assert.Equal(message, error.Message);
    }
}
