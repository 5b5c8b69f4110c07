/*
 * A dialog window for cloning one connection to several users, where the window acts as its own
 * binding source. Load sets the base connection name and fills Items with one selectable entry per
 * user, sorted by email, subscribing to each entry so that selection changes refresh
 * SelectedCount. The template, domain and notes fields are set by the bindings and read only when
 * Clone is pressed. Clone closes the window with the selected user ids and a
 * ConnectionCloneOptions built from those fields, while Cancel closes it with no result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class ConnectionCloneDialog : Window, INotifyPropertyChanged
{
    private string _nameTemplate = "{ConnectionName} - {UserDisplayName}";
    private string _usernameTemplate = "{UserEmail}";
    private string? _domainOverride;
    private bool _copyNotes = true;
    private string _baseConnectionName = string.Empty;

    public string NameTemplate
    {
        get => _nameTemplate;
        set
        {
            // Notifies only on a real change, so bindings are not refreshed for an identical
            // value.
            if (_nameTemplate != value)
            {
                _nameTemplate = value;
                OnPropertyChanged();
            }
        }
    }

    public string UsernameTemplate
    {
        get => _usernameTemplate;
        set
        {
            if (_usernameTemplate != value)
            {
                _usernameTemplate = value;
                OnPropertyChanged();
            }
        }
    }

    public string? DomainOverride
    {
        get => _domainOverride;
        set
        {
            if (_domainOverride != value)
            {
                _domainOverride = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CopyNotes
    {
        get => _copyNotes;
        set
        {
            if (_copyNotes != value)
            {
                _copyNotes = value;
                OnPropertyChanged();
            }
        }
    }

    public string BaseConnectionName
    {
        get => _baseConnectionName;
        private set
        {
            if (_baseConnectionName != value)
            {
                _baseConnectionName = value;
                OnPropertyChanged();
            }
        }
    }

    public ObservableCollection<CloneUserItem> Items { get; } = new();

    /// <summary>
    /// Counted anew on each read with no backing field, so change notices for it are raised by hand
    /// in Load and OnItemPropertyChanged.
    /// </summary>
    public int SelectedCount => Items.Count(i => i.IsSelected);

    public ConnectionCloneDialog()
    {
        InitializeComponent();
        DataContext = this;
        foreach (var item in Items)
        {
            item.PropertyChanged += OnItemPropertyChanged;
        }
    }

    public void Load(ConnectionSummary connection, IEnumerable<AdminUserItem> users)
    {
        BaseConnectionName = connection.Name;
        // Detaching the old entries before clearing stops them from still raising SelectedCount
        // updates when Load runs again.
        foreach (var item in Items)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }
        Items.Clear();
        foreach (var user in users.OrderBy(u => u.Email))
        {
            var item = new CloneUserItem(user);
            item.PropertyChanged += OnItemPropertyChanged;
            Items.Add(item);
        }
        // Clear and Add do not notify SelectedCount themselves, so one notice is raised after the
        // list is rebuilt.
        OnPropertyChanged(nameof(SelectedCount));
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CloneUserItem.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnClone(object? sender, RoutedEventArgs e)
    {
        var selectedIds = Items.Where(i => i.IsSelected).Select(i => i.User.Id).ToList();
        // With nothing selected the click is ignored and the window stays open.
        if (selectedIds.Count == 0)
        {
            return;
        }

        var options = new ConnectionCloneOptions
        {
            NameTemplate = NameTemplate,
            UsernameTemplate = UsernameTemplate,
            DomainOverride = string.IsNullOrWhiteSpace(DomainOverride) ? null : DomainOverride,
            CopyNotes = CopyNotes
        };

        // The result object is what the caller of ShowDialog receives.
        Close(new ConnectionCloneDialogResult(selectedIds, options));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is given.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
