namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Seals a connection's or shared credential's username and password for its database row.
/// </summary>
public interface ICredentialProtector
{
    EncryptedCredential? Encrypt(PlainCredential? credential);
    PlainCredential? Decrypt(EncryptedCredential encrypted);
}
