/*
 * Declares awaitable dialogs: a rename prompt that may return null, a confirmation defaulting to
 * Delete and Cancel, and an alert.
 */
namespace Cynovik.RemoteManager.Services;

public interface IUiDialogs
{
    Task<string?> PromptRenameGroupAsync(string currentName, string title);
    Task<bool> ConfirmAsync(string title, string message, string confirmText = "Delete", string cancelText = "Cancel");
    Task AlertAsync(string title, string message);
}
