/*
 * Defines records for a plain username and password, and for ciphertext with nonce, tag and key
 * version.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services
{
    public sealed record PlainCredential(string Username, string Password);
    public sealed record EncryptedCredential(byte[] Ciphertext, byte[] Nonce, byte[] Tag, int KeyVersion);
}
