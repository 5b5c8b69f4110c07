/*
 * Supplies the AES key for SQL credential encryption. It reads the key from a Base64 key file or
 * an inline Base64 setting, checks that it decodes to a valid AES key length, and caches it until
 * ClearCache is called.
 */
using System.IO;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public sealed class SqlMasterKeyProvider : ISqlMasterKeyProvider
{
    private readonly AppSettings _settings;
    private byte[]? _cachedKey;

    public SqlMasterKeyProvider(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public int KeyVersion => _settings.Storage.Sql.CredentialKeyVersion;

    public ReadOnlySpan<byte> GetKey()
    {
        // Only a key that has already passed the length check is cached, so a non-empty cache is
        // returned without checking it again.
        if (_cachedKey is { Length: > 0 })
        {
            return _cachedKey;
        }

        byte[] keyBytes = LoadKeyBytes();
        // The accepted lengths match AES-128, AES-192 and AES-256. For example, a 44-character
        // Base64 string that decodes to 32 bytes passes, while 20 bytes throws and leaves the
        // cache empty.
        if (keyBytes.Length is not (16 or 24 or 32))
        {
            throw new InvalidOperationException(
                "SQL credential key must decode to 16, 24, or 32 bytes (AES key).");
        }

        _cachedKey = keyBytes;
        return _cachedKey;
    }

    public void ClearCache()
    {
        _cachedKey = null;
    }

    private byte[] LoadKeyBytes()
    {
        string? keyFile = _settings.Storage.Sql.CredentialKeyFile?.Trim();
        // A configured file path takes precedence over the inline key, and a missing or empty file
        // throws instead of falling back to the inline key.
        if (!string.IsNullOrWhiteSpace(keyFile))
        {
            if (!File.Exists(keyFile))
            {
                throw new InvalidOperationException($"SQL credential key file not found: {keyFile}");
            }

            string base64 = File.ReadAllText(keyFile).Trim();
            if (string.IsNullOrWhiteSpace(base64))
            {
                throw new InvalidOperationException("SQL credential key file is empty.");
            }

            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException(
                    "SQL credential key file must contain a Base64-encoded key.", ex);
            }
        }

        string? base64Key = _settings.Storage.Sql.CredentialKey?.Trim();
        if (string.IsNullOrWhiteSpace(base64Key))
        {
            throw new InvalidOperationException(
                "No server encryption key configured. Provide a Base64 key or key file path.");
        }

        try
        {
            return Convert.FromBase64String(base64Key);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("SQL credential key is not valid Base64.", ex);
        }
    }
}
