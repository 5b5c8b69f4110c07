/*
 * Named group entity for binding: the Id and Name setters raise PropertyChanged on every
 * assignment, even an unchanged one, while RowVersion changes without notice.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cynovik.RemoteManager.Models;

public sealed class Group : INotifyPropertyChanged
{
    /// <summary>
    /// A new group gets a fresh random id and the name "Group" until one is set.
    /// </summary>
    private Guid _id = Guid.NewGuid();
    private string _name = "Group";

    public Guid Id
    {
        get => _id;
        set
        {
            _id = value;
            OnChanged(nameof(Id));
        }
    }
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnChanged(nameof(Name));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
