/*
 * Hosts a sign-in flow whose state lives in the view model passed to the constructor, reacting to
 * its property changes instead of driving steps itself. Changes to the stage flags move keyboard
 * focus, entering or leaving authenticator enrollment with a setup secret resizes and recentres
 * the window, and authentication closes it with a true result. Cancel closes it with false.
 * Cleanup unhooks handlers and disposes the view model; a null DataContext marks it as done, so
 * the window cannot be reused afterwards.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;
    /// <summary>
    /// Null until the first layout pass, so that pass always applies a size; afterwards it records
    /// the last applied enrollment layout.
    /// </summary>
    private bool? _expandedEnrollment;

    [Obsolete("Parameterless ctor is for XAML loader/design-time only.")]
    public LoginWindow()
        : this(new LoginViewModel(new NullAuthService()))
    {
    }

    public LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;
        // Removed again in Cleanup, along with Opened and Closed; SizeChanged stays attached.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        SizeChanged += (_, _) => UpdateEnrollmentColumns();
        Opened += OnOpened;
        Closed += OnClosed;
    }

    /// <summary>
    /// SetupNotice visibility feeds the expanded height in UpdateStageLayout, but that height is
    /// only recomputed when the enrollment state flips.
    /// </summary>
    public void SetConnectionContext(string address, bool isSetup)
    {
        ServerAddress.Text = address;
        SetupNotice.IsVisible = isSetup;
        CancelSignIn.Content = isSetup ? "Cancel" : "Exit";
    }

    private async void OnRetry(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Skips a retry while a request is running, so two initialisations never overlap.
        if (!_vm.IsBusy) await _vm.InitializeAsync();
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Runs before Close; the Closed handler then calls Cleanup again, which returns early
        // because DataContext is already null.
        Cleanup();
        Close(false);
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        await _vm.InitializeAsync();
        UpdateStageLayout();
        FocusCurrentInput();
    }

    private void OnClosed(object? sender, EventArgs e) => Cleanup();

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LoginViewModel.IsPasswordStage)
            or nameof(LoginViewModel.IsTotpEnrollmentMode)
            or nameof(LoginViewModel.HasBootstrapPassword)
            or nameof(LoginViewModel.IsBootstrapMode))
            FocusCurrentInput();

        if (e.PropertyName is nameof(LoginViewModel.IsTotpEnrollmentMode)
            or nameof(LoginViewModel.HasTotpSetupSecret))
            Dispatcher.UIThread.Post(UpdateStageLayout, DispatcherPriority.Loaded);

        if (e.PropertyName == nameof(LoginViewModel.IsAuthenticated) && _vm.IsAuthenticated)
        {
            Cleanup();
            Close(true);
        }
    }

    private void FocusCurrentInput()
    {
        // Queued because the window may already be hidden or cleaned up when this runs, hence the
        // checks.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is null || !IsVisible) return;
            StageScroll.Offset = new Vector(0, 0);
            ManualSetup.IsExpanded = false;
            CopyFeedback.Text = "";
            // The first matching stage wins; while a setup secret is shown, no box gets focus,
            // even though the code box is on screen.
            TextBox? input = _vm.HasBootstrapPassword ? TemporaryPasswordBox
                : _vm.IsBootstrapMode ? AdminEmailBox
                : _vm.IsPasswordStage ? EmailBox
                : _vm.HasTotpSetupSecret ? null
                : _vm.RequiresPasswordReset ? NewPasswordBox
                : (_vm.IsTotpEnrollmentMode && _vm.RequiresTotp) ? OtpCodeBox
                : null;
            if (input is not null && input.Focus())
                input.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void UpdateStageLayout()
    {
        if (DataContext is null || !IsVisible) return;
        bool expanded = _vm.IsTotpEnrollmentMode && _vm.HasTotpSetupSecret;
        // Resizing only on a change keeps repeated notifications from moving the window again.
        if (_expandedEnrollment == expanded) return;
        _expandedEnrollment = expanded;

        double width = expanded ? 820 : 520;
        double height = expanded
            ? (SetupNotice.IsVisible ? 860 : 800)
            : 680;
        Avalonia.Platform.Screen? screen = Screens.ScreenFromWindow(this);
        if (screen is not null)
        {
            // WorkingArea is in physical pixels, so dividing by scaling gives window units: 1920
            // px at scaling 1.5 is 1280, minus 32 leaves 1248, so 820 stays.
            width = Math.Min(width, screen.WorkingArea.Width / DesktopScaling - 32);
            height = Math.Min(height, screen.WorkingArea.Height / DesktopScaling - 48);
        }

        double oldWidth = Bounds.Width;
        double oldHeight = Bounds.Height;
        Width = Math.Max(MinWidth, width);
        Height = Math.Max(MinHeight, height);
        if (screen is not null)
        {
            PixelRect area = screen.WorkingArea;
            // Shifts by half the growth to keep the centre: growing from 520 to 820 at scaling 1
            // moves X left by 150 px.
            double x = Position.X - (Width - oldWidth) * DesktopScaling / 2;
            double y = Position.Y - (Height - oldHeight) * DesktopScaling / 2;
            // Math.Max keeps the upper bound at least the lower one when the window is larger than
            // the area; the bottom bound reserves 32 extra units.
            Position = new PixelPoint(
                (int)Math.Clamp(x, area.X, Math.Max(area.X, area.Right - Width * DesktopScaling)),
                (int)Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - (Height + 32) * DesktopScaling)));
        }

        UpdateEnrollmentColumns();
    }

    private void UpdateEnrollmentColumns()
    {
        bool present = _vm.IsTotpEnrollmentMode && _vm.HasTotpSetupSecret;
        // Below 720 units of client width, verification fields drop into a second row under the
        // secret.
        bool twoColumns = present && ClientSize.Width >= 720;
        EnrollmentGrid.ColumnDefinitions = new(twoColumns ? "260,*" : "*");
        EnrollmentGrid.RowDefinitions = new(present && !twoColumns
            ? "Auto,Auto"
            : "Auto");
        Grid.SetColumn(VerificationFields, twoColumns ? 1 : 0);
        Grid.SetRow(VerificationFields, present && !twoColumns ? 1 : 0);
    }

    private async void OnCopyTemporaryPassword(object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_vm.HasBootstrapPassword) return;
        try
        {
            // A missing clipboard goes through the same manual-copy fallback as a failed copy.
            if (Clipboard is null) throw new InvalidOperationException();
            await Clipboard.SetTextAsync(_vm.BootstrapTemporaryPassword);
            CopyFeedback.Text = "Password copied.";
        }
        catch (Exception)
        {
            // Some platforms disable clipboard access. The password is
            // selected so it can be copied manually.
            CopyFeedback.Text = "Select the password and copy it manually.";
            TemporaryPasswordBox.Focus();
            TemporaryPasswordBox.SelectAll();
        }
    }

    private void Cleanup()
    {
        if (DataContext is null) return;
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        Opened -= OnOpened;
        Closed -= OnClosed;
        // The view model is disposed here, so each window owns the one it was given.
        _vm.Dispose();
        DataContext = null;
    }
}
