/*
 * Pairs a connection id and its display text with a selected flag. Only IsSelected can change
 * after construction.
 */
namespace Cynovik.RemoteManager.Views;
public sealed class ConnectionSelection
{
    public ConnectionSelection(Guid id, string display, bool isSelected)
    {
        Id = id;
        Display = display;
        IsSelected = isSelected;
    }

    public Guid Id { get; }
    public string Display { get; }
    public bool IsSelected { get; set; }
}
