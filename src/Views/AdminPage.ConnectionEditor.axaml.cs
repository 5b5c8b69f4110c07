/*
 * Builds the connection editor form in code as a two-column grid, with labels in column 0 and
 * inputs in column 1. Inputs bind two-way to properties of the editor's DataContext, which the
 * combo box handlers treat as a ConnectionEdit draft. The group and shared-credential lists come
 * from the page's own DataContext through FromPage. The credential rows are shown or hidden by the
 * draft's UseSharedCredentials and UsesOwnCredentials values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Views;

public partial class AdminPage : UserControl
{
    private Control BuildConnectionEditor()
    {
        // There are nine Auto rows, one per field, and a final star row for the notes box, which
        // takes the leftover height. Every Place call below uses a fixed row index from 0 to 9, so
        // a new field needs a new row definition and the later indices shifted.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("90,*"),
            RowSpacing = 8,
            ColumnSpacing = 16
        };

        AddLabel(grid, "Name:", 0);
        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, TwoWay("Name"));
        Place(grid, nameBox, 0, 1);

        AddLabel(grid, "Group:", 1);
        // Shows GroupChoice items but writes only their Id into GroupId. When nothing
        // matches, the "Ungrouped" placeholder is shown.
        var groupBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Ungrouped",
            SelectedValueBinding = new Binding("Id"),
            ItemTemplate = new FuncDataTemplate<GroupChoice>((_, _) => BuildGroupChoiceTemplate())
        };
        groupBox.Bind(ItemsControl.ItemsSourceProperty, FromPage("ConnectionGroups"));
        groupBox.Bind(SelectingItemsControl.SelectedValueProperty, TwoWay("GroupId"));
        // A null value selects nothing and leaves the previous draft's group shown, so an
        // ungrouped draft picks the "Ungrouped" choice itself (and the credential box below clears).
        groupBox.DataContextChanged += (_, _) => { if (groupBox.DataContext is ConnectionEdit { GroupId: null }) groupBox.SelectedIndex = 0; };
        Place(grid, groupBox, 1, 1);

        AddLabel(grid, "Host:", 2);
        var hostBox = new TextBox { PlaceholderText = "server[:port]" };
        hostBox.Bind(TextBox.TextProperty, TwoWay("Host"));
        Place(grid, hostBox, 2, 1);

        var useSharedBox = new CheckBox { Content = "Use shared credentials" };
        // Visibility here comes from the page's model, not the draft, so the option shows only
        // when the page reports SupportsSharedCredentials. It sits in row 3 without a label.
        useSharedBox.Bind(Visual.IsVisibleProperty, FromPage("SupportsSharedCredentials"));
        useSharedBox.Bind(ToggleButton.IsCheckedProperty, TwoWay("UseSharedCredentials"));
        Place(grid, useSharedBox, 3, 1);

        var sharedPanel = new StackPanel { Spacing = 8 };
        // This binding has no page source, so it follows the edited connection's
        // UseSharedCredentials and toggles together with the checkbox above.
        sharedPanel.Bind(Visual.IsVisibleProperty, new Binding("UseSharedCredentials"));
        var sharedBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Select a shared credential",
            SelectedValueBinding = new Binding("Id"),
            ItemTemplate = new FuncDataTemplate<SharedCredentialSummary>((_, _) => BuildSharedCredentialTemplate())
        };
        // Items are SharedCredentialSummary entries from the page's Credentials.Items, and only
        // the chosen item's Id is written to SharedCredentialId.
        sharedBox.Bind(ItemsControl.ItemsSourceProperty, FromPage("Credentials.Items"));
        sharedBox.Bind(SelectingItemsControl.SelectedValueProperty, TwoWay("SharedCredentialId"));
        // Index -1 clears the selection so the "Select a shared credential" placeholder shows
        // instead of the credential picked in the previous draft. The group box instead selects
        // index 0.
        sharedBox.DataContextChanged += (_, _) => { if (sharedBox.DataContext is ConnectionEdit { SharedCredentialId: null }) sharedBox.SelectedIndex = -1; };
        sharedPanel.Children.Add(sharedBox);
        var sharedHint = new TextBlock
        {
            Text = "Uses the shared username, password and domain. Saving replaces this connection’s stored credentials.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        sharedHint.Classes.Add("muted");
        sharedPanel.Children.Add(sharedHint);
        Place(grid, sharedPanel, 4, 1);

        // Each label and its input are separate grid children, so both must bind to
        // UsesOwnCredentials. Hiding only one would leave a stray label or an unlabeled box.
        var domainLabel = AddLabel(grid, "Domain:", 5);
        domainLabel.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        var domainBox = new TextBox();
        domainBox.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        domainBox.Bind(TextBox.TextProperty, TwoWay("Domain"));
        Place(grid, domainBox, 5, 1);

        var usernameLabel = AddLabel(grid, "Username:", 6);
        usernameLabel.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        var usernameBox = new TextBox();
        usernameBox.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        usernameBox.Bind(TextBox.TextProperty, TwoWay("Username"));
        Place(grid, usernameBox, 6, 1);

        var passwordLabel = AddLabel(grid, "Password:", 7);
        // Top alignment plus a 9 margin lines the label up with the password field rather than
        // centering it against the field and its hint together.
        passwordLabel.VerticalAlignment = VerticalAlignment.Top;
        passwordLabel.Margin = new Thickness(0, 9, 0, 0);
        passwordLabel.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        var passwordPanel = new StackPanel { Spacing = 4 };
        passwordPanel.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        var passwordField = new ConnectionPasswordField();
        // ConnectionPasswordField exposes its own TextProperty, which carries the draft's Password
        // both ways.
        passwordField.Bind(ConnectionPasswordField.TextProperty, TwoWay("Password"));
        passwordPanel.Children.Add(passwordField);
        passwordPanel.Children.Add(new TextBlock
        {
            Text = "Leave blank to keep the existing password.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.7
        });
        Place(grid, passwordPanel, 7, 1);

        var rememberBox = new CheckBox { Content = "Remember password" };
        rememberBox.Bind(Visual.IsVisibleProperty, new Binding("UsesOwnCredentials"));
        rememberBox.Bind(ToggleButton.IsCheckedProperty, TwoWay("RememberPassword"));
        Place(grid, rememberBox, 8, 1);

        var notesLabel = AddLabel(grid, "Notes:", 9);
        notesLabel.VerticalAlignment = VerticalAlignment.Top;
        notesLabel.Margin = new Thickness(0, 9, 0, 0);
        // A fixed height of 120 with AcceptsReturn gives a multi-line box, and the star row lets
        // the grid grow below it.
        var notesBox = new TextBox
        {
            AcceptsReturn = true,
            Height = 120,
            TextWrapping = TextWrapping.Wrap
        };
        notesBox.Bind(TextBox.TextProperty, TwoWay("Notes"));
        Place(grid, notesBox, 9, 1);

        return grid;
    }

    /// <summary>
    /// Both item templates display only the item's Name, while SelectedValueBinding supplies the
    /// Id.
    /// </summary>
    private static Control BuildGroupChoiceTemplate() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };

    private static Control BuildSharedCredentialTemplate() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };

    /// <summary>
    /// Returns the label so callers can bind its visibility or change its alignment and margin.
    /// </summary>
    private static TextBlock AddLabel(Grid grid, string text, int row)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Place(grid, label, row, 0);
        return label;
    }

    /// <summary>
    /// The attached row and column are set before the control joins the grid's children.
    /// </summary>
    private static void Place(Grid grid, Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>
    /// The path resolves against the control's inherited DataContext, so edits write straight back
    /// to the draft property of that name.
    /// </summary>
    private static Binding TwoWay(string path) => new(path) { Mode = BindingMode.TwoWay };

    /// <summary>
    /// Resolves the path against this page's DataContext, not the editor's own DataContext. This
    /// lets lists held by the page's model feed controls whose selection is written back to the
    /// edited connection. The page is named as the source rather than searched for, so the lists
    /// stay while the Connections tab is switched away and its content leaves the visual tree.
    /// </summary>
    private Binding FromPage(string path) => new($"DataContext.{path}") { Source = this };
}
