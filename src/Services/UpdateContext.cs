/*
 * Carries what an update check needs: role flags, versions, the server origin and an optional
 * server-info fetch.
 */
using Cynovik.RemoteManager.Core;
using System.Text.Json;

namespace Cynovik.RemoteManager.Services;

public sealed record UpdateContext(
    bool IsServer,
    bool IsAdmin,
    string ClientVersion,
    string ServerOrigin,
    Func<CancellationToken, Task<ApiUpdateInfo>>? GetServerInfo,
    string MinimumServerVersion = "0.0.0");
