/*
 * Builds the main window's status header in code rather than markup. One helper returns the "last
 * updated" text on its own. The other returns a two-column grid: an icon tile on the left and a
 * stack of three single-line texts on the right. Every text is bound by property name to whatever
 * DataContext the controls inherit once they are placed in the window. Colors come from resource
 * keys, not fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cynovik.RemoteManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a lone trimmed text bound to LastUpdated, so it shows nothing until an inherited
    /// DataContext supplies that property.
    /// </summary>
    private static Control BuildLastUpdatedText()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastUpdated"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    private static Control BuildStatusHeader()
    {
        var icon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Data = Geometry.Parse("M2,3 H22 V17 H13 V20 H17 V22 H7 V20 H11 V17 H2 Z M4,5 V15 H20 V5 Z")
        };
        // A resource observable, rather than a one-time lookup, lets the foreground follow later
        // changes to WorkspaceAccent. The lookup starts at the icon and walks up the tree, so it
        // resolves once the control is attached.
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("WorkspaceAccent"));

        var iconBorder = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };
        // Uses the same live resource lookup as the icon's foreground, here for WorkspaceSelection
        // as the tile background.
        iconBorder.Bind(Border.BackgroundProperty, iconBorder.GetResourceObservable("WorkspaceSelection"));

        var details = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // Text and tooltip share one binding so the full status stays readable after
                    // ellipsis trimming. The third line has no tooltip.
                    [!TextBlock.TextProperty] = new Binding("ConnectionStatus"),
                    [!ToolTip.TipProperty] = new Binding("ConnectionStatus"),
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    [!TextBlock.TextProperty] = new Binding("LatestLog"),
                    [!ToolTip.TipProperty] = new Binding("LatestLog"),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    [!TextBlock.TextProperty] = new Binding("LatestHistory"),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                }
            }
        };
        // Puts the details in the star column so they take the remaining width. The icon tile
        // keeps column 0, which is Auto-sized to 32, plus 12 of spacing.
        Grid.SetColumn(details, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            Children =
            {
                iconBorder,
                details
            }
        };
    }
}
