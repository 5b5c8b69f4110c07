/*
 * Displays a titled window exposing Message for binding, and closes itself when OnOk runs.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Cynovik.RemoteManager.Views;

/// <summary>A simple message window.</summary>
public partial class AlertDialog : Window
{
    public string Message { get; }

    public AlertDialog() : this("", "") { }
    public AlertDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        Message = message;
        // Set after Message because Message is a plain property with no change notification, so
        // bindings read it when DataContext changes.
        DataContext = this;
    }
    void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
