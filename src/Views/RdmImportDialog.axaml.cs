/*
 * Shows an import window bound to its view model: it previews as soon as it opens, sends button
 * clicks to preview or import, and refuses to close while the view model is busy.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class RdmImportDialog : Window
{
    private readonly RdmImportViewModel _vm;

    /// <summary>
    /// Supplies a stub delegate that returns a fixed failed result with no rows, so the designer
    /// shows a prompt without running an import.
    /// </summary>
    [Obsolete("For XAML designer only.")]
    public RdmImportDialog()
        : this(new RdmImportViewModel("", (_, _) => Task.FromResult(
            new ApiRdmImportResult(false, "Choose a CSV from Administration to begin.", false, 0, 0, 0, null,
                Array.Empty<ApiRdmImportRow>(), null, 0, false, false, 0))))
    {
    }

    public RdmImportDialog(RdmImportViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Opened += async (_, _) => await _vm.PreviewAsync();
        // Cancelling while IsBusy keeps the window open until the running preview or import ends.
        Closing += (_, e) => e.Cancel = _vm.IsBusy;
    }

    private async void OnPreview(object? sender, RoutedEventArgs e) => await _vm.PreviewAsync();

    private async void OnImport(object? sender, RoutedEventArgs e) => await _vm.ImportAsync();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
