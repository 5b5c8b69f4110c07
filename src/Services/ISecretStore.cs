namespace Cynovik.RemoteManager.Services;

public interface ISecretStore
{
    (string Username, string Password)? Get(string key);
    void Save(string key, string username, string password);
    void Delete(string key);
}

public static class SecretStoreFactory
{
    /// <summary>
    /// The file store keeps passwords in Credential Manager on Windows and in its owner-only file
    /// elsewhere.
    /// </summary>
    public static ISecretStore Create() => new FileSecretStore();
}
