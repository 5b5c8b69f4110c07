/*
 * Builds a bordered summary panel for one user in code, with all its text bound to whatever
 * DataContext the returned control inherits. BuildUserSummary stacks the name, the email and two
 * wrapping rows of label/value pairs, and LabeledValue creates each of those pairs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Cynovik.RemoteManager.Views;

public partial class AdminPage : UserControl
{
    private static Control BuildUserSummary()
    {
        var border = new Border
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // The brush is bound to the resource instead of being looked up once, so it resolves after
        // the border joins a tree that defines "WorkspaceBorder" and follows later changes to that
        // resource.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("WorkspaceBorder"));

        border.Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    // The ! indexer creates a binding whose path is resolved against the inherited
                    // DataContext.
                    [!TextBlock.TextProperty] = new Binding("DisplayName"),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Email"),
                    TextWrapping = TextWrapping.Wrap
                },
                new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        LabeledValue("Role: ", "Role"),
                        LabeledValue("Active: ", "IsActive"),
                        LabeledValue("License: ", "HasLicense"),
                        LabeledValue("Connections: ", "ConnectionCount")
                    }
                },
                new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        LabeledValue("Created: ", "CreatedUtc"),
                        LabeledValue("Last login: ", "LastLoginUtc")
                    }
                }
            }
        };

        return border;
    }

    /// <summary>
    /// Puts a fixed label and one bound value in a single TextBlock so that the pair wraps as one
    /// unit.
    /// </summary>
    private static TextBlock LabeledValue(string label, string path)
    {
        // The right margin of 16 spaces the pairs apart, and the top margin of 4 separates wrapped
        // rows.
        var text = new TextBlock { Margin = new Thickness(0, 4, 16, 0) };
        text.Inlines!.Add(new Run { Text = label });
        text.Inlines.Add(" ");
        // Non-text values such as IsActive or CreatedUtc are converted to text by the binding.
        text.Inlines.Add(new Run { [!Run.TextProperty] = new Binding(path) });
        return text;
    }
}
