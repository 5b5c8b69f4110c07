using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cynovik.RemoteManager.Views;

/// <summary>
/// Stay and Cancel are one value, the default, so closing the dialog keeps the user on the page.
/// </summary>
public enum UnsavedChangesChoice
{
    Cancel = 0,
    Stay = Cancel,
    Discard,
    Save,
}

public sealed class UnsavedChangesDialog : Window
{
    public UnsavedChangesDialog()
    {
        Title = "Unsaved changes";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Classes.Add("workspace");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Array order sets the left-to-right button order, and each label is the enum member's
        // name; Stay shares its value with Cancel, so its label is written out.
        foreach (var choice in new[] { UnsavedChangesChoice.Stay, UnsavedChangesChoice.Discard, UnsavedChangesChoice.Save })
        {
            // Escape presses the Stay button, so the keyboard dismissal keeps the user on the
            // page.
            var button = new Button { Content = choice == UnsavedChangesChoice.Stay ? "Stay" : choice.ToString(), IsCancel = choice == UnsavedChangesChoice.Stay };
            if (choice == UnsavedChangesChoice.Save) button.Classes.Add("primary");
            // Each button closes with its own choice because foreach gives every iteration a fresh
            // variable.
            button.Click += (_, _) => Close(choice);
            buttons.Children.Add(button);
        }

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = "Save your changes?", FontSize = 22, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "Save before leaving, discard your edits, or stay on this page.", TextWrapping = TextWrapping.Wrap },
                buttons
            }
        };
    }
}
