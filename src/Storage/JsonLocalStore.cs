/*
 * Stores groups and connections as one JSON document, by default connections.json under the user's
 * application-data folder. JsonLocalStore reads and writes the whole root. LocalStorageProvider
 * runs each storage operation as a load, an in-memory change and a full rewrite of the file, with
 * nothing cached between calls. Loading also reads an older layout in which the file holds only a
 * bare array of connections. On both paths, an empty-Guid group id is turned into null.
 */
using System.Text.Json;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Storage;

public sealed class JsonLocalStore
{
    private readonly string _path;
    public JsonLocalStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Cynovik", "RemoteManager", "connections.json"))
    { }

    public JsonLocalStore(string path)
    {
        // A relative path is resolved against the current directory once, here. Creating the
        // folder at construction means File.Create in SaveRootAsync does not fail on first save.
        _path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<List<Connection>> LoadAsync()
    {
        var root = await LoadRootAsync();
        return root.Connections;
    }

    public async Task SaveAsync(IEnumerable<Connection> items)
    {
        // The root is read first so that the stored groups survive; only the connection list is
        // replaced.
        var root = await LoadRootAsync();
        root.Connections = items.ToList();
        await SaveRootAsync(root);
    }

    public async Task<ConfigRoot> LoadRootAsync()
    {
        // A missing file reads as an empty catalogue rather than an error.
        if (!File.Exists(_path)) return new ConfigRoot();
        await using var s = File.OpenRead(_path);
        try
        {
            var root = await JsonSerializer.DeserializeAsync<ConfigRoot>(s, JsonOptions());
            if (root is not null)
            {
                // Mapping Guid.Empty to null gives "no group" a single value, so group filters and
                // group deletes never have to match both forms.
                foreach (var c in root.Connections.Where(c => c.GroupId == Guid.Empty))
                    c.GroupId = null;
                return root;
            }
        }
        catch { /* legacy array format below */ }

        // The failed attempt has already consumed the stream, so it must be rewound before reading
        // it again.
        s.Position = 0;
        var legacy = await JsonSerializer.DeserializeAsync<List<Connection>>(s, JsonOptions()) ?? [];
        foreach (var c in legacy)
        {
            if (c.GroupId == Guid.Empty) c.GroupId = null;
        }

        // The array format has no groups, so the group list starts empty even when connections
        // still carry group ids.
        return new ConfigRoot { Groups = [], Connections = legacy };
    }

    public async Task SaveRootAsync(ConfigRoot root)
    {
        // File.Create truncates any existing file, so the new root fully replaces the old
        // contents.
        await using var s = File.Create(_path);
        await JsonSerializer.SerializeAsync(s, root, new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true };
}

public sealed class LocalStorageProvider : IStorageProvider
{
    private readonly JsonLocalStore _json;

    public LocalStorageProvider(JsonLocalStore json) => _json = json;

    public Task InitAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct)
    {
        var root = await _json.LoadRootAsync();
        return root.Groups;
    }

    public async Task<Group> UpsertGroupAsync(Group group, CancellationToken ct)
    {
        var error = ApiInputPolicy.ValidateGroupName(group.Name);
        if (error is not null) throw new StorageException(error);
        // The name is validated first, and the trimmed form is what gets stored and returned.
        group.Name = group.Name.Trim();

        var root = await _json.LoadRootAsync();
        var existing = root.Groups.FirstOrDefault(g => g.Id == group.Id);
        if (existing is null)
            root.Groups.Add(group);
        else existing.Name = group.Name;
        await _json.SaveRootAsync(root);
        return group;
    }

    public async Task DeleteGroupAsync(Guid groupId, byte[]? rowVersion, CancellationToken ct)
    {
        var root = await _json.LoadRootAsync();
        root.Groups.RemoveAll(g => g.Id == groupId);
        // Deleting a group leaves its connections in place, ungrouped, rather than removing them.
        foreach (var c in root.Connections.Where(c => c.GroupId == groupId))
            c.GroupId = null;
        await _json.SaveRootAsync(root);
    }

    public async Task<IReadOnlyList<Connection>> GetConnectionsAsync(Guid? groupId, CancellationToken ct)
    {
        var root = await _json.LoadRootAsync();
        // A null id returns every connection.
        return groupId is null
            ? root.Connections
            : root.Connections.Where(c => c.GroupId == groupId).ToList();
    }

    public async Task<Connection> UpsertConnectionAsync(Connection connection, CancellationToken ct)
    {
        var root = await _json.LoadRootAsync();
        var existing = root.Connections.FirstOrDefault(c => c.Id == connection.Id);
        if (existing is null)
            root.Connections.Add(connection);
        else
            // The stored row is replaced whole, so every edited field is kept.
            root.Connections[root.Connections.IndexOf(existing)] = connection;
        await _json.SaveRootAsync(root);
        return connection;
    }

    public async Task DeleteConnectionAsync(Guid connectionId, byte[]? rowVersion, CancellationToken ct)
    {
        var root = await _json.LoadRootAsync();
        // If no connection has the id, nothing is removed, but the file is still rewritten.
        root.Connections.RemoveAll(c => c.Id == connectionId);
        await _json.SaveRootAsync(root);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
