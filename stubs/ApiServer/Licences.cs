using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// The licence as an administrator's client sees it. The stand-in is a licence authority that
/// always refuses (<see cref="State.License"/>), so the status is never valid.
/// </summary>
public static class Licences
{
    public static void MapLicences(this WebApplication app, State state)
    {
        app.MapGet("/admin/license/status", (HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out _, admin: true) is { } refused) return refused;
                return Results.Ok(new ApiLicenseStatus(state.License.IsValid, state.License.ExpiresUtc));
            }
        });
    }
}
