/*
 * Starts the desktop UI from a service provider that must be stored statically before Avalonia
 * constructs the App. At framework start it either runs an import flow for a connection file named
 * by Program or shows the workspace, which goes through a login window when authentication is
 * enabled. ActivateWorkspace later swaps in a new provider and main window. Theme selection turns
 * a stored name into an accent colour for both Fluent palettes and into the requested
 * ThemeVariant, using the custom variants in AppThemes.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;
using Cynovik.RemoteManager.Views;

namespace Cynovik.RemoteManager;

public class App : Application
{
    /// <summary>
    /// Static hand-off slot read by the constructor; ConfigureServices has to run before Avalonia
    /// creates the App, or construction throws.
    /// </summary>
    private static IServiceProvider? _services;
    /// <summary>
    /// Provider this instance resolves from; ActivateWorkspace replaces it when the workspace
    /// changes.
    /// </summary>
    private IServiceProvider _sp;

    public App()
    {
        _sp = _services
            ?? throw new InvalidOperationException("App services not configured.");
    }

    /// <summary>
    /// Configure services before Avalonia initializes so XAML can use them.
    /// </summary>
    public static void ConfigureServices(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>
    /// Does nothing when the running application is not an App instance.
    /// </summary>
    public static void ApplyThemeVariant(string? variant)
    {
        if (Current is App app)
            app.SetThemeVariant(variant);
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A non-null path from Program selects the import flow instead of the normal
            // workspace.
            var importPath = Program.ConnectionFilePath;
            if (importPath is not null)
                OpenConnectionFile(desktop, importPath);
            else
                ShowWorkspace(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async void OpenConnectionFile(
        IClassicDesktopStyleApplicationLifetime desktop,
        string path)
    {
        // Explicit shutdown keeps the process alive while the placeholder window is replaced or
        // closed later in this method.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var owner = new Window
        {
            Title = "Cynovik Remote Manager",
            Width = 520,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new TextBlock
            {
                Text = "Setting up your server connection…",
                Margin = new Thickness(24),
            },
        };
        // The placeholder becomes the main window so the import dialogs and the connect step have
        // an owner.
        desktop.MainWindow = owner;
        owner.Show();

        try
        {
            var config = _sp.GetRequiredService<IConfigService>();
            var settings = new SettingsViewModel(config, null);
            var dialogs = new UiDialogs(owner);
            bool imported;
            // As with an import from Settings, the stream is closed before the file is deleted.
            using (var stream = File.OpenRead(path))
                imported = await ConnectionImport.ReviewAsync(
                    stream,
                    settings,
                    dialogs);
            // The file is deleted only after a successful import, and only once the using block
            // above has closed the stream.
            if (imported) await ConnectionImport.DeleteImportedAsync(() => Task.Run(() => File.Delete(path)), dialogs);
            // Only when both the import and the connection succeed does the placeholder close here
            // and the fallback workspace get skipped.
            if (imported
                && await WorkspaceTransition.ConnectAsync(owner, settings))
            {
                owner.Close();
                return;
            }
        }
        catch (Exception)
        {
            // Any exception from reading, reviewing, deleting or connecting shows this alert, then
            // control falls through to the normal workspace.
            await new UiDialogs(owner).AlertAsync(
                "Import server connection",
                "The connection could not be saved. Check that the file is accessible and try again.");
        }

        // Reached on a declined import, a failed connect or a caught exception; the workspace is
        // shown first so the placeholder is no longer the main window when it closes.
        ShowWorkspace(desktop);
        owner.Close();
    }

    /// <summary>
    /// Shows the new main window before the old one closes, so a window stays open throughout. It
    /// then points the instance, the static slot and Program at the new provider.
    /// </summary>
    internal void ActivateWorkspace(IServiceProvider services, MainWindow main)
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var old = desktop.MainWindow;
        main.Show();

        _sp = services;
        ConfigureServices(services);
        Program.UseServices(services);
        desktop.MainWindow = main;
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        // A previous MainWindow gets its workspace-change close path, any other window a plain
        // close, and a null one is skipped.
        if (old is MainWindow oldMain)
            oldMain.CloseForWorkspaceChange();
        else
            old?.Close();
    }

    /// <summary>
    /// Applies the saved theme first, then opens either the login window or the main window from
    /// the current provider.
    /// </summary>
    private void ShowWorkspace(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var config = _sp.GetRequiredService<IConfigService>();
        SetThemeVariant(config.Settings.ThemeVariant);

        var auth = _sp.GetRequiredService<IAuthService>();
        if (auth.IsEnabled)
        {
            var loginWindow = _sp.GetRequiredService<LoginWindow>();
            loginWindow.SetConnectionContext(config.Settings.Storage.Server.BaseUrl, false);
            var vm = loginWindow.DataContext as LoginViewModel;

            // While login is open, closing it must not end the app before the main window can
            // replace it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            loginWindow.Closed += (_, _) =>
            {
                // A DataContext that is not a LoginViewModel leaves vm null, which counts as not
                // authenticated and shuts the app down.
                if (vm?.IsAuthenticated == true)
                {
                    var main = _sp.GetRequiredService<MainWindow>();
                    desktop.MainWindow = main;
                    desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    main.Show();
                }
                else
                {
                    desktop.Shutdown();
                }
            };

            desktop.MainWindow = loginWindow;
            loginWindow.Show();
        }
        else
        {
            var mainWindow = _sp.GetRequiredService<MainWindow>();
            desktop.MainWindow = mainWindow;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }

    /// <summary>
    /// Updates the accents by theme family and the requested variant by the full normalized name.
    /// </summary>
    private void SetThemeVariant(string? variant)
    {
        var normalized = AppThemeNames.NormalizeName(variant);
        // baseName is the family name that picks the accents, while normalized is the full name
        // that picks the variant.
        var baseName = AppThemeNames.ThemeName(normalized);
        // With no FluentTheme in Styles the accents are left alone, but the requested variant is
        // still set below.
        var fluent = Styles.OfType<FluentTheme>().FirstOrDefault();
        if (fluent is not null)
        {
            // Both palettes get an accent whatever variant is requested, so a family's light and
            // dark forms share a matching accent pair.
            var light = fluent.Palettes[ThemeVariant.Light];
            // Names matching no listed family fall to the default pair, for example "#945800" in
            // light and "#F5A623" in dark.
            light.Accent = Avalonia.Media.Color.Parse(baseName switch
            {
                AppThemeNames.WhiteBlueName => "#1764C0",
                AppThemeNames.AmoebicName => "#62418F",
                AppThemeNames.HighContrastName => "#000080",
                AppThemeNames.GruvboxName => "#AF3A03",
                AppThemeNames.TokyoNightName => "#2E7DE9",
                AppThemeNames.CatppuccinName => "#8839EF",
                AppThemeNames.SolarizedName => "#268BD2",
                _ => "#945800",
            });
            var dark = fluent.Palettes[ThemeVariant.Dark];
            dark.Accent = Avalonia.Media.Color.Parse(baseName switch
            {
                AppThemeNames.WhiteBlueName => "#69ABFF",
                AppThemeNames.AmoebicName => "#B695E0",
                AppThemeNames.HighContrastName => "#FFFF00",
                AppThemeNames.GruvboxName => "#FE8019",
                AppThemeNames.TokyoNightName => "#7AA2F7",
                AppThemeNames.CatppuccinName => "#CBA6F7",
                AppThemeNames.SolarizedName => "#268BD2",
                _ => "#F5A623"
            });
        }

        // For example, CynovikLight maps to plain Light, while any unmatched or unknown name ends
        // as plain Dark.
        RequestedThemeVariant = normalized switch
        {
            AppThemeNames.WhiteBlueName => AppThemes.WhiteBlue,
            AppThemeNames.WhiteBlueDark => AppThemes.WhiteBlueDark,
            AppThemeNames.AmoebicName => AppThemes.Amoebic,
            AppThemeNames.AmoebicLight => AppThemes.AmoebicLight,
            AppThemeNames.HighContrastName => AppThemes.HighContrast,
            AppThemeNames.HighContrastLight => AppThemes.HighContrastLight,
            AppThemeNames.GruvboxLight => AppThemes.GruvboxLight,
            AppThemeNames.GruvboxDark => AppThemes.GruvboxDark,
            AppThemeNames.TokyoNightLight => AppThemes.TokyoNightLight,
            AppThemeNames.TokyoNightDark => AppThemes.TokyoNightDark,
            AppThemeNames.CatppuccinLight => AppThemes.CatppuccinLight,
            AppThemeNames.CatppuccinDark => AppThemes.CatppuccinDark,
            AppThemeNames.SolarizedLight => AppThemes.SolarizedLight,
            AppThemeNames.SolarizedDark => AppThemes.SolarizedDark,
            AppThemeNames.CynovikLight => ThemeVariant.Light,
            _ => ThemeVariant.Dark
        };
    }
}

/// <summary>
/// Custom variants keyed by their property names; each inherits Light or Dark, so resources it does
/// not define resolve from that base variant.
/// </summary>
public static class AppThemes
{
    public static ThemeVariant WhiteBlue { get; } = new(nameof(WhiteBlue), ThemeVariant.Light);
    public static ThemeVariant Amoebic { get; } = new(nameof(Amoebic), ThemeVariant.Dark);
    public static ThemeVariant HighContrast { get; } = new(nameof(HighContrast), ThemeVariant.Dark);
    public static ThemeVariant WhiteBlueDark { get; } = new(nameof(WhiteBlueDark), ThemeVariant.Dark);
    public static ThemeVariant AmoebicLight { get; } = new(nameof(AmoebicLight), ThemeVariant.Light);
    public static ThemeVariant HighContrastLight { get; } = new(nameof(HighContrastLight), ThemeVariant.Light);
    public static ThemeVariant GruvboxLight { get; } = new(nameof(GruvboxLight), ThemeVariant.Light);
    public static ThemeVariant GruvboxDark { get; } = new(nameof(GruvboxDark), ThemeVariant.Dark);
    public static ThemeVariant TokyoNightLight { get; } = new(nameof(TokyoNightLight), ThemeVariant.Light);
    public static ThemeVariant TokyoNightDark { get; } = new(nameof(TokyoNightDark), ThemeVariant.Dark);
    public static ThemeVariant CatppuccinLight { get; } = new(nameof(CatppuccinLight), ThemeVariant.Light);
    public static ThemeVariant CatppuccinDark { get; } = new(nameof(CatppuccinDark), ThemeVariant.Dark);
    public static ThemeVariant SolarizedLight { get; } = new(nameof(SolarizedLight), ThemeVariant.Light);
    public static ThemeVariant SolarizedDark { get; } = new(nameof(SolarizedDark), ThemeVariant.Dark);
}
