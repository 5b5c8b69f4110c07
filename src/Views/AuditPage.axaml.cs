/*
 * An Avalonia user control that forwards its button events to the AuditViewModel in its
 * DataContext. It refreshes that model once on its first Loaded event, and refreshes or pages on
 * request. Export first asks for a CSV destination. It then fetches the export from the view
 * model, writes it as UTF-8 with a byte-order mark, and reports success or failure back to the
 * model.
 */
using System;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class AuditPage : UserControl
{
    /// <summary>
    /// Limits the automatic refresh to the first Loaded event that finds a model, since Loaded can
    /// fire again.
    /// </summary>
    private bool _loaded;
    private bool _exporting;

    public AuditPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (!_loaded && Model is { } viewModel)
            {
                // Set before the await, so a Loaded event raised during the refresh does not start
                // a second one.
                _loaded = true;
                await viewModel.RefreshAsync();
            }
        };
    }

    private AuditViewModel? Model => DataContext as AuditViewModel;

    private async void OnRefresh(object? sender, RoutedEventArgs e)
    {
        if (Model is { } viewModel)
        {
            await viewModel.RefreshAsync();
        }
    }

    private async void OnPrevious(object? sender, RoutedEventArgs e)
    {
        if (Model is { } viewModel)
        {
            await viewModel.PreviousAsync();
        }
    }

    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        if (Model is { } viewModel)
        {
            await viewModel.NextAsync();
        }
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        // Ignores the click while an export is running, when the model cannot export, or when the
        // control has no top-level window.
        if (_exporting || Model is not { CanExport: true } viewModel || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        _exporting = true;
        try
        {
            var destination = await topLevel.StorageProvider.SaveFilePickerAsync(
                new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = "Export audit activity",
                    SuggestedFileName = $"Cynovik-audit-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
                    DefaultExtension = "csv",
                    FileTypeChoices =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("CSV") { Patterns = ["*.csv"] }
                    ]
                });
            if (destination is null)
            {
                return;
            }

            // The save dialog comes first, so cancelling it skips the fetch.
            ApiAuditExport? export = await viewModel.ExportAsync();
            if (export is null)
            {
                return;
            }

            await using var stream = await destination.OpenWriteAsync();
            // Truncates an existing file, so a shorter export leaves none of the old bytes behind.
            if (stream.CanSeek)
            {
                stream.SetLength(0);
            }
            await using var writer = new System.IO.StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            await writer.WriteAsync(export.Csv);
            await writer.FlushAsync();
            viewModel.ExportCompleted(export.Count);
        }
        catch (Exception)
        {
            // Reached on any exception from the picker, the fetch or the write. A cancelled dialog
            // or a null export reports nothing.
            viewModel.ExportFailed();
        }
        finally
        {
            // Clears the guard on every path, early returns included.
            _exporting = false;
        }
    }
}
