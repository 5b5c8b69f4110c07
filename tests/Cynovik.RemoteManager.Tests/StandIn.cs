using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using Cynovik.RemoteManager.ApiServer;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Tests;

/// <summary>
/// Starts the API stand-in (stubs/ApiServer) inside the test process on a free loopback port,
/// with state of its own, and stops it on dispose.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public const string AdminEmail = "admin@example.test", AdminPassword = "Admin-password-1";

    private readonly WebApplication _app;

    private StandIn(WebApplication app, string? connectionFile)
    {
        _app = app;
        State = app.Services.GetService(typeof(State)) as State ?? throw new InvalidOperationException();
        Url = app.Urls.First();
        ConnectionFile = connectionFile;
    }

    public State State { get; }
    public string Url { get; }
    /// <summary>With HTTPS, the .cynovik-connection file it wrote for its origin.</summary>
    public string? ConnectionFile { get; }

    public static async Task<StandIn> StartAsync(bool https = false, int port = 0)
    {
        string[] args = https
            ? ["--port", $"{port}", "--https", "--connection-file", Path.Combine(TestProfile.Home, "server" + ServerConnectionFile.Extension)]
            : ["--port", $"{port}"];
        var app = ApiServer.Program.Build(args);
        await app.StartAsync();
        return new StandIn(app, ApiServer.Program.Announce(app, TextWriter.Null));
    }

    /// <summary>The trust the program takes from this stand-in's connection file.</summary>
    public ServerTrust Trust() => ServerConnectionFile.ReadAsync(File.OpenRead(ConnectionFile!)).Result.GetTrust();

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An account as if made earlier: password set, authenticator already set up.</summary>
    public User AddUser(string email, string password, UserRole role, string? totpSecret = null)
    {
        var (hash, salt) = PasswordUtility.HashPassword(password);
        var user = new User { Email = email, Role = role, PasswordHash = hash, PasswordSalt = salt, TotpSecret = totpSecret ?? TotpHelper.GenerateSecret() };
        lock (State.Gate) State.AddUser(user);
        return user;
    }

    public Connection AddConnection(string name, Group? group = null, params User[] assignees)
    {
        var connection = new Connection { Name = name, Host = "127.0.0.1", Port = 3389, Username = "u", Password = "p", GroupId = group?.Id };
        lock (State.Gate)
        {
            if (group is not null && !State.Groups.Contains(group)) State.Groups.Add(group);
            State.Connections.Add(connection);
            foreach (var user in assignees) State.Assign(user.Id, connection.Id);
        }
        return connection;
    }

    /// <summary>The authenticator's code, <paramref name="steps"/> periods of 30 s from now.</summary>
    public static string Code(string secret, int steps = 0)
        => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp(DateTime.UtcNow.AddSeconds(30 * steps));

    /// <summary>
    /// A fresh profile and a running stand-in with one administrator, signed in through the
    /// program's own services as the program does it.
    /// </summary>
    public static async Task<(StandIn Server, IServiceProvider Services, User Admin)> StartSignedInAsync()
    {
        TestProfile.Fresh();
        var server = await StartAsync();
        var secret = TotpHelper.GenerateSecret();
        var admin = server.AddUser(AdminEmail, AdminPassword, UserRole.Admin, secret);
        var services = Program.CreateServices(ServerConfig(server.Url), publish: false);
        await SignInAsync(services, secret);
        return (server, services, admin);
    }

    /// <summary>Signs the administrator in with their password and authenticator code.</summary>
    public static async Task SignInAsync(IServiceProvider services, string secret)
    {
        var auth = services.GetRequiredService<IAuthService>();
        Assert.True((await auth.BeginSignInAsync(AdminEmail, AdminPassword, default)).Success);
        Assert.True((await auth.CompleteSignInAsync(Code(secret), null, default)).Success);
    }

    /// <summary>A settings file of a Server workspace at that address, as the program reads it.</summary>
    public static ConfigService ServerConfig(string url, ServerTrust? trust = null)
    {
        var config = new ConfigService();
        config.Settings.Storage.Mode = StorageMode.Server;
        config.Settings.Storage.Server.BaseUrl = url;
        config.Settings.Storage.Server.Trust = trust;
        config.Save();
        return config;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>Remembers every alert and confirmation instead of showing it; confirms all.</summary>
public sealed class RecordingDialogs : IUiDialogs
{
    public List<string> Shown { get; } = [];
    public Task<string?> PromptRenameGroupAsync(string currentName, string title) => Task.FromResult<string?>(null);
    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Delete", string cancelText = "Cancel")
    {
        Shown.Add($"{title}: {message}");
        return Task.FromResult(true);
    }
    public Task AlertAsync(string title, string message)
    {
        Shown.Add($"{title}: {message}");
        return Task.CompletedTask;
    }
}
