/*
 * Exercises the Server workspace against a StandIn HTTP API that each test starts itself. The
 * app's services come from Program.CreateServices, with StandIn.ServerConfig pointing at that
 * server's URL. Users, connections and token lifetimes are set up through the returned server
 * object before the app talks to it. Authenticator codes come from StandIn.Code with the user's
 * TOTP secret. The tests cover bootstrap, login and TOTP, connection listing, the licence gate,
 * importing a connection file, switching workspaces, and token refresh. WaitFor polls for states
 * and owned windows, because monitoring, dialogs and launches finish asynchronously.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Tests;

/// <summary>The Server workspace's jobs, each against the API stand-in.</summary>
public class ServerWorkspaceTests
{
    /// <summary>
    /// Credentials for the administrator account that several tests create on the server.
    /// </summary>
    private const string AdminEmail = StandIn.AdminEmail, AdminPassword = StandIn.AdminPassword;

    [AvaloniaFact]
    public async Task LoginWindowCreatesTheFirstAdministratorWhoSetsUpTotpChangesThePasswordAndSignsInAgain()
    {
        TestProfile.Fresh();
        await using var server = await StandIn.StartAsync();
        var services = Program.CreateServices(StandIn.ServerConfig(server.Url), publish: false);
        var vm = services.GetRequiredService<LoginViewModel>();

        // A server that was only just started needs bootstrapping, and InitializeAsync detects
        // this while it checks that the service is reachable.
        await vm.InitializeAsync();
        Assert.True(vm.IsBootstrapMode && vm.IsServiceAvailable);
        vm.AdminEmail = AdminEmail;
        // The bootstrap token is read from the server's own state.
        vm.BootstrapToken = server.State.BootstrapToken!;
        await vm.BootstrapCommand.ExecuteAsync();
        Assert.True(vm.HasBootstrapPassword, vm.Status);
        // Bootstrap yields a temporary password, which the first login below uses.
        var temporary = vm.BootstrapTemporaryPassword;
        vm.ContinueToLoginCommand.Execute(null);
        Assert.Equal(AdminEmail, vm.Email);

        vm.Password = temporary;
        await vm.LoginCommand.ExecuteAsync();
        // The temporary password leads into TOTP enrollment, with a QR code and a secret, and a
        // required password change.
        Assert.True(vm.IsTotpEnrollmentMode && vm.RequiresTotp && vm.RequiresPasswordReset, vm.Status);
        Assert.NotNull(vm.TotpSetupQr);
        var secret = vm.TotpSetupSecret;
        vm.OtpCode = StandIn.Code(secret);
        vm.NewPassword = vm.ConfirmPassword = AdminPassword;
        // Verifying the code also sets the new password, and then signs the user in with the Admin
        // role.
        await vm.VerifyTotpCommand.ExecuteAsync();
        Assert.True(vm.IsAuthenticated, vm.Status);
        Assert.Equal(UserRole.Admin, services.GetRequiredService<IAuthService>().CurrentUser?.Role);

        // The new password and the next code: nothing more to set up or change.
        var again = services.GetRequiredService<LoginViewModel>();
        again.Email = AdminEmail;
        again.Password = AdminPassword;
        await again.LoginCommand.ExecuteAsync();
        // On the second login there is no setup secret to show and no password reset.
        Assert.False(again.HasTotpSetupSecret || again.RequiresPasswordReset);
        again.OtpCode = StandIn.Code(secret, 1);
        await again.VerifyTotpCommand.ExecuteAsync();
        Assert.True(again.IsAuthenticated, again.Status);
    }

    [Fact]
    public async Task LoginWindowShowsAnUnreachableServerAndRetryFindsItOnceStarted()
    {
        TestProfile.Fresh();
        // Nothing listens on this free port yet, so the first probe fails with a connection error.
        var port = StandIn.FreePort();
        var services = Program.CreateServices(StandIn.ServerConfig($"http://127.0.0.1:{port}"), publish: false);
        using var vm = services.GetRequiredService<LoginViewModel>();

        await vm.InitializeAsync();
        Assert.True(vm.IsServiceUnavailable);
        // The status is the failure policy's message for the Connection kind.
        Assert.Equal(LoginFailurePolicy.Message(LoginFailureKind.Connection), vm.Status);

        // Starting the server on the same port lets a second InitializeAsync succeed with the same
        // services.
        var server = await StandIn.StartAsync(port: port);
        await vm.InitializeAsync();
        Assert.True(vm.IsServiceAvailable && vm.IsBootstrapMode);

        // Lost during the authenticator challenge: when the monitor finds the server again, the
        // challenge stays on screen with Complete enabled.
        var secret = server.AddUser(AdminEmail, AdminPassword, UserRole.Admin).TotpSecret!;
        await vm.InitializeAsync();
        (vm.Email, vm.Password) = (AdminEmail, AdminPassword);
        await vm.LoginCommand.ExecuteAsync();
        // The server goes away between the password step and the code step.
        await server.DisposeAsync();
        vm.OtpCode = StandIn.Code(secret);
        await vm.VerifyTotpCommand.ExecuteAsync();
        // The failed verify marks the service unavailable but keeps the TOTP challenge.
        Assert.True(vm.IsServiceUnavailable && vm.IsTotpEnrollmentMode);
        await using var again = await StandIn.StartAsync(port: port);
        again.AddUser(AdminEmail, AdminPassword, UserRole.Admin);
        // No retry is issued here: the view model becomes available again on its own.
        await WaitFor(() => vm.IsServiceAvailable);
        Assert.True(vm.IsServiceAvailable && vm.IsTotpEnrollmentMode && !vm.IsPasswordStage && vm.VerifyTotpCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task MainWindowListsTheAssignedConnectionsShowsTheLicenceNoticeAndALaunchEndsAtTheLicenceMessage()
    {
        TestProfile.Fresh();
        await using var server = await StandIn.StartAsync();
        var secret = TotpHelper.GenerateSecret();
        var admin = server.AddUser(AdminEmail, AdminPassword, UserRole.Admin, secret);
        var lab = new Group { Name = "Lab" };
        // Only the connection assigned to admin should be listed; the other group's connection
        // must not appear.
        server.AddConnection("Lab desktop", lab, admin);
        server.AddConnection("Someone else's", new Group { Name = "Other" });
        var services = Program.CreateServices(StandIn.ServerConfig(server.Url));
        // Completes sign-in through the services before the window is resolved.
        await StandIn.SignInAsync(services, secret);

        var window = services.GetRequiredService<MainWindow>();
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        await vm.RefreshAsync();
        Assert.Equal(["Lab desktop"], vm.Connections.Select(c => c.Name));
        Assert.Equal(["Lab"], vm.Groups.Select(g => g.Name));
        // The licence notice appears asynchronously, so the test waits for the Border to become
        // visible.
        await WaitFor(() => window.FindControl<Border>("LicenseNotice")!.IsVisible);
        Assert.Equal("License missing", window.FindControl<TextBlock>("LicenseNoticeTitle")!.Text);

        server.AddConnection("Added later", lab, admin);
        // A refresh picks up the connection added on the server since the last load.
        await vm.RefreshAsync();
        Assert.Equal(2, vm.Connections.Count);
        window.Close();

        // The launch asks for the login first; the licence gate refuses it with 402.
        var dialogs = new RecordingDialogs();
        // A second view model built with RecordingDialogs, so the launch's message can be read.
        var launching = new MainWindowViewModel(services.GetRequiredService<IStorageProvider>(),
            services.GetRequiredService<IRemoteDesktopLauncher>(), dialogs, services.GetRequiredService<ISecretStore>(),
            services.GetRequiredService<IAuthService>(), services.GetRequiredService<IConfigService>());
        await launching.RefreshAsync();
        launching.Selected = launching.Connections[0];
        launching.ConnectCommand.Execute(null);
        await WaitFor(() => dialogs.Shown.Count > 0);
        // The 402 refusal reaches the user as a License required dialog.
        Assert.StartsWith("License required: Connection launch requires a valid server license", dialogs.Shown.Single());
    }

    [Fact]
    public async Task AStandardUsersSignInEndsAtTheLicenceMessage()
    {
        TestProfile.Fresh();
        await using var server = await StandIn.StartAsync();
        var secret = TotpHelper.GenerateSecret();
        server.AddUser("user@example.test", "User-password-1", UserRole.Standard, secret);
        var vm = Program.CreateServices(StandIn.ServerConfig(server.Url), publish: false).GetRequiredService<LoginViewModel>();

        vm.Email = "user@example.test";
        vm.Password = "User-password-1";
        await vm.LoginCommand.ExecuteAsync();
        vm.OtpCode = StandIn.Code(secret);
        await vm.VerifyTotpCommand.ExecuteAsync();

        // Without a licence the standard user is not signed in, and the status sends them back to
        // the password.
        Assert.False(vm.IsAuthenticated);
        Assert.Equal("License not installed. Enter your password to try again.", vm.Status);
    }

    [AvaloniaFact]
    public async Task SettingsImportsTheConnectionFileTestsTheServerConnectsAndDisconnects()
    {
        TestProfile.Fresh();
        await using var server = await StandIn.StartAsync(https: true);
        var secret = TotpHelper.GenerateSecret();
        server.AddUser(AdminEmail, AdminPassword, UserRole.Admin, secret);
        // The headless platform starts the app without the desktop lifetime the program has, and
        // switching workspaces replaces the lifetime's main window.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The Application keeps its lifetime in this private field. It is set here and cleared in
        // finally.
        var field = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        field.SetValue(Application.Current, lifetime);
        try
        {
            // Local workspace services. Their main window becomes the lifetime's MainWindow and
            // owns the dialogs that follow.
            var local = Program.CreateServices(new ConfigService());
            var owner = local.GetRequiredService<MainWindow>();
            lifetime.MainWindow = owner;
            owner.Show();
            var settings = local.GetRequiredService<SettingsViewModel>();

            var dialogs = new RecordingDialogs();
            await using (var file = File.OpenRead(server.ConnectionFile!))
                Assert.True(await ConnectionImport.ReviewAsync(file, settings, dialogs));
            Assert.Contains(server.Url, dialogs.Shown.Single());
            Assert.Equal(server.Url + "/", settings.ServerBaseUrl);
            Assert.StartsWith($"The server at {server.Url}/ is responding", await settings.TestServerAsync(default));

            // Not awaited yet: the transition opens a LoginWindow owned by the local window, which
            // the test then fills in.
            var connecting = WorkspaceTransition.ConnectAsync(owner, settings);
            var login = await WaitFor(() => owner.OwnedWindows.OfType<LoginWindow>().FirstOrDefault());
            var vm = (LoginViewModel)login.DataContext!;
            await WaitFor(() => vm.IsPasswordStage && vm.IsServiceAvailable);
            vm.Email = AdminEmail;
            vm.Password = AdminPassword;
            await vm.LoginCommand.ExecuteAsync();
            vm.OtpCode = StandIn.Code(secret);
            await vm.VerifyTotpCommand.ExecuteAsync();
            (await WaitFor(() => owner.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault())).Close(true);
            // Accepting the confirm dialog lets the transition finish with true.
            Assert.True(await connecting);

            var saved = new ConfigService().Settings.Storage;
            // The saved settings now hold Server mode and a trust origin equal to the server URL
            // with a trailing slash.
            Assert.Equal((StorageMode.Server, server.Url + "/"), (saved.Mode, saved.Server.Trust?.Origin));
            var serverWindow = Assert.IsType<MainWindow>(lifetime.MainWindow);
            // Switching replaced the lifetime's main window with a new MainWindow.
            Assert.NotSame(owner, serverWindow);

            var disconnecting = WorkspaceTransition.DisconnectAsync(serverWindow);
            (await WaitFor(() => serverWindow.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault())).Close(true);
            Assert.True(await disconnecting);
            // Disconnecting writes Local mode back to the settings file.
            Assert.Equal(StorageMode.Local, new ConfigService().Settings.Storage.Mode);
        }
        finally
        {
            // Explicit shutdown again, so closing whichever window is current does not try to end
            // the app.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            lifetime.MainWindow?.Close();
            // Clears the field so the headless app runs without a desktop lifetime, as it did
            // before this test.
            field.SetValue(Application.Current, null);
        }
    }

    [Fact]
    public async Task HarmlessMistakesEndInAMessageAndChangeNothing()
    {
        TestProfile.Fresh();
        await using var server = await StandIn.StartAsync(https: true);
        var secret = TotpHelper.GenerateSecret();
        server.AddUser(AdminEmail, AdminPassword, UserRole.Admin, secret);
        // HTTPS server; its trust is passed in the config so the login calls can reach it.
        var vm = Program.CreateServices(StandIn.ServerConfig(server.Url, server.Trust()), publish: false).GetRequiredService<LoginViewModel>();

        vm.Email = AdminEmail;
        vm.Password = "Not-the-password";
        await vm.LoginCommand.ExecuteAsync();
        Assert.Equal("Invalid email or password.", vm.Status);
        vm.Password = AdminPassword;
        await vm.LoginCommand.ExecuteAsync();
        // A code for a different time step is rejected, and the flow returns to the password
        // stage.
        vm.OtpCode = StandIn.Code(secret, 5);
        await vm.VerifyTotpCommand.ExecuteAsync();
        Assert.Equal("Invalid authenticator code. Enter your password to try again.", vm.Status);
        Assert.True(vm.IsPasswordStage && !vm.IsAuthenticated);

        var settings = new SettingsViewModel(new ConfigService());
        settings.ServerBaseUrl = "http://remote.example.test";
        // A plain http URL is refused before any request is made.
        Assert.StartsWith("Server mode requires HTTPS", await settings.TestServerAsync(default));
        settings.ServerBaseUrl = server.Url + "/api";
        // A URL with a path is not an origin, so the test is refused with that message.
        Assert.StartsWith("Enter a valid API server origin", await settings.TestServerAsync(default));

        // The stand-in's file, edited to name another origin than its certificate's.
        var file = JsonNode.Parse(File.ReadAllText(server.ConnectionFile!))!;
        file["ServerUrl"] = "https://remote.example.test";
        var dialogs = new RecordingDialogs();
        Assert.False(await ConnectionImport.ReviewAsync(new MemoryStream(Encoding.UTF8.GetBytes(file.ToJsonString())), settings, dialogs));
        Assert.StartsWith("Import server connection: This connection file is invalid", dialogs.Shown.Single());
        // The failed import leaves the URL that was there before.
        Assert.Equal(server.Url + "/api", settings.ServerBaseUrl);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndRotatedAndStaleTokensDoNotBlockSignIn()
    {
        TestProfile.Fresh();
        await using var server = await StandIn.StartAsync();
        // Access tokens live one second, so after the 1.5 s wait the next call must refresh first.
        server.State.AccessLifetime = TimeSpan.FromSeconds(1);
        var secret = TotpHelper.GenerateSecret();
        var admin = server.AddUser(AdminEmail, AdminPassword, UserRole.Admin, secret);
        server.AddConnection("Lab desktop", null, admin);
        var services = Program.CreateServices(StandIn.ServerConfig(server.Url), publish: false);
        await StandIn.SignInAsync(services, secret);
        var session = services.GetRequiredService<ServerApiSession>();
        var (access, refresh) = (session.AccessToken, session.RefreshToken);

        await Task.Delay(1500);
        // The call succeeds, and both tokens have changed, so the refresh rotated them.
        Assert.Single(await services.GetRequiredService<IStorageProvider>().GetConnectionsAsync(null, default));
        Assert.NotEqual(access, session.AccessToken);
        Assert.NotEqual(refresh, session.RefreshToken);
        // After rotation the old refresh token is refused with 401.
        using (var reused = await session.Http.PostAsJsonAsync("/auth/refresh", new ApiRefreshTokenRequest(refresh!)))
            Assert.Equal(HttpStatusCode.Unauthorized, reused.StatusCode);

        // Tokens saved by an earlier run that the server no longer knows.
        session.SetToken(access);
        // The bootstrap check still answers rather than failing on the stale token.
        Assert.False(await services.GetRequiredService<IAuthService>().RequiresBootstrapAsync(default));
    }

    /// <summary>
    /// Maps true to a value and false to null, so the generic overload can poll a plain condition.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition) => await WaitFor(() => condition() ? true : (bool?)null);

    /// <summary>
    /// Returns the first non-null result, polling up to 500 times 20 ms apart, about ten seconds,
    /// then throws TimeoutException.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> find)
    {
        for (var i = 0; i < 500; i++)
        {
            if (find() is { } found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException("The expected state did not come.");
    }
}
