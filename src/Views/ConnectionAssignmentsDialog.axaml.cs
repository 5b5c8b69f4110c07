/*
 * Lets the user tick which connections are assigned. Load rebuilds the checklist from the given
 * options and pre-ticks any whose id is in the assigned set. Closing returns null on cancel, or
 * the ticked ids on save.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Views;

public partial class ConnectionAssignmentsDialog : Window
{
    public ObservableCollection<ConnectionSelection> Items { get; } = [];

    public ConnectionAssignmentsDialog()
    {
        InitializeComponent();
        // The dialog is its own data context, so the markup binds directly to Items.
        DataContext = this;
    }

    public void Load(IEnumerable<ConnectionSummary> options, IEnumerable<Guid> assigned)
    {
        Items.Clear();
        // Duplicate assigned ids collapse here, and assigned ids that match no option are silently
        // dropped.
        var selected = new HashSet<Guid>(assigned);
        // Each row is labelled "Group / Name" when a group name exists, or the name alone
        // otherwise.
        foreach (var connection in options)
            Items.Add(new ConnectionSelection(connection.Id, string.IsNullOrWhiteSpace(connection.GroupName) ? connection.Name : connection.GroupName + " / " + connection.Name, selected.Contains(connection.Id)));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
    /// <summary>
    /// Ids come back in row order; an empty list means nothing was ticked, which differs from the
    /// null returned on cancel.
    /// </summary>
    private void OnSave(object? sender, RoutedEventArgs e) => Close(Items.Where(i => i.IsSelected).Select(i => i.Id).ToList());
}
