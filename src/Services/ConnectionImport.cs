/*
 * Lets the user pick one connection file, shows the server origin it declares, imports it into the
 * settings after confirmation, and then deletes the file. PickAsync handles the picker and
 * disposes the stream before deleting. ReviewAsync does the parse, confirm and import steps on any
 * stream. DeleteImportedAsync turns a failed delete into a warning.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Imports a .cynovik-connection file only after the user confirms the server it names.
/// </summary>
public static class ConnectionImport
{
    public static async Task<bool> PickAsync(Window owner, SettingsViewModel settings)
    {
        var dialogs = new UiDialogs(owner);
        try
        {
            var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import server connection",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Cynovik server connection") { Patterns = ["*.cynovik-connection"] }],
            });
            // A cancelled picker yields an empty list, so this returns false without showing any
            // dialog.
            if (picked.Count != 1) return false;
            bool imported;
            // The using block disposes the read stream before DeleteAsync runs on the same file.
            using (var input = await picked[0].OpenReadAsync())
                imported = await ReviewAsync(input, settings, dialogs);
            if (!imported) return false;
            // Only after the user has explicitly imported and validated the
            // connection should the transient bootstrap file leave the disk.
            await DeleteImportedAsync(picked[0].DeleteAsync, dialogs);
            return true;
        }
        catch (Exception)
        {
            await dialogs.AlertAsync("Import server connection", "The connection file could not be opened.");
            return false;
        }
    }
    /// <summary>
    /// Deletes an imported connection file. The import already succeeded, so a failed delete only
    /// warns.
    /// </summary>
    public static async Task DeleteImportedAsync(Func<Task> delete, IUiDialogs dialogs)
    {
        // Any exception from the delegate is caught, so the import is still reported as
        // successful.
        try { await delete(); }
        catch (Exception)
        {
            await dialogs.AlertAsync("Connection imported", "The connection was imported, but the original file could not be deleted. You can remove it manually.");
        }
    }

    /// <summary>
    /// Returns true only after the user confirms and the settings accept the file. Choosing Cancel
    /// returns false without an alert.
    /// </summary>
    public static async Task<bool> ReviewAsync(Stream stream, SettingsViewModel settings, IUiDialogs dialogs)
    {
        try
        {
            var file = await ServerConnectionFile.ReadAsync(stream);
            var trust = file.GetTrust();
            if (!await dialogs.ConfirmAsync("Connect to your server", $"Server: {trust.Origin}\n\nOnly continue if this connection file came from your administrator through a trusted channel. You will sign in and verify access before this replaces your current workspace.\n\nYour computer's certificate trust settings will not change. After import, the selected connection file will be deleted.", "Continue", "Cancel")) return false;
            settings.ImportConnection(file);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException or FormatException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            await dialogs.AlertAsync("Import server connection", "This connection file is invalid or unsupported. Ask your administrator for a new file.");
            return false;
        }
    }
}
