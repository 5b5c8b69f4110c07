/*
 * Code-behind for an Avalonia user control that forwards three button clicks to an
 * UpdatesViewModel taken from DataContext, and exposes a bindable bool property that defaults to
 * true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class UpdatesPanel : UserControl
{
    /// <summary>
    /// Registered with a default of true, so the property reads true until it is set or bound.
    /// </summary>
    public static readonly StyledProperty<bool> ShowManualCheckProperty =
        AvaloniaProperty.Register<UpdatesPanel, bool>(nameof(ShowManualCheck), true);

    public bool ShowManualCheck
    {
        get => GetValue(ShowManualCheckProperty);
        set => SetValue(ShowManualCheckProperty, value);
    }

    public UpdatesPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is async void because it is an event handler; the call passes manual: true.
    /// </summary>
    private async void OnCheck(object? sender, RoutedEventArgs e)
    {
        // If DataContext is null or of another type, the click is ignored.
        if (DataContext is UpdatesViewModel vm)
            await vm.CheckAsync(manual: true);
    }

    private void OnDownloads(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UpdatesViewModel vm)
            vm.OpenDownloads();
    }

    private void OnRemind(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UpdatesViewModel vm)
            vm.RemindLater();
    }
}
