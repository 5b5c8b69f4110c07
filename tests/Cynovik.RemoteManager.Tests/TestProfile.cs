using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia;
using Cynovik.RemoteManager;
using Cynovik.RemoteManager.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Cynovik.RemoteManager.Tests.TestProfile))]

namespace Cynovik.RemoteManager.Tests;

/// <summary>
/// Gives every test a profile folder of its own (HOME and XDG_CONFIG_HOME), so nothing is read
/// from or written to the machine's real profile, and builds the headless Avalonia app the way
/// Program does.
/// </summary>
public static class TestProfile
{
    [ModuleInitializer]
    internal static void Init() => Fresh();

    public static string Home { get; private set; } = "";

    /// <summary>The folder ConfigService, JsonLocalStore and the update state use.</summary>
    public static string DataDir => Path.Combine(Home, ".config", "Cynovik", "RemoteManager");

    public static string Fresh()
    {
        Home = Directory.CreateTempSubdirectory("rm-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // Made first: GetFolderPath answers "" for a folder that is not there, and the data would
        // land in the working folder, shared by every test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        return Home;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        App.ConfigureServices(Program.CreateServices(new ConfigService()));
        return AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
    }
}
