/*
 * Shows a confirmation window that closes with true when confirmed and false when cancelled, which
 * Avalonia passes back as the dialog result. The commands and both click handlers close the window
 * in the same way.
 */
using Cynovik.RemoteManager.ViewModels;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Cynovik.RemoteManager.Views;
public partial class ConfirmDialog : Window
{
    public string DialogTitle { get; }
    public string Message { get; }
    public string ConfirmText { get; }
    public string CancelText { get; }

    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    public ConfirmDialog() : this("", "", "", "") { }

    public ConfirmDialog(string title, string message, string confirmText, string cancelText)
    {
        InitializeComponent();

        // A blank or whitespace-only title falls back to "Confirm", and the two button texts fall
        // back to "OK" and "Cancel" the same way; a null message becomes empty.
        DialogTitle = string.IsNullOrWhiteSpace(title) ? "Confirm" : title;
        Title = DialogTitle;

        Message = message ?? "";
        ConfirmText = string.IsNullOrWhiteSpace(confirmText) ? "OK" : confirmText;
        CancelText = string.IsNullOrWhiteSpace(cancelText) ? "Cancel" : cancelText;

        ConfirmCommand = new RelayCommand(() => Close(true));
        CancelCommand = new RelayCommand(() => Close(false));

        // Binding to itself lets the markup read these properties directly.
        DataContext = this;
    }
    private void OnConfirm(object? s, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? s, RoutedEventArgs e) => Close(false);
}
