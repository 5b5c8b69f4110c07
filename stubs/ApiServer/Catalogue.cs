// The API server's stand-in (see Program.cs): the connections and groups a signed-in user sees.
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// What a signed-in user sees and launches: only the connections assigned to them (whatever their
/// role), the groups those fall in, and a connection's login at launch, behind the licence gate.
/// </summary>
public static class Catalogue
{
    public static void MapCatalogue(this WebApplication app, State state)
    {
        app.MapGet("/groups", (HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out var user) is { } refused) return refused;
                var used = Assigned(state, user).Select(c => c.GroupId).ToHashSet();
                return Results.Ok(state.Groups.Where(g => used.Contains(g.Id)).OrderBy(g => g.Name)
                    .Select(g => new ApiGroupDto(g.Id, g.Name, g.RowVersion)).ToList());
            }
        });

        // Passwords and usernames never travel in the list; only whether a login is stored.
        app.MapGet("/connections", (HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out var user) is { } refused) return refused;
                return Results.Ok(Assigned(state, user).OrderBy(c => c.Name).Select(c => new ApiConnectionDto(
                    c.Id, c.GroupId, c.Name, c.Host, c.Domain ?? "", "", c.Notes ?? "", c.CreatedUtc, c.ModifiedUtc,
                    c.RowVersion, c.Port, c.SharedCredentialId is not null || c.Password.Length > 0, c.SharedCredentialId)).ToList());
            }
        });

        app.MapPost("/connections/{id:guid}/checkout", (Guid id, HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out var user) is { } refused) return refused;
                var connection = state.Connections.FirstOrDefault(c => c.Id == id);
                string? denied = connection is null ? "Connection not found."
                    : !state.IsAssigned(user.Id, id) ? "Connection not assigned."
                    // Administrators too: a launch needs a valid licence and a seat.
                    : LicenseUserPolicy.ValidateConnectionAccess(state.License, state.HasSeat(user), DateTime.UtcNow);
                if (denied is not null)
                {
                    state.Record("Credential.CheckoutDenied", user.Id, user.Email, id, "Connection", denied);
                    return Results.StatusCode(connection is null ? 404 : state.IsAssigned(user.Id, id) ? 402 : 403);
                }

                // A linked shared credential gives the username, password and domain.
                var login = (connection!.Username, connection.Password, connection.Domain ?? "");
                if (connection.SharedCredentialId is { } sharedId && state.SharedCredentialSecrets.TryGetValue(sharedId, out var shared))
                    login = (shared.Username, shared.Password, state.SharedCredentials.FirstOrDefault(s => s.Id == sharedId)?.Domain ?? "");
                state.Record("Credential.Checkout", user.Id, user.Email, id, "Connection");
                return Results.Ok(new ApiCredentialCheckoutResponse(login.Item1, login.Item2, login.Item3));
            }
        });
    }

    private static IEnumerable<Connection> Assigned(State state, User user)
        => state.Connections.Where(c => state.IsAssigned(user.Id, c.Id));
}
