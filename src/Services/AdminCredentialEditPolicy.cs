/*
 * Prepares saved connection credentials for an edit form and decides which credential to store
 * when that form is saved.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public static class AdminCredentialEditPolicy
{
    public static ConnectionEdit CreateClientEdit(Connection connection, PlainCredential? storedCredential)
    {
        var edit = ConnectionEdit.From(connection, storedCredential is not null);
        edit.Username = storedCredential?.Username ?? string.Empty;
        // The edit gets a blank password even when one is stored; ResolveForSave treats a blank
        // password as a request to keep the existing one.
        edit.Password = string.Empty;
        return edit;
    }

    public static PlainCredential? ResolveForSave(
        bool rememberPassword,
        string? username,
        string? suppliedPassword,
        PlainCredential? existingCredential)
    {
        if (!rememberPassword) return null;

        var normalizedUsername = username?.Trim() ?? string.Empty;
        var hasPassword = !string.IsNullOrEmpty(suppliedPassword);
        // Nothing worth storing: there is no prior credential, the username is blank and no
        // password was supplied.
        if (existingCredential is null
            && string.IsNullOrWhiteSpace(normalizedUsername)
            && !hasPassword)
        {
            return null;
        }

        // Example: existing ("bob", "s3"), username " alice " and supplied password "" give
        // ("alice", "s3"); a non-empty supplied password replaces "s3".
        var password = hasPassword
            ? suppliedPassword!
            : existingCredential?.Password ?? string.Empty;

        return new PlainCredential(normalizedUsername, password);
    }
}
