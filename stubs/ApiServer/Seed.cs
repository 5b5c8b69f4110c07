// The API server's stand-in (see Program.cs): its starting data, read from the --seed file.
using System.Text.Json;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// Starting data from a JSON file (--seed): groups, standard users and connections with their
/// login and the emails they are assigned to. An email may name the administrator who is created
/// later with the bootstrap token; the assignment waits for that account.
/// </summary>
public static class Seed
{
    public sealed record SeedFile(List<string>? Groups, List<SeedUser>? Users, List<SeedConnection>? Connections);
    public sealed record SeedUser(string Email, string? DisplayName, string Password);
    public sealed record SeedConnection(string Name, string Host, int? Port, string? Group, string? Domain,
        string? Username, string? Password, string? Notes, List<string>? AssignTo);

    public static void Load(State state, string path)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("The seed file is empty.");
        foreach (var name in seed.Groups ?? [])
            state.Groups.Add(new Group { Name = name });
        foreach (var user in seed.Users ?? [])
        {
            var (hash, salt) = PasswordUtility.HashPassword(user.Password);
            state.AddUser(new User
            {
                Email = State.NormalizeEmail(user.Email),
                DisplayName = user.DisplayName,
                Role = UserRole.Standard,
                PasswordHash = hash,
                PasswordSalt = salt,
            });
        }
        foreach (var c in seed.Connections ?? [])
        {
            var connection = new Connection
            {
                Name = c.Name, Host = c.Host, Port = c.Port, Domain = c.Domain, Notes = c.Notes,
                Username = c.Username ?? "", Password = c.Password ?? "",
                GroupId = state.Groups.FirstOrDefault(g => g.Name == c.Group)?.Id,
                RowVersion = Guid.NewGuid().ToByteArray()[..8],
            };
            state.Connections.Add(connection);
            foreach (var email in (c.AssignTo ?? []).Select(State.NormalizeEmail))
            {
                if (state.FindUser(email) is { } user) state.Assign(user.Id, connection.Id);
                else state.PendingAssignments.Add((email, connection.Id));
            }
        }
    }
}
