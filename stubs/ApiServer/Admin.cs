// The API server's stand-in (see Program.cs): the administration area's routes.
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// The administration area: users, seats and assignments, groups, the connection catalogue,
/// cloning, shared credentials and the licence import. Each operation does what the SQL back-end's
/// SqlAdminService does, on the in-memory state. A refusal the administrator should read is 200
/// with success false; every change is written to the audit list under the action name the audit
/// view knows.
/// </summary>
public static class Admin
{
    public static void MapAdmin(this WebApplication app, State state)
    {
        app.MapGet("/admin/dashboard", (HttpRequest http) => Run(state, http, _ => Dashboard(state)));
        app.MapPost("/admin/users", (ApiCreateUserRequest? body, HttpRequest http) => Run(state, http, admin => CreateUser(state, admin, body)));
        app.MapPost("/admin/users/{id:guid}/reset-otp", (Guid id, HttpRequest http) => Run(state, http, admin => ResetOtp(state, admin, id)));
        app.MapPost("/admin/users/{id:guid}/active/{active:bool}", (Guid id, bool active, HttpRequest http) => Run(state, http, admin => SetActive(state, admin, id, active)));
        app.MapPost("/admin/users/{id:guid}/license/{assign:bool}", (Guid id, bool assign, HttpRequest http) => Run(state, http, admin => AssignSeat(state, admin, id, assign)));
        app.MapGet("/admin/users/{id:guid}/assignments", (Guid id, HttpRequest http) => Run(state, http, _ => new ApiUserAssignments(
            ConnectionOptions(state), state.AssignedConnectionIds(id))));
        app.MapPost("/admin/users/{id:guid}/assignments", (Guid id, ApiSaveUserAssignmentsRequest? body, HttpRequest http) => Run(state, http, admin =>
            Replace(state, admin, body?.ConnectionIds, state.Users.Any(u => u.Id == id) ? null : "User not found.",
                c => state.Connections.Any(x => x.Id == c) ? null : "Connection not found.",
                a => a.UserId == id, c => new ConnectionAssignment { UserId = id, ConnectionId = c }, "User.AssignmentsSave", id, "User")));

        app.MapGet("/admin/groups", (HttpRequest http) => Run(state, http, _ =>
            state.Groups.OrderBy(g => g.Name).Select(g => new ApiGroupDto(g.Id, g.Name, g.RowVersion)).ToList()));
        app.MapPost("/admin/groups", (ApiGroupDto? body, HttpRequest http) => Run(state, http, admin => SaveGroup(state, admin, body)));
        app.MapPost("/admin/groups/delete", (ApiGroupDeleteRequest? body, HttpRequest http) => Run(state, http, admin => DeleteGroup(state, admin, body)));

        app.MapGet("/admin/connections/{id:guid}", (Guid id, HttpRequest http) => Run(state, http, admin => LoadConnection(state, admin, id)));
        app.MapPost("/connections", (ApiConnectionSaveRequest? body, HttpRequest http) => Run(state, http, admin => SaveConnection(state, admin, body)));
        app.MapDelete("/connections/{id:guid}", (Guid id, HttpRequest http) => Run(state, http, admin => DeleteConnection(state, admin, id)));
        app.MapGet("/admin/connections/{id:guid}/users", (Guid id, HttpRequest http) => Run(state, http, _ => new ApiConnectionUserAssignments(
            state.Users.OrderBy(u => u.Email).Select(u => Summary(state, u)).ToList(),
            state.Assignments.Where(a => a.ConnectionId == id).Select(a => a.UserId).ToList())));
        app.MapPost("/admin/connections/{id:guid}/users", (Guid id, ApiSaveConnectionUserAssignmentsRequest? body, HttpRequest http) => Run(state, http, admin =>
            Replace(state, admin, body?.UserIds, state.Connections.Any(c => c.Id == id) ? null : "Connection not found.",
                u => state.Users.Any(x => x.Id == u) ? null : "User not found.",
                a => a.ConnectionId == id, u => new ConnectionAssignment { UserId = u, ConnectionId = id }, "Connection.AssignUsers", id, "Connection")));
        app.MapPost("/admin/connections/{id:guid}/clone", (Guid id, ApiCloneConnectionRequest? body, HttpRequest http) => Run(state, http, admin => Clone(state, admin, id, body)));

        app.MapGet("/admin/credentials", (HttpRequest http) => Run(state, http, _ => state.SharedCredentials.OrderBy(s => s.Name)
            .Select(s => new SharedCredentialSummary(s.Id, s.Name, s.Domain, state.Connections.Count(c => c.SharedCredentialId == s.Id))).ToList()));
        app.MapGet("/admin/credentials/{id:guid}", (Guid id, HttpRequest http) => Run(state, http, admin => LoadCredential(state, admin, id)));
        app.MapPost("/admin/credentials", (SharedCredentialEdit? body, HttpRequest http) => Run(state, http, admin => SaveCredential(state, admin, body)));
        app.MapPost("/admin/credentials/{id:guid}/delete", (Guid id, SharedCredentialDeleteRequest? body, HttpRequest http) => Run(state, http, admin => DeleteCredential(state, admin, id, body)));

        // The licence authority here refuses every licence. No error text is sent, so the client
        // shows its own message for a licence that is invalid, expired or unsupported.
        app.MapPost("/admin/license/import", (ApiLicenseImportRequest? body, HttpRequest http) => Run(state, http, _ =>
            new ApiLicenseImportResponse(false, ApiInputPolicy.ValidateLicenseImport(body))));
    }

    /// <summary>
    /// Admin only, under the gate. A null answer is written as the JSON literal null, which the
    /// client reads as "not found" (an empty body would be a protocol error).
    /// </summary>
    private static IResult Run(State state, HttpRequest http, Func<User, object?> work)
    {
        lock (state.Gate)
        {
            if (state.Authorize(http, out var admin, admin: true) is { } refused) return refused;
            return work(admin) is { } answer ? Results.Ok(answer) : Results.Text("null", "application/json");
        }
    }

    /// <summary>
    /// Each save takes eight random bytes from a new Guid as its version. SQL Server's rowversion,
    /// by contrast, is a counter that grows with each write in the database. These versions
    /// therefore only show whether a record changed, not which change is newer.
    /// </summary>
    private static byte[] NewVersion() => Guid.NewGuid().ToByteArray()[..8];

    private static bool Stale(byte[] stored, byte[]? sent) => sent is { Length: > 0 } && !stored.AsSpan().SequenceEqual(sent);

    private static ApiOperationResult Fail(string error) => new(false, error);

    private static User? FindUser(State state, Guid id) => state.Users.FirstOrDefault(u => u.Id == id);

    /// <summary>Active administrators hold a seat by their role, standard users by a seat row.</summary>
    private static int SeatsInUse(State state) => state.Users.Count(u => u.Role == UserRole.Admin && u.IsActive)
        + state.LicenseSeats.Count(s => FindUser(state, s.UserId)?.Role == UserRole.Standard);

    private static ApiUserSummary Summary(State state, User u) => new(
        u.Id, u.Email, u.DisplayName ?? "", State.ApiRole(u.Role), u.IsActive,
        u.Role == UserRole.Standard && state.LicenseSeats.Any(s => s.UserId == u.Id),
        state.Assignments.Count(a => a.UserId == u.Id), u.CreatedUtc, u.LastLoginUtc);

    private static ApiConnectionSummary Summary(State state, Connection c)
        => new(c.Id, c.Name, state.Groups.FirstOrDefault(g => g.Id == c.GroupId)?.Name ?? "Ungrouped");

    private static List<ApiConnectionSummary> ConnectionOptions(State state)
        => state.Connections.OrderBy(c => c.Name).Select(c => Summary(state, c)).ToList();

    private static ApiAdminDashboard Dashboard(State state)
    {
        var licence = state.License;
        return new ApiAdminDashboard(
            new ApiLicenseSummary(Guid.Empty, licence.CustomerId ?? "", licence.Plan ?? "", licence.MaxSeats, SeatsInUse(state),
                licence.IssuedUtc, licence.ExpiresUtc, licence.Notes, licence.IsValid, licence.Message ?? ""),
            state.Users.OrderBy(u => u.Email).Select(u => Summary(state, u)).ToList(),
            ConnectionOptions(state));
    }

    private static ApiUserProvisionResult CreateUser(State state, User admin, ApiCreateUserRequest? request)
    {
        var role = request?.Role == ApiUserRole.Admin ? UserRole.Admin : UserRole.Standard;
        // Any role needs a valid licence, and a new administrator or seat takes one (a licence
        // without a seat cap has MaxSeats 0).
        var error = ApiInputPolicy.ValidateCreateUser(request)
            ?? LicenseUserPolicy.ValidateUserCreation(state.License, role)
            ?? (state.FindUser(request!.Email) is not null ? "A user with that email already exists." : null)
            ?? ((request.AssignLicense || role == UserRole.Admin) && state.License.MaxSeats > 0 && SeatsInUse(state) >= state.License.MaxSeats
                ? "No license seats available." : null);
        if (error is not null) return new ApiUserProvisionResult(false, error);

        var temporary = PasswordUtility.GenerateTemporaryPassword();
        var (hash, salt) = PasswordUtility.HashPassword(temporary);
        var user = new User
        {
            Email = State.NormalizeEmail(request.Email), Role = role, PasswordHash = hash, PasswordSalt = salt,
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? null : request.DisplayName.Trim(),
            MustChangePassword = true, TemporaryPasswordExpiresUtc = DateTime.UtcNow.AddHours(24),
        };
        state.AddUser(user);
        if (request.AssignLicense && role == UserRole.Standard) state.LicenseSeats.Add(new LicenseAssignment { UserId = user.Id });
        state.Record("User.Create", admin.Id, admin.Email, user.Id, "User");
        return new ApiUserProvisionResult(true, TemporaryPassword: temporary);
    }

    /// <summary>
    /// Recovery, as SqlAdminService.ResetUserOtpAsync: a temporary password for 30 minutes that
    /// must be changed, the authenticator secret cleared so the user sets up their own at the next
    /// sign-in, and every open session ended. Only the recovery password is returned.
    /// </summary>
    private static ApiUserProvisionResult ResetOtp(State state, User admin, Guid id)
    {
        if (FindUser(state, id) is not { } user) return new ApiUserProvisionResult(false, "User not found.");
        var temporary = PasswordUtility.GenerateTemporaryPassword();
        (user.PasswordHash, user.PasswordSalt) = PasswordUtility.HashPassword(temporary);
        user.MustChangePassword = true;
        user.TemporaryPasswordExpiresUtc = DateTime.UtcNow.AddMinutes(30);
        user.TotpSecret = null;
        state.TotpSteps.Remove(user.Id);
        foreach (var session in state.Sessions.Where(s => s.UserId == id && s.RevokedUtc is null))
            (session.RevokedUtc, session.RevokedReason) = (DateTime.UtcNow, "Account recovery initiated.");
        state.Record("User.ResetOtp", admin.Id, admin.Email, user.Id, "User");
        return new ApiUserProvisionResult(true, TemporaryPassword: temporary);
    }

    private static ApiOperationResult SetActive(State state, User admin, Guid id, bool active)
    {
        if (FindUser(state, id) is not { } user) return Fail("User not found.");
        // As the SQL back-end does, the target is not told apart from the caller, so the last
        // active administrator is what stops an administrator deactivating their own account.
        var error = !active
            ? AdminAccountPolicy.ValidateDeactivation(user.Role, user.IsActive,
                state.Users.Count(u => u.Id != id && u.Role == UserRole.Admin && u.IsActive), false)
            // An administrator coming back takes a seat again, which needs a valid licence.
            : user.Role == UserRole.Admin && !user.IsActive
                ? LicenseUserPolicy.ValidateUserCreation(state.License, user.Role)
                  ?? (state.License.MaxSeats > 0 && SeatsInUse(state) >= state.License.MaxSeats ? "No license seats available." : null)
                : null;
        if (error is not null) return Fail(error);
        user.IsActive = active;
        state.Record("User.SetActive", admin.Id, admin.Email, user.Id, "User", active.ToString());
        return new ApiOperationResult(true);
    }

    private static ApiOperationResult AssignSeat(State state, User admin, Guid id, bool assign)
    {
        if (FindUser(state, id) is not { } user) return Fail("User not found.");
        if (user.Role == UserRole.Admin)
            return Fail("Active administrators use a license seat automatically. Deactivate the account to release its seat.");
        var seat = state.LicenseSeats.FirstOrDefault(s => s.UserId == id);
        if (assign && seat is null)
        {
            var error = state.License.IsValid ? null : state.License.Message ?? "License is not valid. Import a valid license first.";
            if (error is null && state.License.MaxSeats > 0 && SeatsInUse(state) >= state.License.MaxSeats) error = "No license seats available.";
            if (error is not null) return Fail(error);
            state.LicenseSeats.Add(new LicenseAssignment { UserId = id });
        }
        else if (!assign && seat is not null) state.LicenseSeats.Remove(seat);
        state.Record("User.LicenseAssignment", admin.Id, admin.Email, id, "User", assign.ToString());
        return new ApiOperationResult(true);
    }

    /// <summary>
    /// Replaces the whole set of assignments of one user or one connection with the ids sent;
    /// every id must name something that exists.
    /// </summary>
    private static ApiOperationResult Replace(State state, User admin, IReadOnlyList<Guid>? ids, string? ownerMissing,
        Func<Guid, string?> otherMissing, Func<ConnectionAssignment, bool> owned, Func<Guid, ConnectionAssignment> make,
        string action, Guid ownerId, string ownerType)
    {
        var error = ApiInputPolicy.ValidateAssignments(ids) ?? ownerMissing ?? ids!.Select(otherMissing).FirstOrDefault(e => e is not null);
        if (error is not null) return Fail(error);
        var wanted = ids!.Select(make).ToList();
        // Rows that stay are kept as they are; only missing ones are added.
        state.Assignments.RemoveAll(a => owned(a) && !wanted.Any(w => w.UserId == a.UserId && w.ConnectionId == a.ConnectionId));
        foreach (var w in wanted) state.Assign(w.UserId, w.ConnectionId);
        state.Record(action, admin.Id, admin.Email, ownerId, ownerType, $"{ids!.Count} assigned");
        return new ApiOperationResult(true);
    }

    private static ApiGroupSaveResponse SaveGroup(State state, User admin, ApiGroupDto? request)
    {
        if (ApiInputPolicy.ValidateGroupName(request?.Name) is { } error) return new ApiGroupSaveResponse(false, error);
        var group = state.Groups.FirstOrDefault(g => g.Id == request!.Id);
        if (group is not null && Stale(group.RowVersion, request!.RowVersion))
            return new ApiGroupSaveResponse(false, "The record was modified or deleted by another user.");
        // A new group keeps the id the client made, which the client selects it by afterwards.
        if (group is null) state.Groups.Add(group = new Group { Id = request!.Id });
        group.Name = request!.Name.Trim();
        group.RowVersion = NewVersion();
        state.Record("Group.Save", admin.Id, admin.Email, group.Id, "Group");
        return new ApiGroupSaveResponse(true, null, new ApiGroupDto(group.Id, group.Name, group.RowVersion));
    }

    /// <summary>An unknown group is already gone; its connections stay, ungrouped.</summary>
    private static ApiOperationResult DeleteGroup(State state, User admin, ApiGroupDeleteRequest? request)
    {
        if (state.Groups.FirstOrDefault(g => g.Id == request?.Id) is not { } group) return new ApiOperationResult(true);
        if (Stale(group.RowVersion, request!.RowVersion)) return Fail("The record was modified or deleted by another user.");
        foreach (var connection in state.Connections.Where(c => c.GroupId == group.Id)) connection.GroupId = null;
        state.Groups.Remove(group);
        state.Record("Group.Delete", admin.Id, admin.Email, group.Id, "Group", group.Name);
        return new ApiOperationResult(true);
    }

    private static bool HasOwnLogin(Connection c) => c.Username.Length > 0 || c.Password.Length > 0;

    /// <summary>The editor gets the username of the connection's own login, never its password.</summary>
    private static ConnectionEdit? LoadConnection(State state, User admin, Guid id)
    {
        if (state.Connections.FirstOrDefault(c => c.Id == id) is not { } connection) return null;
        state.Record("Connection.AdminView", admin.Id, admin.Email, id, "Connection");
        return AdminCredentialEditPolicy.CreateClientEdit(connection,
            HasOwnLogin(connection) ? new PlainCredential(connection.Username, connection.Password) : null);
    }

    /// <summary>The checks and order of SqlAdminService.SaveConnectionAsync.</summary>
    private static ApiConnectionSaveResponse SaveConnection(State state, User admin, ApiConnectionSaveRequest? request)
    {
        static ApiConnectionSaveResponse Refuse(string error) => new(false, error);
        if (ApiInputPolicy.ValidateConnection(request) is { } invalid) return Refuse(invalid);
        var version = request!.RowVersion ?? [];
        var entity = state.Connections.FirstOrDefault(c => c.Id == request.Id);
        if (entity is null && version.Length != 0) return Refuse("The connection was deleted. Reload and try again.");
        if (entity is not null && Stale(entity.RowVersion, version))
            return Refuse("The connection was modified by another administrator. Reload and try again.");
        if (request.GroupId is { } groupId && !state.Groups.Any(g => g.Id == groupId)) return Refuse("Selected group not found.");
        if (entity?.SharedCredentialId is not null && request.UseSharedCredentials is null)
            return Refuse("This connection uses shared credentials. Update the client before editing it.");
        var shared = request.UseSharedCredentials == true;
        if (shared && !state.SharedCredentials.Any(s => s.Id == request.SharedCredentialId))
            return Refuse("Select an existing shared credential.");
        if (entity is not null && (entity.SharedCredentialId is not null || shared) && version.Length == 0)
            return Refuse("Reload the connection before changing shared credentials.");

        if (entity is null)
            state.Connections.Add(entity = new Connection { Id = request.Id != Guid.Empty ? request.Id : Guid.NewGuid(), CreatedUtc = DateTime.UtcNow });
        entity.SharedCredentialId = shared ? request.SharedCredentialId : null;
        entity.GroupId = request.GroupId;
        entity.Name = request.Name.Trim();
        entity.Host = request.Host.Trim();
        // A connection on a shared credential takes its domain from it.
        entity.Domain = shared || string.IsNullOrWhiteSpace(request.Domain) ? null : request.Domain.Trim();
        entity.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        // The admin editor sends no port: the stored one stays.
        entity.Port = request.Port ?? entity.Port;
        entity.ModifiedUtc = DateTime.UtcNow;
        // A typed password is always kept; a blank one keeps the stored password; not remembering
        // (or a shared credential) drops the connection's own login.
        var store = !shared && (request.RememberPassword || !string.IsNullOrEmpty(request.Password));
        var existing = store && HasOwnLogin(entity) ? new PlainCredential(entity.Username, entity.Password) : null;
        var login = AdminCredentialEditPolicy.ResolveForSave(store, request.Username, request.Password, existing);
        (entity.Username, entity.Password) = (login?.Username ?? "", login?.Password ?? "");
        entity.RowVersion = NewVersion();
        state.Record("Connection.Save", admin.Id, admin.Email, entity.Id, "Connection");
        return new ApiConnectionSaveResponse(true, null, Summary(state, entity));
    }

    private static ApiOperationResult DeleteConnection(State state, User admin, Guid id)
    {
        if (state.Connections.FirstOrDefault(c => c.Id == id) is not { } connection) return Fail("Connection not found.");
        state.Connections.Remove(connection);
        state.Assignments.RemoveAll(a => a.ConnectionId == id);
        state.Record("Connection.Delete", admin.Id, admin.Email, id, "Connection", connection.Name);
        return new ApiOperationResult(true);
    }

    /// <summary>
    /// As SqlAdminService.CloneConnectionForUsersAsync: one copy per chosen user, named and given a
    /// username from the templates, assigned to that user alone, with the username but no
    /// password; a user who cannot get one is reported and the others still get theirs.
    /// </summary>
    private static ConnectionCloneResult Clone(State state, User admin, Guid id, ApiCloneConnectionRequest? request)
    {
        static ConnectionCloneResult Refuse(string error, IReadOnlyList<CloneFailure>? failures = null)
            => new(false, 0, failures ?? [], error);
        try { request?.Options?.Validate(); }
        catch (ArgumentException ex) { return Refuse(ex.Message); }
        var options = request?.Options ?? new ConnectionCloneOptions();
        var userIds = request?.UserIds?.Distinct().ToList() ?? [];
        if (userIds.Count == 0) return Refuse("Select at least one user.");
        if (state.Connections.FirstOrDefault(c => c.Id == id) is not { } source) return Refuse("Base connection not found.");
        // Ids that name no user are left out, as the SQL back-end does.
        var users = state.Users.Where(u => userIds.Contains(u.Id)).ToList();
        if (users.Count == 0) return Refuse("Selected users not found.");

        var failures = new List<CloneFailure>();
        var created = 0;
        foreach (var user in users)
        {
            string? Fails(string reason) { failures.Add(new CloneFailure(user.Id, user.Email, user.DisplayName ?? "", reason)); return null; }
            var name = !user.IsActive ? Fails("User is inactive.")
                : Render(options.NameTemplate, source, user) is { Length: > 0 } rendered ? rendered
                : Fails("Generated connection name is empty.");
            if (name is null) continue;
            // "Name (2)", "Name (3)", … until no connection of the same group has it.
            var unique = name;
            for (var n = 2; state.Connections.Any(c => c.GroupId == source.GroupId && c.Name == unique); n++) unique = $"{name} ({n})";
            var clone = new Connection
            {
                Name = unique, GroupId = source.GroupId, Host = source.Host, Port = source.Port,
                Notes = options.CopyNotes ? source.Notes : null,
                Domain = string.IsNullOrWhiteSpace(options.DomainOverride) ? source.Domain : options.DomainOverride.Trim(),
                Username = Render(options.UsernameTemplate ?? "", source, user), RowVersion = NewVersion(),
            };
            state.Connections.Add(clone);
            state.Assign(user.Id, clone.Id);
            state.Record("Connection.Save", admin.Id, admin.Email, clone.Id, "Connection", $"Cloned from {source.Name} for {user.Email}");
            created++;
        }
        return created == 0
            ? Refuse(failures.Count > 0 ? "No connections were cloned." : "Unable to clone connections.", failures)
            : new ConnectionCloneResult(true, created, failures);
    }

    private static string Render(string template, Connection source, User user)
    {
        string Or(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value;
        return template
            .Replace("{ConnectionName}", Or(source.Name), StringComparison.OrdinalIgnoreCase)
            .Replace("{UserEmail}", Or(user.Email), StringComparison.OrdinalIgnoreCase)
            .Replace("{UserDisplayName}", Or(user.DisplayName), StringComparison.OrdinalIgnoreCase)
            .Replace("{UserNamePart}", Or(user.Email.Split('@')[0]), StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>The editor gets the stored username, never the password.</summary>
    private static SharedCredentialEdit? LoadCredential(State state, User admin, Guid id)
    {
        if (state.SharedCredentials.FirstOrDefault(s => s.Id == id) is not { } credential) return null;
        state.Record("SharedCredential.AdminView", admin.Id, admin.Email, id, "SharedCredential");
        return new SharedCredentialEdit
        {
            Id = id, Name = credential.Name, Domain = credential.Domain, RowVersion = credential.RowVersion,
            Username = state.SharedCredentialSecrets.TryGetValue(id, out var secret) ? secret.Username : "",
            UsedBy = state.Connections.Where(c => c.SharedCredentialId == id).OrderBy(c => c.Name)
                .Select(c => new SharedCredentialUsage(c.Id, c.Name)).ToList(),
        };
    }

    /// <summary>The editor never holds the stored password, so a blank one keeps it.</summary>
    private static SharedCredentialSaveResult SaveCredential(State state, User admin, SharedCredentialEdit? edit)
    {
        var credential = state.SharedCredentials.FirstOrDefault(s => s.Id == edit?.Id && edit.Id != Guid.Empty);
        var error = string.IsNullOrWhiteSpace(edit?.Name) ? "Name is required."
            : string.IsNullOrWhiteSpace(edit.Username) ? "Username is required."
            : credential is null && string.IsNullOrEmpty(edit.Password) ? "Password is required."
            : credential is not null && edit.RowVersion is not { Length: > 0 } ? "Shared credential version was not supplied."
            : credential is not null && Stale(credential.RowVersion, edit.RowVersion)
                ? "The shared credential was modified by another administrator. Reload and try again." : null;
        if (error is not null) return new SharedCredentialSaveResult(false, error);

        if (credential is null)
            state.SharedCredentials.Add(credential = new SharedCredential { CreatedUtc = DateTime.UtcNow });
        credential.Name = edit!.Name.Trim();
        credential.Domain = string.IsNullOrWhiteSpace(edit.Domain) ? null : edit.Domain.Trim();
        credential.ModifiedUtc = DateTime.UtcNow;
        credential.RowVersion = NewVersion();
        var password = string.IsNullOrEmpty(edit.Password) ? state.SharedCredentialSecrets[credential.Id].Password : edit.Password;
        state.SharedCredentialSecrets[credential.Id] = (edit.Username.Trim(), password);
        state.Record("SharedCredential.Save", admin.Id, admin.Email, credential.Id, "SharedCredential");
        return new SharedCredentialSaveResult(true, null, credential.Id);
    }

    private static ApiOperationResult DeleteCredential(State state, User admin, Guid id, SharedCredentialDeleteRequest? request)
    {
        if (state.SharedCredentials.FirstOrDefault(s => s.Id == id) is not { } credential) return Fail("Shared credential no longer exists.");
        // A delete always needs the version the client loaded.
        if (request?.RowVersion is not { Length: > 0 } || Stale(credential.RowVersion, request.RowVersion))
            return Fail("The shared credential was modified. Reload and try again.");
        if (state.Connections.Any(c => c.SharedCredentialId == id))
            return Fail("This credential is used by connections. Remove their links before deleting it.");
        state.SharedCredentials.Remove(credential);
        state.SharedCredentialSecrets.Remove(id);
        state.Record("SharedCredential.Delete", admin.Id, admin.Email, id, "SharedCredential", credential.Name);
        return new ApiOperationResult(true);
    }
}
