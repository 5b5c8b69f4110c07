/*
 * Checks the desktop start-up under the headless Avalonia platform. In a fresh profile, refreshing
 * a local workspace loads a single placeholder connection named "Example" and no groups, and
 * writes no connections.json. The main window, resolved from the app-wide services, shows with a
 * MainWindowViewModel as its DataContext and can find the WorkspaceSurface resource.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task LocalWorkspaceLoadsAnEmptyCatalogueWithOnlyTheUnsavedPlaceholder()
    {
        TestProfile.Fresh();
        var services = Program.CreateServices(new ConfigService(), publish: false);
        var vm = services.GetRequiredService<MainWindowViewModel>();

        await vm.RefreshAsync();

        Assert.True(vm.IsLoaded);
        Assert.Equal("Example", Assert.Single(vm.Connections).Name);
        Assert.Empty(vm.Groups);
        Assert.False(File.Exists(Path.Combine(TestProfile.DataDir, "connections.json")));
    }

    [AvaloniaFact]
    public void MainWindowOpensWithItsMarkupAndResources()
    {
        var window = Program.Services.GetRequiredService<MainWindow>();
        window.Show();

        Assert.True(window.IsVisible);
        Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.NotNull(window.FindResource("WorkspaceSurface"));
        window.Close();
    }
}
