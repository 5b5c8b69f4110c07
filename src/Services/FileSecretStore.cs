/*
 * Stores a username and password per key. An in-memory dictionary mirrors secrets.json, and every
 * Save or Delete rewrites the whole file under a lock. On Windows the file keeps only usernames
 * with an empty Pass, and passwords are kept as Credential Manager entries. At construction, any
 * plaintext passwords already in the file are moved across to Credential Manager on Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Meziantou.Framework.Win32;

namespace Cynovik.RemoteManager.Services;

public sealed record SecretRecord(string User, string Pass);

/// <summary>
/// Keeps usernames in secrets.json. On Windows, passwords go to Credential Manager under
/// "Cynovik.RemoteManager:" plus the key. Elsewhere both are stored in the file.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced wholesale at load, then mutated in place by Save, Delete and the migration.
    /// </summary>
    private Dictionary<string, SecretRecord> _cache = new();

    public FileSecretStore()
    {
        var baseDir = GetBaseDir();
        Directory.CreateDirectory(baseDir);
        _path = Path.Combine(baseDir, "secrets.json");
        TryTightenPermissions(baseDir);

        if (File.Exists(_path))
        {
            try
            {
                var json = File.ReadAllText(_path);
                _cache = JsonSerializer.Deserialize<Dictionary<string, SecretRecord>>(json) ?? new();
            }
            catch
            {
                // A malformed file leaves the store empty. The file stays as it is until the next
                // Save or Delete rewrites it from this empty cache.
                _cache = new();
            }
            // The file is rewritten only when at least one plaintext password was actually moved.
            if (IsWindows && MovePasswordsToCredentialManager())
                Persist();
        }
        else
        {
            Persist();
        }
    }

    public (string Username, string Password)? Get(string key)
    {
        if (!_cache.TryGetValue(key, out var rec)) return null;
        if (!IsWindows) return (rec.User, rec.Pass);
        var credential = CredentialManager.ReadCredential(CredentialTarget(key));
        // Falls back to the file's Pass for entries that hold one, and to "" when there is neither
        // a credential nor a stored password.
        return (rec.User, credential?.Password ?? rec.Pass ?? "");
    }

    public void Save(string key, string username, string password)
    {
        lock (_gate)
        {
            if (IsWindows)
            {
                // The credential is written first, so a failure here leaves the cache and the file
                // unchanged.
                CredentialManager.WriteCredential(CredentialTarget(key), username ?? "", password ?? "", CredentialPersistence.LocalMachine);
                _cache[key] = new SecretRecord(username ?? "", "");
            }
            else
            {
                _cache[key] = new SecretRecord(username ?? "", password ?? "");
            }
            Persist();
        }
    }

    public void Delete(string key)
    {
        lock (_gate)
        {
            // The file is rewritten only when the key existed. Credential deletion is attempted
            // either way, and its Win32Exception is ignored.
            if (_cache.Remove(key))
                Persist();
            if (IsWindows)
            {
                try { CredentialManager.DeleteCredential(CredentialTarget(key)); }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
    }

    private static string CredentialTarget(string key) => "Cynovik.RemoteManager:" + key;

    private bool MovePasswordsToCredentialManager()
    {
        var moved = false;
        // Iterates over a copy because the loop replaces entries in _cache.
        foreach (var entry in new List<KeyValuePair<string, SecretRecord>>(_cache))
        {
            if (string.IsNullOrEmpty(entry.Value.Pass)) continue;
            CredentialManager.WriteCredential(CredentialTarget(entry.Key), entry.Value.User ?? "", entry.Value.Pass, CredentialPersistence.LocalMachine);
            _cache[entry.Key] = entry.Value with { Pass = "" };
            moved = true;
        }
        return moved;
    }

    private void Persist()
    {
        var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
        // Writes straight to the target path, with no temporary file in between.
        File.WriteAllText(_path, json);
        TryTightenPermissions(_path);
    }

    /// <summary>
    /// Only acts off Windows: owner-only rwx for the directory and rw for the file. Any failure is
    /// ignored.
    /// </summary>
    private static void TryTightenPermissions(string path)
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                File.SetUnixFileMode(path, Directory.Exists(path)
                    ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
        }
    }

    private static string GetBaseDir()
    {
        var isWin = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        return isWin
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynovik", "RemoteManager")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "Cynovik", "RemoteManager");
    }
}
