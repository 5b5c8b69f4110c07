using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Net.Http.Headers;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// The update check's two sources: the published release manifest the program fetches from
/// <see cref="UpdateService.ManifestUrl"/>, made from the desktop release given with --release and
/// this stand-in's own API version, and the installed API's versions an administrator's client
/// asks for. The licence is never valid here, so a Server workspace's check ends at the program's
/// licence message.
/// </summary>
public static class Updates
{
    /// <summary>The API version this stand-in plays, and the oldest desktop it serves.</summary>
    public const string ServerVersion = "1.0.0", MinimumClientVersion = "1.0.0";

    public static void MapUpdates(this WebApplication app, State state)
    {
        var release = app.Services.GetRequiredService<Options>().Release;
        // Without --release nothing is published, and a check fails as it does with no server.
        app.MapGet("/assets/releases.json", () =>
        {
            if (release is null) return Results.NotFound();
            var body = JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest
            {
                Client = new() { Version = release, MinimumServerVersion = ServerVersion },
                Server = new() { Version = ServerVersion, MinimumClientVersion = MinimumClientVersion },
            }, ReleaseManifest.JsonOptions);
            // The tag follows the content, so a client's If-None-Match gets 304 while it is unchanged.
            var tag = new EntityTagHeaderValue($"\"{Convert.ToHexString(SHA256.HashData(body))[..16]}\"");
            return Results.Bytes(body, "application/json", entityTag: tag);
        });

        app.MapGet("/admin/update-info", (HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out _, admin: true) is { } refused) return refused;
                return Results.Ok(new ApiUpdateInfo(ServerVersion, MinimumClientVersion, state.License.IsValid));
            }
        });
    }
}
