using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Holds the single in-memory copy of settings.json, loaded once at construction.
/// </summary>
public sealed class ConfigService : IConfigService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _file;

    public AppSettings Settings { get; }

    public ConfigService()
    {
        // Create: on a fresh profile the config folder does not exist yet, and without it the path
        // comes back empty and the files would land in the working directory.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Cynovik", "RemoteManager");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "settings.json");
        Settings = File.Exists(_file)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), JsonOpts) ?? new AppSettings()
            : new AppSettings();
        // Creates the file on first run and rewrites a loaded one in the current shape, dropping
        // null properties.
        Save();
    }

    public void Save()
    {
        var temporary = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Temp-then-move keeps the previous file intact if writing fails. The finally removes any
        // leftover temporary.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(Settings, JsonOpts)); File.Move(temporary, _file, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
