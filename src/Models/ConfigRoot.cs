/*
 * Holds group and connection lists, each empty on a new instance.
 */
namespace Cynovik.RemoteManager.Models;

public sealed class ConfigRoot
{
    public List<Group> Groups { get; set; } = new();
    public List<Connection> Connections { get; set; } = new();
}
