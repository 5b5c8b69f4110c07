/*
 * Shows a given title and text in a window that is its own binding source, and closes through a
 * handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Cynovik.RemoteManager.Views;

public partial class ScrollableTextDialog : Window
{
    public string ContentText { get; }

    public ScrollableTextDialog() : this(string.Empty, string.Empty)
    {
    }

    public ScrollableTextDialog(string title, string content)
    {
        InitializeComponent();
        Title = title;
        ContentText = content;
        // Set after ContentText, which raises no change notice, so bindings read its final value.
        DataContext = this;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
