namespace Cynovik.RemoteManager.Services;

/// <summary>
/// The AES key the server's protectors seal stored secrets with, and the version recorded beside them.
/// </summary>
public interface ISqlMasterKeyProvider
{
    int KeyVersion { get; }
    ReadOnlySpan<byte> GetKey();
    void ClearCache();
}
