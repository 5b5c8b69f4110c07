/*
 * Encrypts and decrypts connection credentials with AES-GCM, using the key and key version
 * supplied by an ISqlMasterKeyProvider. Encrypt serializes the trimmed username and the password
 * to JSON, encrypts them under a fresh random nonce with a 16-byte tag, and returns ciphertext,
 * nonce, tag and key version together. Decrypt reverses this and turns tag or key mismatches into
 * InvalidOperationException.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public sealed class AesCredentialProtector : ICredentialProtector
{
    private readonly ISqlMasterKeyProvider _keyProvider;

    public AesCredentialProtector(ISqlMasterKeyProvider keyProvider)
    {
        _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
    }

    public EncryptedCredential? Encrypt(PlainCredential? credential)
    {
        if (credential is null)
            return null;

        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new CredentialPayload(credential.Username?.Trim(), credential.Password ?? string.Empty));

        // AesGcm accepts only 12-byte nonces. A new random nonce on each call keeps nonces from
        // repeating under the same key.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[payload.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var key = _keyProvider.GetKey();

        try
        {
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, payload, ciphertext, tag);
        }
        finally
        {
            // Wipes the JSON plaintext after the encryption attempt, whether it succeeded or
            // failed.
            CryptographicOperations.ZeroMemory(payload);
        }

        return new EncryptedCredential(ciphertext, nonce, tag, _keyProvider.KeyVersion);
    }

    public PlainCredential? Decrypt(EncryptedCredential encrypted)
    {
        // Missing or empty ciphertext means nothing was stored and yields null, but ciphertext
        // without a tag is treated as corrupt.
        if (encrypted.Ciphertext is not { Length: > 0 })
            return null;
        if (encrypted.Tag is not { Length: > 0 })
            throw new InvalidOperationException("Encrypted credential missing authentication tag.");

        var plaintext = new byte[encrypted.Ciphertext.Length];
        var key = _keyProvider.GetKey();

        try
        {
            using var aes = new AesGcm(key, encrypted.Tag!.Length);
            // Throws CryptographicException when the tag does not verify, for example with the
            // wrong key or altered bytes, so nothing is deserialized.
            aes.Decrypt(encrypted.Nonce, encrypted.Ciphertext, encrypted.Tag, plaintext);
            var payload = JsonSerializer.Deserialize<CredentialPayload>(plaintext);
            return payload is null
                ? null
                : new PlainCredential(payload.Username ?? string.Empty, payload.Password ?? string.Empty);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException("Failed to decrypt stored credentials. Verify the credential key.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private sealed record CredentialPayload(string? Username, string? Password);
}
