/*
 * Wraps an admin user as a checkable list row. The row raises PropertyChanged only when its
 * selection state actually changes, and it builds read-only summary text from the wrapped user.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public sealed class CloneUserItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public CloneUserItem(AdminUserItem user, bool isSelected = false)
    {
        User = user;
        _isSelected = isSelected;
    }

    public AdminUserItem User { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The equality guard means that assigning the same value again sends no notification,
            // so bound controls do not refresh needlessly.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>
    /// When the display name is null, empty or whitespace, only the email is shown; otherwise a
    /// name "Ana" with email "E" gives "Ana (E)".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(User.DisplayName) ? User.Email : $"{User.DisplayName} ({User.Email})";
    /// <summary>
    /// Display and Detail are recomputed on every read and never raise PropertyChanged, so they do
    /// not update in the view if the wrapped user changes.
    /// </summary>
    public string Detail => $"{User.Role} • {(User.IsActive ? "Active" : "Disabled")} • {(User.HasLicense ? "Licensed" : "Unlicensed")}";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
