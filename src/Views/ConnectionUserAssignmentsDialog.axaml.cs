/*
 * Shows users as checkable rows and returns the checked user ids when the dialog closes. Load must
 * run first to fill Items and mark users already assigned. Save closes with a list of the checked
 * ids, and Cancel closes with null.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Views;

public partial class ConnectionUserAssignmentsDialog : Window
{
    public ObservableCollection<UserSelection> Items { get; } = new ObservableCollection<UserSelection>();

    public ConnectionUserAssignmentsDialog()
    {
        InitializeComponent();
        // Bindings in the view resolve against this window, so they see Items directly.
        this.DataContext = this;
    }

    public void Load(System.Collections.Generic.IEnumerable<UserSummary> users, System.Collections.Generic.IEnumerable<System.Guid> assigned)
    {
        Items.Clear();
        // Ids go into a set, so duplicate ids in assigned have no effect. A user is pre-checked
        // only when their Id is in the set.
        var set = new System.Collections.Generic.HashSet<System.Guid>(assigned);
        foreach (var u in users)
            Items.Add(new UserSelection(u.Id, u.Email, u.DisplayName, u.Role, u.IsActive, u.HasLicense, u.ConnectionCount, set.Contains(u.Id)));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // Ids come out in the order the users were loaded.
        Close(Items.Where(u => u.IsSelected).Select(u => u.Id).ToList());
    }
}
