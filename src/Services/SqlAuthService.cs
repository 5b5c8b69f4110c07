/*
 * Runs a two-step, database-backed sign-in and a first-administrator bootstrap through short-lived
 * database contexts. BeginSignInAsync checks the email and password. It then stores a
 * PendingLoginContext in the instance. CompleteSignInAsync must follow, within ten minutes. It
 * re-reads the user, checks the license and the authenticator code, and optionally sets a new
 * password, then publishes CurrentUser. Each public database operation first awaits
 * EnsureInitializedAsync, which prepares the database once per instance. Because the pending login
 * and CurrentUser are instance fields, each instance carries one sign-in at a time.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

public sealed class SqlAuthService : IAuthService
{
    /// <summary>
    /// Built once in the constructor from the settings and the secret store; every CreateContext
    /// call reuses it.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILicenseAuthority _licenseAuthority;
    private readonly ITotpSecretProtector _totpProtector;
    private readonly string _bootstrapToken;
    /// <summary>
    /// Set only after database preparation succeeds; if preparation throws, it stays false and the
    /// next call retries.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// A single-slot gate, so at most one caller runs database preparation at a time.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    /// <summary>
    /// Survives between the two sign-in calls. It is cleared on success and on failures that need a
    /// restart, but kept on input errors so the user can retry until it expires.
    /// </summary>
    private PendingLoginContext? _pendingLogin;

    public SqlAuthService(
        IConfigService config,
        ISecretStore secrets,
        ILicenseAuthority licenseAuthority,
        ITotpSecretProtector totpProtector)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        var appSettings = config.Settings ?? throw new ArgumentNullException(nameof(config.Settings));
        _licenseAuthority = licenseAuthority ?? throw new ArgumentNullException(nameof(licenseAuthority));
        _totpProtector = totpProtector ?? throw new ArgumentNullException(nameof(totpProtector));
        _connectionString = SqlConnectionFactory.Build(appSettings, secrets);
        _bootstrapToken = appSettings.Storage.Sql.BootstrapToken;
    }

    public User? CurrentUser { get; private set; }

    public bool IsEnabled => true;

    public async Task<AuthChallengeResult> BeginSignInAsync(string email, string password, CancellationToken ct)
    {
        var normalizedEmail = NormalizeEmail(email);
        if (string.IsNullOrWhiteSpace(normalizedEmail))
        {
            return new AuthChallengeResult(false, "Email is required.", false, false);
        }

        // Cleared before any check, so a failed attempt never leaves an earlier pending sign-in
        // usable.
        _pendingLogin = null;

        await EnsureInitializedAsync(ct);

        await using var ctx = CreateContext();
        // Covers the read and any hash upgrade; an early return disposes it without a commit, so
        // nothing is saved.
        await using var passwordTransaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        var user = await ctx.Users.FirstOrDefaultAsync(x => x.Email == normalizedEmail, ct);
        if (user == null)
        {
            return new AuthChallengeResult(false, "User not found.", false, false);
        }

        if (!user.IsActive)
        {
            return new AuthChallengeResult(false, "User is disabled.", false, false);
        }

        // A missing hash or salt is refused further down, so in practice this flag comes from
        // MustChangePassword.
        var requiresPasswordReset = user.MustChangePassword ||
            user.PasswordHash == null || user.PasswordHash.Length == 0 ||
            user.PasswordSalt == null || user.PasswordSalt.Length == 0;
        var hasPasswordHash = user.PasswordHash != null && user.PasswordHash.Length > 0 &&
            user.PasswordSalt != null && user.PasswordSalt.Length > 0;

        // This runs before password verification, so a blocked user gets this message even with
        // the right password.
        if (!PasswordUtility.CanBeginSignIn(user, DateTime.UtcNow))
        {
            return new AuthChallengeResult(false, "Invalid credentials or temporary password expired. Ask an administrator for recovery.", false, false);
        }

        if (hasPasswordHash)
        {
            if (!PasswordUtility.VerifyPassword(password, user.PasswordSalt!, user.PasswordHash!, out var usedLegacyHash))
            {
                return new AuthChallengeResult(false, "Invalid email or password.", false, false);
            }

            if (usedLegacyHash)
            {
                // Opportunistically upgrade the stored hash to the current format.
                (user.PasswordHash, user.PasswordSalt) = PasswordUtility.HashPassword(password);
                await ctx.SaveChangesAsync(ct);
            }
        }
        else
        {
            // An account without a stored hash has no password to match, so it is refused like a
            // wrong one.
            return new AuthChallengeResult(false, "Invalid email or password.", false, false);
        }

        await passwordTransaction.CommitAsync(ct);

        var requiresTotpSetup = false;
        // Always true here, so every sign-in needs an authenticator code.
        var requiresTotp = true;
        string? pendingSecret = user.TotpSecret;
        if (string.IsNullOrWhiteSpace(user.TotpSecret))
        {
            pendingSecret = TotpHelper.GenerateSecret();
            requiresTotpSetup = true;
        }

        _pendingLogin = new PendingLoginContext(
            UserId: user.Id,
            Email: normalizedEmail,
            RequiresTotp: requiresTotp,
            RequiresTotpSetup: requiresTotpSetup,
            RequiresPasswordReset: requiresPasswordReset,
            PendingTotpSecret: requiresTotpSetup ? pendingSecret : null,
            PasswordHash: Convert.ToBase64String(user.PasswordHash!),
            ExpiresUtc: DateTime.UtcNow.AddMinutes(10));

        // The setup secret and its URI are returned only while enrolling; otherwise both are null.
        return new AuthChallengeResult(
            true,
            null,
            true,
            requiresTotpSetup,
            requiresTotpSetup ? pendingSecret : null,
            requiresTotpSetup && pendingSecret != null
                ? TotpHelper.BuildUri(user.Email, null, pendingSecret)
                : null,
            requiresPasswordReset);
    }

    public async Task<AuthResult> CompleteSignInAsync(string otpCode, string? newPassword, CancellationToken ct)
    {
        if (_pendingLogin == null)
        {
            return new AuthResult(false, "No pending sign-in. Restart the application and try again.", false);
        }

        // A local copy keeps the values stable while the field is cleared on failure paths.
        var pending = _pendingLogin;
        await EnsureInitializedAsync(ct);

        await using var ctx = CreateContext();
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var user = await ctx.Users.FirstOrDefaultAsync(x => x.Id == pending.UserId, ct);
        if (user == null)
        {
            _pendingLogin = null;
            return new AuthResult(false, "User not found.", false);
        }

        if (!user.IsActive)
        {
            _pendingLogin = null;
            return new AuthResult(false, "User is disabled.", false);
        }

        // Any one of these ends the attempt. Examples are a completion after ten minutes, or a
        // password reset by someone else between the two steps.
        if (pending.ExpiresUtc <= DateTime.UtcNow ||
            !PasswordUtility.CanBeginSignIn(user, DateTime.UtcNow) ||
            pending.PasswordHash != Convert.ToBase64String(user.PasswordHash!))
        {
            _pendingLogin = null;
            return new AuthResult(false, "Sign-in expired or credentials changed. Start again.", false);
        }

        // The license is refreshed on each completion. A seat assignment is looked up only for
        // roles that RequiresSeat says need one.
        var licenseStatus = await _licenseAuthority.RefreshAsync(ct);
        var hasSeat = !LicenseUserPolicy.RequiresSeat(user.Role) ||
            await ctx.LicenseAssignments.AnyAsync(x => x.UserId == user.Id, ct);
        var authorizationError = LicenseUserPolicy.ValidateAccess(licenseStatus, user.Role, hasSeat, DateTime.UtcNow);
        if (authorizationError != null)
        {
            _pendingLogin = null;
            return new AuthResult(false, authorizationError, false);
        }

        if (pending.RequiresTotp)
        {
            // During enrollment the plaintext pending secret wins; otherwise the stored, protected
            // value is used.
            var secret = pending.PendingTotpSecret ?? user.TotpSecret;
            if (string.IsNullOrWhiteSpace(secret))
            {
                _pendingLogin = null;
                return new AuthResult(false, "Authenticator secret not initialized.", false);
            }

            // Non-digits are dropped, so "123 456" becomes "123456".
            var sanitizedCode = SanitizeOtp(otpCode);
            if (string.IsNullOrWhiteSpace(sanitizedCode))
            {
                return new AuthResult(false, "Authenticator code is required.", false);
            }

            if (sanitizedCode.Length < 6)
            {
                return new AuthResult(false, "Authenticator code must be at least 6 digits.", false);
            }

            // A pending secret has no accepted step yet; a stored one is unprotected to recover
            // both the secret and the last accepted step.
            var totpState = pending.PendingTotpSecret != null
                ? new TotpSecretState(pending.PendingTotpSecret, null, false)
                : _totpProtector.Unprotect(user.Id, secret);
            if (!TotpHelper.TryVerify(totpState.Secret, sanitizedCode, out var matchedStep))
            {
                return new AuthResult(false, "Invalid authenticator code.", false);
            }

            // This blocks replay. Suppose the last accepted step is 1000: a code matching step
            // 1000 fails, while one matching 1001 passes.
            if (totpState.LastAcceptedTimeStep is { } lastAcceptedStep && matchedStep <= lastAcceptedStep)
            {
                return new AuthResult(false, "Authenticator code has already been used. Wait for a new code.", false);
            }

            // The secret is re-protected together with the step just used; during enrollment this
            // is the first time the secret is stored.
            user.TotpSecret = _totpProtector.Protect(user.Id, totpState.Secret, matchedStep);
        }

        // Returns in this block leave the updated secret unsaved, because the transaction is never
        // committed. The pending login remains, so the user can resend a code and a new password.
        if (pending.RequiresPasswordReset)
        {
            if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 10)
            {
                return new AuthResult(false, "New password must be at least 10 characters long.", false);
            }

            // Compares the new password with the current temporary one, using the stored salt and
            // hash.
            if (PasswordUtility.VerifyPassword(newPassword, user.PasswordSalt!, user.PasswordHash!))
            {
                return new AuthResult(false, "Choose a password different from the temporary password.", false);
            }

            (var newHash, var newSalt) = PasswordUtility.HashPassword(newPassword);
            user.PasswordHash = newHash;
            user.PasswordSalt = newSalt;
            user.MustChangePassword = false;
            user.TemporaryPasswordExpiresUtc = null;
            user.PasswordChangedUtc = DateTime.UtcNow;
        }

        user.LastLoginUtc = DateTime.UtcNow;
        // One save persists the authenticator step, any new password and the login time together.
        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // The session copy carries no password or secret fields. Connection permissions are loaded
        // after the commit, through the same context.
        var sessionUser = CloneUser(user);
        sessionUser.EnforceConnectionAssignments = true;
        var allowedConnections = await ctx.ConnectionAssignments
            .Where(x => x.UserId == user.Id)
            .Select(x => x.ConnectionId)
            .ToListAsync(ct);
        foreach (var id in allowedConnections) sessionUser.AllowedConnectionIds.Add(id);

        CurrentUser = sessionUser;
        _pendingLogin = null;
        return new AuthResult(true, null, false);
    }

    /// <summary>
    /// Only CurrentUser is cleared; a pending sign-in is left as it was.
    /// </summary>
    public Task SignOutAsync()
    {
        CurrentUser = null;
        return Task.CompletedTask;
    }

    public async Task<bool> RequiresBootstrapAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        var exists = await ctx.Users.AnyAsync(ct);
        // Bootstrap is needed exactly when the user table has no rows.
        return !exists;
    }

    public async Task<BootstrapResult> BootstrapAdminAsync(
        string email,
        string? displayName,
        string bootstrapToken,
        CancellationToken ct)
    {
        var normalized = NormalizeEmail(email);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new BootstrapResult(false, "Email is required.", null, null);
        }
        // Hashing both sides gives equal-length inputs, so FixedTimeEquals compares them in time
        // that depends on neither length nor content. A null token is compared as "".
        if (string.IsNullOrEmpty(_bootstrapToken) || !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(bootstrapToken ?? "")),
                SHA256.HashData(Encoding.UTF8.GetBytes(_bootstrapToken))))
        {
            return new BootstrapResult(false, "The bootstrap token is not valid.", null, null);
        }

        await EnsureInitializedAsync(ct);

        await using var ctx = CreateContext();
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The existence check runs after this lock, inside the serializable transaction, so
        // concurrent bootstraps see each other's insert.
        await AdminAccountLock.AcquireAsync(ctx, ct);
        var first = !await ctx.Users.AnyAsync(ct);
        if (!first)
        {
            return new BootstrapResult(false, "Users already exist. Sign in instead.", null, null);
        }

        // The temporary password is 14 characters and expires after 24 hours. MustChangePassword
        // and the null secret force a password reset and authenticator enrollment at the first
        // sign-in.
        var tempPassword = PasswordUtility.GenerateTemporaryPassword(14);
        (var hash, var salt) = PasswordUtility.HashPassword(tempPassword);
        var user = new User
        {
            Id = Guid.NewGuid(),
            Email = normalized,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
            Role = UserRole.Admin,
            TotpSecret = null,
            CreatedUtc = DateTime.UtcNow,
            IsActive = true,
            PasswordHash = hash,
            PasswordSalt = salt,
            MustChangePassword = true,
            TemporaryPasswordExpiresUtc = DateTime.UtcNow.AddHours(24),
        };

        await ctx.Users.AddAsync(user, ct);
        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        // The plaintext temporary password is returned only here; only its hash and salt are
        // stored.
        return new BootstrapResult(true, null, null, null, tempPassword);
    }

    private static string NormalizeEmail(string? email)
        => email?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// Null or whitespace gives empty; otherwise only characters that char.IsDigit accepts are
    /// kept.
    /// </summary>
    private static string SanitizeOtp(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return string.Empty;
        var builder = new StringBuilder();
        foreach (var ch in code)
        {
            if (char.IsDigit(ch)) builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each call creates a new context, which callers dispose with await using.
    /// </summary>
    private SqlDbContext CreateContext() => new(_connectionString);

    private static User CloneUser(User source) => new()
    {
        Id = source.Id,
        Email = source.Email,
        DisplayName = source.DisplayName,
        Role = source.Role,
        IsActive = source.IsActive,
        TotpSecret = null,
        CreatedUtc = source.CreatedUtc,
        LastLoginUtc = source.LastLoginUtc,
    };

    /// <summary>
    /// Double-checked: the fast path skips the gate once ready, and the second check inside stops a
    /// waiting caller from repeating preparation.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        if (_isInitialized) return;
        await _initGate.WaitAsync(ct);
        try
        {
            if (_isInitialized) return;
            await SqlDatabaseInitializer.EnsureReadyAsync(_connectionString, ct);
            _isInitialized = true;
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>
    /// Snapshot of the first step, read by CompleteSignInAsync to decide which checks remain.
    /// </summary>
    private sealed record PendingLoginContext(
        Guid UserId,
        string Email,
        bool RequiresTotp,
        bool RequiresTotpSetup,
        bool RequiresPasswordReset,
        string? PendingTotpSecret,
        string PasswordHash,
        DateTime ExpiresUtc);
}
