/*
 * Carries the create-user dialog's input back to its caller.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Views;

public sealed record CreateUserDialogResult(string Email, string DisplayName, UserRole Role, bool AssignLicense);
