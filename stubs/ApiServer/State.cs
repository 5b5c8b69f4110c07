using System.Security.Cryptography;
using System.Text;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// Everything the stand-in knows, in memory only. Handlers take <see cref="Gate"/> for the whole
/// of their work, so one request never sees another half done.
/// </summary>
public sealed class State
{
    public object Gate { get; } = new();

    /// <summary>
    /// Made at start and printed once; creating the first administrator needs it, and it is
    /// cleared once used.
    /// </summary>
    public string? BootstrapToken { get; private set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan RefreshLifetime { get; set; } = TimeSpan.FromHours(12);
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Users keep their raw TOTP secret here; the last accepted step stops replays.</summary>
    public List<User> Users { get; } = [];
    public Dictionary<Guid, long> TotpSteps { get; } = [];
    public Dictionary<string, Challenge> Challenges { get; } = [];
    public List<ApiSession> Sessions { get; } = [];
    public List<Group> Groups { get; } = [];
    /// <summary>A connection's own login is kept in its Username and Password.</summary>
    public List<Connection> Connections { get; } = [];
    public List<ConnectionAssignment> Assignments { get; } = [];
    /// <summary>Assignments named by email for users not created yet (from a seed file).</summary>
    public List<(string Email, Guid ConnectionId)> PendingAssignments { get; } = [];
    public List<SharedCredential> SharedCredentials { get; } = [];
    public Dictionary<Guid, (string Username, string Password)> SharedCredentialSecrets { get; } = [];
    public List<LicenseAssignment> LicenseSeats { get; } = [];
    public List<AuditEvent> Audit { get; } = [];

    /// <summary>
    /// The licence authority always refuses: no licence is ever installed here, so every licence
    /// check of the code fails closed with this status.
    /// </summary>
    public LicenseStatus License { get; } = LicenseStatus.Unlicensed("License not installed.");

    public static string NormalizeEmail(string? email) => email?.Trim().ToLowerInvariant() ?? "";

    public User? FindUser(string? email)
    {
        var normalized = NormalizeEmail(email);
        return Users.FirstOrDefault(u => u.Email == normalized);
    }

    /// <summary>
    /// Only administrators create users, so "no administrator yet" is when the first one may be
    /// made (users from a seed file do not count).
    /// </summary>
    public bool RequiresBootstrap => !Users.Any(u => u.Role == UserRole.Admin);

    /// <summary>Checks the token once, in constant time; a match uses it up.</summary>
    public bool TakeBootstrapToken(string? token)
    {
        if (BootstrapToken is null || token is null) return false;
        var match = CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(token)), SHA256.HashData(Encoding.UTF8.GetBytes(BootstrapToken)));
        if (match) BootstrapToken = null;
        return match;
    }

    public void AddUser(User user)
    {
        Users.Add(user);
        foreach (var pending in PendingAssignments.Where(p => p.Email == user.Email).ToList())
        {
            PendingAssignments.Remove(pending);
            Assign(user.Id, pending.ConnectionId);
        }
    }

    public void Assign(Guid userId, Guid connectionId)
    {
        if (!IsAssigned(userId, connectionId))
            Assignments.Add(new ConnectionAssignment { UserId = userId, ConnectionId = connectionId });
    }

    public bool IsAssigned(Guid userId, Guid connectionId)
        => Assignments.Any(a => a.UserId == userId && a.ConnectionId == connectionId);

    public List<Guid> AssignedConnectionIds(Guid userId)
        => Assignments.Where(a => a.UserId == userId).Select(a => a.ConnectionId).ToList();

    public static ApiUserRole ApiRole(UserRole role) => role == UserRole.Admin ? ApiUserRole.Admin : ApiUserRole.Standard;

    /// <summary>Active administrators hold a seat by their role; others need a seat row.</summary>
    public bool HasSeat(User user)
        => (user.Role == UserRole.Admin && user.IsActive) || LicenseSeats.Any(s => s.UserId == user.Id);

    /// <summary>The one way an audit event is written; every value goes through AuditEventPolicy.</summary>
    public void Record(string action, Guid? userId, string? email,
        Guid? entityId = null, string? entityType = null, string? details = null)
        => Audit.Add(new AuditEvent
        {
            Action = AuditEventPolicy.NormalizeAction(action),
            UserId = userId,
            UserEmail = AuditEventPolicy.NormalizeEmail(email),
            EntityId = entityId,
            EntityType = AuditEventPolicy.NormalizeEntityType(entityType),
            Details = AuditEventPolicy.SanitizeDetails(details),
        });

    /// <summary>Tokens are stored only as hashes.</summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Starts a session and hands back its tokens (the refresh token is 64 hex).</summary>
    public ApiCompleteSignInResponse OpenSession(User user)
    {
        var session = new ApiSession { UserId = user.Id, UserEmail = user.Email };
        Sessions.Add(session);
        return Rotate(session, user);
    }

    /// <summary>New access and refresh tokens replace the old ones, which stop working.</summary>
    public ApiCompleteSignInResponse Rotate(ApiSession session, User user)
    {
        string access = NewToken(), refresh = NewToken();
        var now = DateTime.UtcNow;
        session.AccessTokenHash = Hash(access);
        session.RefreshTokenHash = Hash(refresh);
        session.AccessExpiresUtc = now + AccessLifetime;
        session.RefreshExpiresUtc = now + RefreshLifetime;
        return new ApiCompleteSignInResponse(true, null, SessionUser(user), access, refresh, session.AccessExpiresUtc);
    }

    public ApiSessionUser SessionUser(User user) => new(
        user.Id, user.Email, user.DisplayName ?? "",
        ApiRole(user.Role), user.IsActive, AssignedConnectionIds(user.Id), true);

    public ApiSession? FindLiveSession(Func<ApiSession, bool> match)
    {
        var now = DateTime.UtcNow;
        return Sessions.FirstOrDefault(s => s.RevokedUtc is null && s.RefreshExpiresUtc > now && match(s));
    }

    /// <summary>The live session and active user named by the request's bearer token, if any.</summary>
    public (ApiSession Session, User User)? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var hash = Hash(header["Bearer ".Length..].Trim());
        var now = DateTime.UtcNow;
        var session = FindLiveSession(s => s.AccessTokenHash == hash && s.AccessExpiresUtc > now);
        var user = session is null ? null : Users.FirstOrDefault(u => u.Id == session.UserId && u.IsActive);
        return user is null ? null : (session!, user);
    }

    /// <summary>
    /// For protected routes: 401 when no live session is named (the client then refreshes), 403
    /// when an administrator is required; null when the caller may go on.
    /// </summary>
    public IResult? Authorize(HttpRequest request, out User user, bool admin = false)
    {
        user = null!;
        if (Caller(request) is not { } caller) return Results.Unauthorized();
        user = caller.User;
        return admin && user.Role != UserRole.Admin ? Results.StatusCode(StatusCodes.Status403Forbidden) : null;
    }
}

/// <summary>A begun sign-in, usable once, until it expires.</summary>
public sealed record Challenge(
    Guid UserId,
    bool RequiresTotpSetup,
    bool RequiresPasswordReset,
    string? PendingTotpSecret,
    string PasswordHash,
    DateTime ExpiresUtc);
