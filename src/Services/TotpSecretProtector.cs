/*
 * Encrypts TOTP secrets for storage with AES-GCM under the key from ISqlMasterKeyProvider, binding
 * each ciphertext to its user's id. Protect serializes the secret and the last accepted time step
 * as JSON, encrypts them, and stores nonce, tag and ciphertext as one Base64 string behind a
 * version prefix. Unprotect reverses that layout using the same user id and returns a
 * TotpSecretState.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// RequiresUpgrade is set when the stored value was not in the prefixed encrypted format.
/// </summary>
public sealed record TotpSecretState(
    string Secret,
    long? LastAcceptedTimeStep = null,
    bool RequiresUpgrade = false);

public sealed class TotpSecretProtector : ITotpSecretProtector
{
    private const string Prefix = "totp:v1:";
    private readonly ISqlMasterKeyProvider _keyProvider;

    public TotpSecretProtector(ISqlMasterKeyProvider keyProvider)
    {
        _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
    }

    public string Protect(
        Guid userId,
        string secret,
        long? lastAcceptedTimeStep = null)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new ArgumentException("TOTP secret is required.", nameof(secret));
        }

        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(
            new Payload(secret.Trim(), lastAcceptedTimeStep));
        // Each call draws a fresh random 12-byte nonce, so the same secret encrypts differently
        // every time.
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        // The user id in 32-digit hex form is authenticated but not stored, so a value copied to
        // another user fails decryption.
        byte[] associatedData = Encoding.UTF8.GetBytes(userId.ToString("N"));
        try
        {
            using var aesGcm = new AesGcm(_keyProvider.GetKey(), tag.Length);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
            // The layout is nonce (12 bytes), then tag (16 bytes), then ciphertext, and Unprotect
            // slices the payload in that same order.
            var payload = new byte[nonce.Length + tag.Length + ciphertext.Length];
            nonce.CopyTo(payload, 0);
            tag.CopyTo(payload, nonce.Length);
            ciphertext.CopyTo(payload, nonce.Length + tag.Length);
            return Prefix + Convert.ToBase64String(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }

    }

    public TotpSecretState Unprotect(Guid userId, string storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            throw new ArgumentException("Stored TOTP secret is required.", nameof(storedValue));
        }

        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // A value without the prefix is taken as a plain secret and marked for re-protection.
            return new TotpSecretState(storedValue.Trim(), RequiresUpgrade: true);
        }

        try
        {
            byte[] payload = Convert.FromBase64String(storedValue[Prefix.Length..]);
            int nonceSize = AesGcm.NonceByteSizes.MaxSize;
            int tagSize = AesGcm.TagByteSizes.MaxSize;
            // At least one ciphertext byte is required. For example, a 100-byte payload leaves 100
            // - 12 - 16 = 72 plaintext bytes. This exception is not one of the types the catch
            // below wraps.
            if (payload.Length <= nonceSize + tagSize)
            {
                throw new InvalidOperationException("Encrypted TOTP secret is malformed.");
            }

            var plaintext = new byte[payload.Length - nonceSize - tagSize];
            byte[] associatedData = Encoding.UTF8.GetBytes(userId.ToString("N"));
            try
            {
                using var aesGcm = new AesGcm(_keyProvider.GetKey(), tagSize);
                aesGcm.Decrypt(
                    payload.AsSpan(0, nonceSize),
                    payload.AsSpan(nonceSize + tagSize),
                    payload.AsSpan(nonceSize, tagSize),
                    plaintext,
                    associatedData);
                var data = JsonSerializer.Deserialize<Payload>(plaintext)
                    ?? throw new InvalidOperationException("Encrypted TOTP secret is empty.");
                if (string.IsNullOrWhiteSpace(data.Secret))
                {
                    throw new InvalidOperationException("Encrypted TOTP secret is empty.");
                }
                return new TotpSecretState(data.Secret, data.LastAcceptedTimeStep);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            throw new InvalidOperationException(
                "Failed to decrypt the TOTP secret. Verify the server encryption key.",
                ex);
        }
    }

    private sealed record Payload(string Secret, long? LastAcceptedTimeStep);
}
