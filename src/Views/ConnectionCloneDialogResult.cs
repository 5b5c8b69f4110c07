/*
 * Pairs the selected user ids with the clone options chosen in the dialog.
 */
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Views;

public sealed record ConnectionCloneDialogResult(
    IReadOnlyList<Guid> UserIds,
    ConnectionCloneOptions Options);
