/*
 * Builds the dependency-injection container, picks either server-backed or local services from the
 * configured storage mode, and starts the Avalonia desktop app. BuildAvaloniaApp runs
 * CreateServices with a new ConfigService, which by default publishes the provider as Services,
 * and hands the same provider to App before the app is configured. Main first records any
 * connection file passed on the command line.
 */
using System;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager;

public static class Program
{
    /// <summary>
    /// Null until CreateServices runs with publish true or UseServices is called.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The first argument ending in the connection file extension, compared case-insensitively;
    /// null if no argument matches.
    /// </summary>
    public static string? ConnectionFilePath { get; private set; }

    /// <summary>
    /// Creates the application's service provider; <paramref name="publish"/> controls
    /// whether it becomes the process-wide <see cref="Services"/> instance.
    /// </summary>
    public static IServiceProvider CreateServices(IConfigService cfg, bool publish = true)
    {
        var services = new ServiceCollection();
        services.AddSingleton(cfg);
        // The factory runs on first resolve, not at registration.
        services.AddSingleton<ISecretStore>(_ => SecretStoreFactory.Create());
        services.AddSingleton<IRemoteDesktopLauncher>(sp => new RemoteDesktopLauncher(sp.GetRequiredService<IConfigService>()));
        services.AddSingleton<IUiDialogs, UiDialogs>();

        // The mode is read once, when the container is built, so changing it later has no effect
        // on this provider.
        if (cfg.Settings.Storage.Mode == StorageMode.Server)
        {
            services.AddSingleton<ILicenseAuthority, ServerLicenseAuthority>();
            // The server settings are read when the client is first resolved.
            services.AddSingleton(_ => ServerHttpClient.Create(cfg.Settings.Storage.Server));
            services.AddSingleton<ServerApiSession>();
            services.AddSingleton<IAuthService, ServerAuthService>();
            services.AddSingleton<IAdminService, ServerAdminService>();
            // Scoped, so each service scope gets its own storage provider instance.
            services.AddScoped<IStorageProvider, ServerStorageProvider>();
        }
        else
        {
            services.AddSingleton<ILicenseAuthority, NullLicenseAuthority>();
            services.AddSingleton<IAuthService, NullAuthService>();
            services.AddSingleton<IAdminService, NullAdminService>();
            services.AddSingleton<JsonLocalStore>();
            services.AddScoped<IStorageProvider, LocalStorageProvider>();
        }

        // Updates
        // Both the self-update state and the update check run in standalone mode too.
        services.AddSingleton<IUpdateStateStore, UpdateStateStore>();
        // The update service gets its own HttpClient with redirects and cookies turned off,
        // separate from the server client.
        services.AddSingleton(sp =>
            new UpdateService(
                new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }),
                sp.GetRequiredService<IUpdateStateStore>()));
        services.AddSingleton<UpdatesViewModel>(sp =>
        {
            // The context resolves lazily, each time it is requested.
            UpdateContext BuildContext()
            {
                // Resolved on every call, so IsAdmin reflects whoever is signed in when the
                // context is built.
                var auth = sp.GetRequiredService<IAuthService>();
                var server = cfg.Settings.Storage.Mode == StorageMode.Server;
                // ToString(3) gives major.minor.build, for example 1.4.2 from 1.4.2.0.
                // GetServerInfo is null outside server mode and throws when the server returns no
                // data. Single throws unless exactly one MinimumServerVersion metadata attribute
                // exists.
                return new UpdateContext(
                    IsServer: server,
                    IsAdmin: auth.CurrentUser?.Role == UserRole.Admin,
                    ClientVersion: typeof(App).Assembly.GetName().Version!.ToString(3),
                    ServerOrigin: cfg.Settings.Storage.Server.BaseUrl,
                    GetServerInfo: server
                        ? async ct => await sp.GetRequiredService<ServerApiSession>().GetJsonAsync<Core.ApiUpdateInfo>("/admin/update-info", ct)
                            ?? throw new InvalidOperationException("Missing API version information.")
                        : null,
                    MinimumServerVersion: typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                        .Cast<System.Reflection.AssemblyMetadataAttribute>()
                        .Single(a => a.Key == "MinimumServerVersion")
                        .Value);
            }

            return new UpdatesViewModel(
                sp.GetRequiredService<UpdateService>(),
                BuildContext,
                openDownloads: () =>
                {
                    // UseShellExecute lets the shell open the URL with its default handler instead
                    // of treating it as an executable.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(UpdateService.DownloadsUrl) { UseShellExecute = true });
                });
        });

        // ViewModels
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AdminViewModel>();
        services.AddTransient<LoginViewModel>();

        // Views
        services.AddTransient<MainWindow>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<ConnectionAssignmentsDialog>();
        services.AddTransient<ConnectionUserAssignmentsDialog>();
        services.AddTransient<AdminPage>();
        services.AddTransient<LoginWindow>();

        var provider = services.BuildServiceProvider();
        // With publish false the caller gets a provider without replacing the global Services.
        if (publish)
            UseServices(provider);
        return provider;
    }

    /// <summary>
    /// Desktop UI on Windows needs a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // A server connection file opened with the program (for example by double-clicking it) is
        // imported at start.
        ConnectionFilePath = args.FirstOrDefault(a => a.EndsWith(ServerConnectionFile.Extension, StringComparison.OrdinalIgnoreCase));
        // ConnectionFilePath is set before the app starts, so startup code can already read it.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    internal static void UseServices(IServiceProvider services) => Services = services;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Each call builds a fresh container and, through the default publish, replaces Services.
        App.ConfigureServices(CreateServices(new ConfigService()));

        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI(_ => { });
    }
}
