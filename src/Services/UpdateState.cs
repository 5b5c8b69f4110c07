/*
 * Persists the update checker's state as JSON under the user's roaming application data folder.
 * Load returns a fresh state on any error and passes a stored manifest back through
 * ReleaseManifest.Parse. Save writes to a uniquely named temporary file, moves it over the target,
 * and ignores failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cynovik.RemoteManager.Services;

public sealed class UpdateState
{
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public string? ETag { get; set; }
    public ReleaseManifest? Manifest { get; set; }
    /// <summary>
    /// Maps a release key to the time until which automatic notices for it stay hidden.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Reminders { get; set; } = new();
}

public interface IUpdateStateStore
{
    UpdateState Load();
    void Save(UpdateState state);
}

public sealed class UpdateStateStore : IUpdateStateStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynovik", "RemoteManager", "updates.json");
    public UpdateState Load()
    {
        try
        {
            var state = JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_path), ReleaseManifest.JsonOptions) ?? new();
            if (state.Manifest is not null)
                state.Manifest = ReleaseManifest.Parse(JsonSerializer.SerializeToUtf8Bytes(state.Manifest, ReleaseManifest.JsonOptions));
            // A JSON null for Reminders would override the initializer, so it is restored here.
            state.Reminders ??= new();
            return state;
        }
        catch { return new(); }
    }
    public void Save(UpdateState state)
    {
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(state, ReleaseManifest.JsonOptions));
            // Moving a complete file over the target means a reader never sees a half-written
            // state file.
            File.Move(temp, _path, overwrite: true);
        }
        catch { }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }
}
