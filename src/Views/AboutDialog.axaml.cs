/*
 * Fills an About window's text once in the constructor and binds the window to itself; a licenses
 * button opens the stored license text in a modal scrollable dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;

namespace Cynovik.RemoteManager.Views;

public partial class AboutDialog : Window
{
    private readonly string _licenseText;

    public string ProductName { get; }
    public string VersionInfo { get; }
    public string CompanyLine { get; }
    public string Description { get; }

    /// <summary>
    /// Uses version "Unknown", the current year and empty license text, so the fallback license
    /// message applies.
    /// </summary>
    public AboutDialog()
        : this("Unknown", DateTime.Now.Year, string.Empty)
    {
    }

    public AboutDialog(string version, int year, string licenseText)
    {
        InitializeComponent();
        ProductName = "Cynovik Remote Manager";
        VersionInfo = $"Version {version}";
        CompanyLine = $"© {year} Brirolin Ltd.";
        Description = "Manage RDP connections, credentials, and assignments from a single desktop console.";
        // Blank or whitespace-only text is replaced, so the license dialog never opens empty.
        _licenseText = string.IsNullOrWhiteSpace(licenseText)
            ? "License information is currently unavailable."
            : licenseText;
        // The properties are get-only, with no change notification, so they are assigned before
        // the bindings read them.
        DataContext = this;
    }

    private async void OnViewLicenses(object? sender, RoutedEventArgs e)
    {
        var dialog = new ScrollableTextDialog("Open-Source Licenses", _licenseText);
        // The dialog is modal and owned by this window.
        await dialog.ShowDialog(this);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
