/*
 * Password input whose text is shown only while the reveal button is held down, because the
 * input's reveal flag follows the button's pressed state. Reveal is also cleared when the button
 * loses focus, the data context changes, the control leaves the visual tree, the hosting window
 * deactivates, or a password is generated. The window's deactivation handler is attached on entry
 * to the visual tree and removed on exit, with the window kept in a field so the same instance is
 * unsubscribed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Views;

/// <summary>
/// Password field with a click-and-hold reveal.
/// </summary>
public partial class ConnectionPasswordField : UserControl
{
    /// <summary>
    /// Two-way by default, so a generated password written to this property reaches the bound
    /// source without the binding being declared TwoWay.
    /// </summary>
    public static readonly Avalonia.StyledProperty<string?> TextProperty =
        Avalonia.AvaloniaProperty.Register<ConnectionPasswordField, string?>(
            nameof(Text),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    private Avalonia.Controls.Window? _window;

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ConnectionPasswordField()
    {
        InitializeComponent();

        RevealButton.PropertyChanged += (_, e) =>
        {
            if (e.Property == Button.IsPressedProperty)
            {
                PasswordInput.RevealPassword = RevealButton.IsPressed;
            }
        };

        RevealButton.LostFocus += (_, _) => HidePassword();
        // Rebinding to other data hides the text, so a revealed password is not left showing after
        // the bound data changes.
        DataContextChanged += (_, _) => HidePassword();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Only a Window raises Deactivated; any other top level leaves the field null and skips
        // the hook.
        _window = TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
        if (_window is not null)
        {
            _window.Deactivated += OnWindowDeactivated;
        }
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        HidePassword();
        if (_window is not null)
        {
            _window.Deactivated -= OnWindowDeactivated;
        }

        _window = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void HidePassword()
    {
        PasswordInput.RevealPassword = false;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        HidePassword();
    }

    private void OnGenerate(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        HidePassword();
        // SetCurrentValue keeps any existing binding in place, so the 20-character password flows
        // back through the two-way binding instead of replacing it.
        SetCurrentValue(TextProperty, PasswordUtility.GenerateConnectionPassword(20));
    }
}
