/*
 * Gives access to one AppSettings object and a Save call that takes no arguments.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public interface IConfigService
{
    AppSettings Settings { get; }
    void Save();
}
