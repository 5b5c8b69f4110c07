/*
 * Builds the admin page's data-template controls in code rather than markup, so each factory
 * returns a fresh control tree whose bindings resolve against whatever data context the hosting
 * list or content control supplies. Simple text factories show a single property of a group or
 * usage item. The credential row and the credential editor compose several bound text blocks. The
 * editor reuses the usage-item factory as the item template for its "Used by" list. All bindings
 * name properties by string, so renaming a model property is not caught at compile time and only
 * leaves the field empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Views
{
    public partial class AdminPage : UserControl
    {
        private partial class Templates
        {
            /// <summary>
            /// Each call creates a new TextBlock, so every templated item owns its own instance;
            /// the text comes from the data context's Count.
            /// </summary>
            public static Control BuildGroupConnectionCount()
            {
                var countText = new TextBlock();
                countText.Bind(TextBlock.TextProperty, new Binding("Count"));
                return countText;
            }

            /// <summary>
            /// Shows the Name of whatever group item the template is applied to.
            /// </summary>
            public static Control BuildGroupItem()
            {
                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                return nameText;
            }

            /// <summary>
            /// Builds a list row; the border draws only a 1-pixel bottom edge, so stacked rows are
            /// divided by single lines rather than doubled boxes.
            /// </summary>
            public static Control BuildCredentialItem()
            {
                var border = new Border
                {
                    Padding = new Thickness(8, 4, 8, 4),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                // Binding to the resource observable rather than reading the resource once lets
                // the brush resolve after the border joins the visual tree and follow later
                // changes to WorkspaceBorder.
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("WorkspaceBorder"));

                var panel = new StackPanel();
                border.Child = panel;

                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                panel.Children.Add(nameText);

                var usageText = new TextBlock
                {
                    FontSize = 12
                };
                // For a ConnectionCount of 3 this shows "Used by 3 connections".
                usageText.Bind(TextBlock.TextProperty, new Binding("ConnectionCount") { StringFormat = "Used by {0} connections" });
                // The "muted" class adds no look of its own here; styles that target that class
                // decide how it appears.
                usageText.Classes.Add("muted");
                panel.Children.Add(usageText);

                return border;
            }

            public static Control BuildCredentialUsageItem()
            {
                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                return nameText;
            }

            /// <summary>
            /// Lays the editor out as five auto-height rows with a fixed 90-unit label column and a
            /// star column that takes the remaining width; controls left without SetRow or
            /// SetColumn sit at row 0, column 0.
            /// </summary>
            public static Control BuildCredentialEditor()
            {
                var grid = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("90,*"),
                    RowSpacing = 8,
                    ColumnSpacing = 16
                };

                var nameLabel = new TextBlock
                {
                    Text = "Name:",
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(nameLabel);

                // MaxLength caps what the user can type, and the two-way binding writes each edit
                // back to Name on the data context.
                var nameBox = new TextBox
                {
                    MaxLength = 200
                };
                Grid.SetColumn(nameBox, 1);
                nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
                grid.Children.Add(nameBox);

                var domainLabel = new TextBlock
                {
                    Text = "Domain:",
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(domainLabel, 1);
                grid.Children.Add(domainLabel);

                var domainBox = new TextBox
                {
                    MaxLength = 256
                };
                Grid.SetRow(domainBox, 1);
                Grid.SetColumn(domainBox, 1);
                domainBox.Bind(TextBox.TextProperty, new Binding("Domain") { Mode = BindingMode.TwoWay });
                grid.Children.Add(domainBox);

                var usernameLabel = new TextBlock
                {
                    Text = "Username:",
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(usernameLabel, 2);
                grid.Children.Add(usernameLabel);

                var usernameBox = new TextBox
                {
                    MaxLength = 256
                };
                Grid.SetRow(usernameBox, 2);
                Grid.SetColumn(usernameBox, 1);
                usernameBox.Bind(TextBox.TextProperty, new Binding("Username") { Mode = BindingMode.TwoWay });
                grid.Children.Add(usernameBox);

                // Top alignment plus a 9-unit top margin keeps the label level with the password
                // box itself rather than centred against the box and its hint together.
                var passwordLabel = new TextBlock
                {
                    Text = "Password:",
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 9, 0, 0)
                };
                Grid.SetRow(passwordLabel, 3);
                grid.Children.Add(passwordLabel);

                var passwordPanel = new StackPanel
                {
                    Spacing = 4
                };
                Grid.SetRow(passwordPanel, 3);
                Grid.SetColumn(passwordPanel, 1);
                grid.Children.Add(passwordPanel);

                // The two-way binding targets the field's own TextProperty, so edits reach
                // Password on the data context the same way the plain text boxes update theirs.
                var passwordField = new ConnectionPasswordField();
                passwordField.Bind(ConnectionPasswordField.TextProperty, new Binding("Password") { Mode = BindingMode.TwoWay });
                passwordPanel.Children.Add(passwordField);

                var passwordHint = new TextBlock
                {
                    Text = "Leave blank to keep the existing password. New credentials require a password.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12
                };
                passwordHint.Classes.Add("muted");
                passwordPanel.Children.Add(passwordHint);

                // A 12-unit top margin lines the label up with the list, which begins 8 units
                // lower inside its cell.
                var usedByLabel = new TextBlock
                {
                    Text = "Used by:",
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 12, 0, 0)
                };
                Grid.SetRow(usedByLabel, 4);
                grid.Children.Add(usedByLabel);

                // The template ignores both lambda arguments; each usage item gets a fresh Name
                // text block whose binding resolves against that item.
                var usersList = new ItemsControl
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    ItemTemplate = new FuncDataTemplate<SharedCredentialUsage>((_, _) => BuildCredentialUsageItem())
                };
                Grid.SetRow(usersList, 4);
                Grid.SetColumn(usersList, 1);
                // ItemsSource follows UsedBy on the data context, so the list shows whatever that
                // collection holds and stays empty while it is null.
                usersList.Bind(ItemsControl.ItemsSourceProperty, new Binding("UsedBy"));
                grid.Children.Add(usersList);

                return grid;
            }
        }
    }
}
