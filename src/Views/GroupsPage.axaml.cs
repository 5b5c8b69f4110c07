/*
 * Code-behind for an Avalonia page that edits groups through a GroupsViewModel, which also serves
 * as its data context. Adding a group and changing the list selection both go through
 * CanLeaveAsync first. That check blocks while the model is busy. With unsaved changes, it asks
 * the user to save, discard or cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class GroupsPage : UserControl
{
    /// <summary>
    /// Set while OnSelectionChanged rewrites the selection, so the SelectionChanged events those
    /// writes raise return early.
    /// </summary>
    bool _selecting;
    public GroupsViewModel ViewModel { get; }

    [Obsolete("Parameterless ctor is for XAML loader/design-time only.")]
    public GroupsPage() : this(new GroupsViewModel(
        Program.Services.GetRequiredService<IStorageProvider>(),
        Program.Services.GetRequiredService<IUiDialogs>(),
        () => Program.Services.GetRequiredService<IConfigService>().Settings.Storage.Mode == StorageMode.Local)) { }

    public GroupsPage(GroupsViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        DataContext = vm;
    }

    public async Task<bool> CanLeaveAsync()
    {
        if (ViewModel.IsBusy) return false;
        if (!ViewModel.HasUnsavedChanges) return true;
        var c = await new UnsavedChangesDialog().ShowDialog<UnsavedChangesChoice>((Window)TopLevel.GetTopLevel(this)!);
        if (c == UnsavedChangesChoice.Cancel) return false;
        // Leaving is allowed only if the save succeeds.
        if (c == UnsavedChangesChoice.Save) return await ViewModel.SaveAsync();
        // Any other choice discards the edits before leaving.
        ViewModel.Cancel(); return true;
    }
    async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_selecting || ViewModel == null || ViewModel.IsBusy || GroupList.SelectedItem == ViewModel.SelectedGroup) return;
        if (GroupList.SelectedItem is not GroupListItem next) return;
        _selecting = true;
        try
        {
            // Restore the current group first, so a cancelled dialog leaves the list unchanged.
            GroupList.SetCurrentValue(ListBox.SelectedItemProperty, ViewModel.SelectedGroup);
            // If the item is no longer in Groups, it is matched by group Id instead.
            if (await CanLeaveAsync()) ViewModel.Select(ViewModel.Groups.Contains(next) ? next : ViewModel.Groups.FirstOrDefault(g => g.Group.Id == next.Group.Id));
            // Keep the list in step with whatever the model now has selected.
            GroupList.SetCurrentValue(ListBox.SelectedItemProperty, ViewModel.SelectedGroup);
        }
        finally
        {
            _selecting = false;
        }
    }
    async void OnAdd(object? sender, RoutedEventArgs e) { if (await CanLeaveAsync()) { ViewModel.Add(); NameInput.Focus(); } }
    async void OnSave(object? sender, RoutedEventArgs e) => await ViewModel.SaveAsync();
    void OnCancel(object? sender, RoutedEventArgs e) => ViewModel.Cancel();
    async void OnDelete(object? sender, RoutedEventArgs e) => await ViewModel.DeleteAsync();
}
