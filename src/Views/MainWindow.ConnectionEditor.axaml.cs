/*
 * Builds in code a two-column form for editing one connection, where every field is bound to
 * whatever DataContext the returned grid inherits. Labels go in the left column and editors in the
 * right column, one field per row. Most rows use the AddLabel and AddTextBox helpers. The password
 * row uses its own field control, and the group row uses a combo box whose choices come from the
 * enclosing window's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates a new, unattached grid on each call, so no binding resolves until the caller places
    /// it under a data context.
    /// </summary>
    private static Grid BuildConnectionEditor()
    {
        Grid grid = new Grid();
        // Rows 0 to 6 size to their content; the trailing star row is left empty and absorbs spare
        // height so the fields stay packed at the top.
        grid.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*");
        // Labels sit in a fixed 90-unit column, and editors stretch across the remaining width.
        grid.ColumnDefinitions = new ColumnDefinitions("90,*");
        grid.ColumnSpacing = 12.0;
        grid.RowSpacing = 10.0;

        AddLabel(grid, "Name:", 0);
        AddTextBox(grid, 0, "Name");

        AddLabel(grid, "Host:", 1);
        TextBox hostBox = AddTextBox(grid, 1, "Host");
        // The placeholder only hints at the format; nothing here splits or checks the port.
        hostBox.PlaceholderText = "server[:port]";

        AddLabel(grid, "Domain:", 2);
        AddTextBox(grid, 2, "Domain");

        AddLabel(grid, "Username:", 3);
        AddTextBox(grid, 3, "Username");

        AddLabel(grid, "Password:", 4);
        ConnectionPasswordField passwordField = new ConnectionPasswordField();
        grid.Children.Add(passwordField);
        Grid.SetRow(passwordField, 4);
        Grid.SetColumn(passwordField, 1);
        // Two-way, like the text boxes, so typing in the field writes back to Password.
        passwordField.Bind(ConnectionPasswordField.TextProperty, new Binding("Password") { Mode = BindingMode.TwoWay });

        AddLabel(grid, "Notes:", 5);
        TextBox notesBox = AddTextBox(grid, 5, "Notes");
        // Lets Enter insert line breaks rather than being ignored; the fixed height keeps
        // multi-line notes from growing the row.
        notesBox.AcceptsReturn = true;
        notesBox.Height = 120.0;

        TextBlock groupLabel = new TextBlock();
        grid.Children.Add(groupLabel);
        // With no column set, the label falls in column 0 with the other labels.
        Grid.SetRow(groupLabel, 6);
        groupLabel.Text = "Group:";

        ComboBox groupBox = new ComboBox();
        grid.Children.Add(groupBox);
        Grid.SetRow(groupBox, 6);
        Grid.SetColumn(groupBox, 1);
        // Resolved through the enclosing window, whose DataContext holds the group choices; a
        // built template has no name scope in which to look up "Root".
        groupBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ConnectionGroups")
            { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
        groupBox.PlaceholderText = "Ungrouped";
        // The selection round-trips as the chosen item's Id, not the item itself. When
        // GroupId matches no item, nothing is selected and "Ungrouped" shows.
        groupBox.Bind(ComboBox.SelectedValueProperty, new Binding("GroupId") { Mode = BindingMode.TwoWay });
        groupBox.SelectedValueBinding = new Binding("Id");
        // The template ignores its item argument; Name binds through the item's
        // DataContext.
        groupBox.ItemTemplate = new FuncDataTemplate<GroupChoice>((choice, _) => BuildGroupChoiceItem());

        return grid;
    }

    /// <summary>
    /// Returns a fresh TextBlock on every call, so each dropdown entry gets its own control that
    /// shows the Name of the item it represents.
    /// </summary>
    private static Control BuildGroupChoiceItem()
    {
        TextBlock textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    /// <summary>
    /// Places fixed, unbound caption text in column 0 of the given row.
    /// </summary>
    private static void AddLabel(Grid grid, string text, int row)
    {
        TextBlock label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        label.Text = text;
    }

    /// <summary>
    /// Binds the box two-way to the given path and returns it so callers can tweak single fields,
    /// as the Host and Notes rows do.
    /// </summary>
    private static TextBox AddTextBox(Grid grid, int row, string path)
    {
        TextBox textBox = new TextBox();
        grid.Children.Add(textBox);
        Grid.SetRow(textBox, row);
        Grid.SetColumn(textBox, 1);
        textBox.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return textBox;
    }
}
