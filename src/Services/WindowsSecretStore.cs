/*
 * Stores username and password pairs in the Windows Credential Manager under a caller-chosen key,
 * using local-machine persistence.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using Meziantou.Framework.Win32;

namespace Cynovik.RemoteManager.Services;

[SupportedOSPlatform("windows5.1.2600")]
public sealed class WindowsSecretStore : ISecretStore
{
    public void Save(string key, string username, string password) =>
        CredentialManager.WriteCredential(key, username, password, CredentialPersistence.LocalMachine);

    public (string Username, string Password)? Get(string key)
    {
        var credential = CredentialManager.ReadCredential(key);
        return credential is null ? null : (credential.UserName, credential.Password);
    }

    public void Delete(string key)
    {
        // Deleting a missing key does nothing, and Win32 errors from the delete call are ignored.
        if (CredentialManager.ReadCredential(key) is null) return;
        try { CredentialManager.DeleteCredential(key); }
        catch (Win32Exception) { }
    }
}
