/*
 * Implements the admin back-end against a SQL Server store: audit paging and CSV export, the
 * licence dashboard, user creation, recovery, activation and seat assignment, connection editing
 * with encrypted credentials, user-to-connection assignment, cloning and shared credentials. Each
 * database operation first awaits EnsureInitializedAsync, which prepares the database once per
 * instance, and then opens its own short-lived SqlDbContext. Changes that can take a licence seat
 * run in a transaction that holds LicenseSeatLock and re-reads the status from ILicenseAuthority
 * before counting seats. Connection and shared-credential edits compare the client's RowVersion
 * with the stored one and turn concurrency and foreign-key errors into failure results.
 * Credentials are stored only as ciphertext, nonce, tag and key version produced by
 * ICredentialProtector.
 */
using System.Data;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

public sealed class SqlAdminService : IAdminService
{
    /// <summary>
    /// Built once in the constructor; every context created by CreateContext uses this string.
    /// </summary>
    private readonly string _connectionString;
    private readonly ICredentialProtector _protector;
    private readonly ILicenseAuthority _licenseAuthority;
    private readonly ITotpSecretProtector _totpProtector;

    /// <summary>
    /// Set only after SqlDatabaseInitializer.EnsureReadyAsync returns, so a failed initialisation
    /// is attempted again on the next call.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// One permit, so only one caller at a time can run the database initialisation.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);

    /// <summary>
    /// Settings and the secret store are used only to build the connection string and are not kept;
    /// a null for any argument throws.
    /// </summary>
    public SqlAdminService(
        AppSettings settings,
        ISecretStore secrets,
        ICredentialProtector protector,
        ILicenseAuthority licenseAuthority,
        ITotpSecretProtector totpProtector)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(secrets);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _licenseAuthority = licenseAuthority ?? throw new ArgumentNullException(nameof(licenseAuthority));
        _totpProtector = totpProtector ?? throw new ArgumentNullException(nameof(totpProtector));
        _connectionString = SqlConnectionFactory.Build(settings, secrets);
    }

    public bool IsEnabled => true;

    public bool SupportsAudit => true;

    /// <summary>
    /// This back-end holds no RDM reader, so the import is not offered and a request is refused.
    /// </summary>
    public bool SupportsRdmImport => false;

    /// <summary>
    /// Newest first. The first page fixes the snapshot; later pages and the export pass it back, so
    /// events written in between do not shift the pages.
    /// </summary>
    public async Task<ApiAuditPage> GetAuditAsync(ApiAuditQuery query, CancellationToken ct)
    {
        // Without a snapshot from the client, the current time becomes the snapshot and is
        // returned in the page so the next request can send it back.
        var snapshotUtc = query.SnapshotUtc ?? DateTime.UtcNow;
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        var events = FilterAudit(ctx, query, snapshotUtc);
        // Counted on the filtered query before paging, so the total covers every match, not just
        // this page.
        var total = await events.CountAsync(ct);
        // Pages are numbered from 1: page 3 with a page size of 50 skips 100 events and takes the
        // next 50.
        var page = await events.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize).ToListAsync(ct);
        return new ApiAuditPage(await AuditEventReader.SummariesAsync(ctx, page, ct), total, query.Page,
            query.PageSize, snapshotUtc);
    }

    /// <summary>
    /// Every matching event, whatever the page; more than 10,000 are refused.
    /// </summary>
    public async Task<ApiAuditExport> ExportAuditAsync(ApiAuditQuery query, CancellationToken ct)
    {
        var snapshotUtc = query.SnapshotUtc ?? DateTime.UtcNow;
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        var events = FilterAudit(ctx, query, snapshotUtc);
        // Counted before loading so an oversized export is refused without reading rows; exactly
        // 10,000 passes, 10,001 throws.
        if (await events.CountAsync(ct) > 10_000)
            throw new InvalidOperationException("Exports are limited to 10,000 events. Narrow the filters.");
        var rows = await events.ToListAsync(ct);
        // The count returned is the number of events written to the CSV.
        return new ApiAuditExport(AuditQueryPolicy.Csv(await AuditEventReader.SummariesAsync(ctx, rows, ct)), rows.Count);
    }

    /// <summary>
    /// Returns a failed result straight away, with no initialisation and no database access.
    /// </summary>
    public Task<ApiRdmImportResult> ImportRdmAsync(ApiRdmImportRequest request, CancellationToken ct)
        => Task.FromResult(new ApiRdmImportResult(false, "RDM import is not available on this server.", false,
            0, 0, 0, null, Array.Empty<ApiRdmImportRow>()));

    public async Task<AdminDashboard> LoadDashboardAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        // The refresh creates the licence row when none exists yet, so it is read after it.
        var status = await _licenseAuthority.RefreshAsync(ct);
        await using var ctx = CreateContext();
        // The oldest licence row by CreatedUtc is the one shown, the same row EnsureLicenseAsync
        // picks; with no row the id becomes Guid.Empty below.
        var license = await ctx.Licenses.OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync(ct);

        // The seat lock belongs to a transaction, so the seats in use are counted inside one.
        await using var transaction = await ctx.Database.BeginTransactionAsync(ct);
        await LicenseSeatLock.AcquireAsync(ctx, ct);
        var assignedSeats = await LicenseSeatUsage.CountAsync(ctx, ct);

        // LicenseAssigned is true only when the role needs a seat and an assignment row exists, so
        // administrators are never shown with an assignment flag here.
        var users = await ctx.Users.AsNoTracking()
            .OrderBy(u => u.Email)
            .Select(u => new
            {
                u.Id,
                u.Email,
                u.DisplayName,
                u.Role,
                u.IsActive,
                LicenseAssigned = LicenseUserPolicy.RequiresSeat(u.Role)
                    && ctx.LicenseAssignments.Any(l => l.UserId == u.Id),
                ConnectionCount = ctx.ConnectionAssignments.Count(ca => ca.UserId == u.Id),
                u.CreatedUtc,
                u.LastLoginUtc
            })
            .ToListAsync(ct);

        // Read inside the same transaction as the seat count and user list.
        var connections = await ConnectionOptionsAsync(ctx, ct);
        // The transaction only reads; committing ends it and with it the seat lock.
        await transaction.CommitAsync(ct);

        // A MaxSeats of zero is a licence without a seat cap.
        return new AdminDashboard(
            new LicenseSummary(license?.Id ?? Guid.Empty, status.CustomerId ?? "", status.Plan ?? "",
                status.MaxSeats, assignedSeats, status.IssuedUtc, status.ExpiresUtc, status.Notes,
                status.IsValid, status.Message ?? ""),
            users.Select(u => new UserSummary(u.Id, u.Email, u.DisplayName, u.Role, u.IsActive,
                u.LicenseAssigned,
                u.ConnectionCount, u.CreatedUtc, u.LastLoginUtc)).ToList(),
            connections);
    }

    public async Task<UserProvisionResult> CreateUserAsync(string email, string? displayName, UserRole role,
        bool assignLicense, CancellationToken ct)
    {
        var normalized = NormalizeEmail(email);
        if (string.IsNullOrWhiteSpace(normalized))
            return new UserProvisionResult(false, "Email is required.", null, null, null);

        await EnsureInitializedAsync(ct);

        // Roles that need no seat skip the licence authority and are validated against an
        // unlicensed status.
        var requiresSeat = LicenseUserPolicy.RequiresSeat(role);
        var status = requiresSeat
            ? await _licenseAuthority.RefreshAsync(ct)
            : LicenseStatus.Unlicensed();
        // This check runs before any transaction or lock so that a request that will fail anyway
        // does not hold the seat lock. It is repeated under the lock below.
        var preValidationError = LicenseUserPolicy.ValidateUserCreation(status, role);
        if (preValidationError != null) return new UserProvisionResult(false, preValidationError, null, null, null);

        // A licence is never assigned to a role that needs no seat, whatever the caller asked.
        assignLicense = requiresSeat && assignLicense;
        await using var ctx = CreateContext();
        // Serializable isolation plus the seat lock keeps two concurrent creations from both
        // taking the last free seat. The license status is fetched again under the lock because
        // the pre-check above may be stale.
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        await LicenseSeatLock.AcquireAsync(ctx, ct);
        status = await _licenseAuthority.RefreshAsync(ct);
        var validationError = LicenseUserPolicy.ValidateUserCreation(status, role);
        // Returning here disposes the transaction without a commit, so nothing done under it is
        // kept.
        if (validationError != null) return new UserProvisionResult(false, validationError, null, null, null);

        // Stored emails are normalised the same way on creation, so this exact comparison finds
        // duplicates that differ only in case or spacing.
        var exists = await ctx.Users.AnyAsync(u => u.Email == normalized, ct);
        if (exists) return new UserProvisionResult(false, "A user with that email already exists.", null, null, null);

        // Only the hash and salt are stored; the plain temporary password is returned once to the
        // caller, must be changed at first login and lapses after 24 hours.
        var tempPassword = PasswordUtility.GenerateTemporaryPassword();
        var (hash, salt) = PasswordUtility.HashPassword(tempPassword);

        License? license = null;
        // Administrators take a seat even without an assignment row, so the seat check runs for
        // them too; with MaxSeats 5 and 5 seats used the request is refused, with MaxSeats 0 it
        // never is.
        if (assignLicense || role == UserRole.Admin)
        {
            var usedSeats = await LicenseSeatUsage.CountAsync(ctx, ct);
            if (status.MaxSeats > 0 && usedSeats >= status.MaxSeats)
                return new UserProvisionResult(false, "No license seats available.", null, null, null);
            // May insert and save a default licence row; that save happens inside the open
            // transaction and is kept only if the commit below runs.
            license = await EnsureLicenseAsync(ctx, ct);
        }

        var user = new User
        {
            Email = normalized,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
            Role = role,
            CreatedUtc = DateTime.UtcNow,
            IsActive = true,
            PasswordHash = hash,
            PasswordSalt = salt,
            MustChangePassword = true,
            TemporaryPasswordExpiresUtc = DateTime.UtcNow.AddHours(24)
        };
        await ctx.Users.AddAsync(user, ct);

        // Only plain users get an assignment row; an administrator's seat was checked above but is
        // not recorded here.
        if (assignLicense && role == UserRole.User)
        {
            await ctx.LicenseAssignments.AddAsync(new LicenseAssignment
            {
                LicenseId = (license ?? await EnsureLicenseAsync(ctx, ct)).Id,
                UserId = user.Id,
                AssignedUtc = DateTime.UtcNow
            }, ct);
        }

        // The user and its assignment are saved together, then the commit ends the seat lock.
        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new UserProvisionResult(true, null, null, null, tempPassword);
    }

    /// <summary>
    /// Account recovery: replaces the password with a temporary one valid for 30 minutes, clears
    /// the TOTP secret and revokes the user's open API sessions, all in one transaction.
    /// </summary>
    public async Task<UserProvisionResult> ResetUserOtpAsync(Guid userId, CancellationToken ct)
    {

        await EnsureInitializedAsync(ct);

        await using var ctx = CreateContext();
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var user = await ctx.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null) return new UserProvisionResult(false, "User not found.", null, null, null);

        var tempPassword = PasswordUtility.GenerateTemporaryPassword();
        var (hash, salt) = PasswordUtility.HashPassword(tempPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.MustChangePassword = true;
        user.TemporaryPasswordExpiresUtc = DateTime.UtcNow.AddMinutes(30);
        user.TotpSecret = null;

        // Only sessions not yet revoked are updated, so earlier revocations keep their time and
        // reason.
        var sessions = await ctx.ApiSessions
            .Where(s => s.UserId == userId && s.RevokedUtc == null)
            .ToListAsync(ct);
        foreach (var s in sessions)
        {
            s.RevokedUtc = DateTime.UtcNow;
            s.RevokedReason = "Account recovery initiated.";
        }

        // One save inside the serializable transaction, so the credential reset and the session
        // revocations are committed together.
        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new UserProvisionResult(true, null, null, null, tempPassword);
    }

    public async Task<OperationResult> SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        // Both locks are taken on every call, seat lock first; the admin count and seat count
        // below are read while they are held.
        await LicenseSeatLock.AcquireAsync(ctx, ct);
        await AdminAccountLock.AcquireAsync(ctx, ct);

        var user = await ctx.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null) return OperationResult.Fail("User not found.");

        // Only switching an active administrator off checks the other active administrators;
        // deactivating a plain user goes straight through.
        if (!isActive && user.Role == UserRole.Admin && user.IsActive)
        {
            var otherAdmins = await ctx.Users.CountAsync(
                u => u.Id != userId && u.Role == UserRole.Admin && u.IsActive, ct);

            // The policy returns an error message or null; the count excludes this user.
            var validationError = AdminAccountPolicy.ValidateDeactivation(
                user.Role,
                user.IsActive,
                otherAdmins,
                false);

            if (validationError != null)
                return OperationResult.Fail(validationError);
        }

        // Reactivating an administrator takes a seat again, so licence validity and free seats are
        // checked; reactivating a plain user is not checked here.
        if (isActive && !user.IsActive && user.Role == UserRole.Admin)
        {
            var status = await _licenseAuthority.RefreshAsync(ct);
            var seatError = LicenseUserPolicy.ValidateUserCreation(status, user.Role);
            if (seatError != null) return OperationResult.Fail(seatError);

            // With MaxSeats 3 and 3 seats counted the reactivation is refused; MaxSeats 0 means no
            // cap.
            var seatLimitReached = status.MaxSeats > 0 &&
                await LicenseSeatUsage.CountAsync(ctx, ct) >= status.MaxSeats;
            if (seatLimitReached) return OperationResult.Fail("No license seats available.");
        }

        // Saving the value the user already has still runs the save and commit and returns
        // success.
        user.IsActive = isActive;
        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> AssignLicenseAsync(Guid userId, bool assign, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        // Status is needed only when assigning. It is read again under the seat lock below before
        // seats are counted.
        var status = assign ? await _licenseAuthority.RefreshAsync(ct) : null;
        await using var ctx = CreateContext();
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        // Removing a licence needs no seat lock, so only assignments take it.
        if (assign)
        {
            await LicenseSeatLock.AcquireAsync(ctx, ct);
            status = await _licenseAuthority.RefreshAsync(ct);
        }

        var user = await ctx.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null) return OperationResult.Fail("User not found.");

        // This can insert and save a default license row even when the request is a removal or is
        // later rejected.
        var license = await EnsureLicenseAsync(ctx, ct);
        var assignment = await ctx.LicenseAssignments.FirstOrDefaultAsync(x => x.UserId == userId, ct);

        if (user.Role == UserRole.Admin)
            return OperationResult.Fail(
                "Active administrators use a license seat automatically. Deactivate the account to release its seat.");

        if (assign)
        {
            // Assigning to a user who already holds a seat succeeds without change.
            if (assignment != null) return OperationResult.Ok();

            // The message from the licence status is preferred over the generic one.
            if (status == null || !status.IsValid)
                return OperationResult.Fail(status?.Message ??
                                            "License is not valid. Import a valid license first.");

            var used = await LicenseSeatUsage.CountAsync(ctx, ct);
            var maxSeats = status.MaxSeats;
            // For example MaxSeats 10 with 10 seats used refuses the assignment; MaxSeats 0 never
            // does.
            if (maxSeats > 0 && used >= maxSeats)
                return OperationResult.Fail("No license seats available.");

            await ctx.LicenseAssignments.AddAsync(new LicenseAssignment
            {
                LicenseId = license.Id,
                UserId = userId,
                AssignedUtc = DateTime.UtcNow
            }, ct);
        }
        else if (assignment != null)
        {
            // Removing a licence from a user without one falls through to an empty save and still
            // returns success.
            ctx.LicenseAssignments.Remove(assignment);
        }

        await ctx.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return OperationResult.Ok();
    }

    public async Task<UserAssignments> GetUserAssignmentsAsync(Guid userId, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        // The options are the connections the user can be given, not the users.
        var options = await ConnectionOptionsAsync(ctx, ct);

        // No user check is made, so an unknown user id yields the full option list and an empty
        // assigned list.
        var assigned = await ctx.ConnectionAssignments
            .Where(ca => ca.UserId == userId)
            .Select(ca => ca.ConnectionId)
            .ToListAsync(ct);

        return new UserAssignments(options, assigned);
    }

    public async Task<OperationResult> SaveUserAssignmentsAsync(Guid userId, IEnumerable<Guid> connectionIds,
        CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        var userExists = await ctx.Users.AnyAsync(u => u.Id == userId, ct);
        if (!userExists) return OperationResult.Fail("User not found.");

        // The desired set replaces the stored one: with {A, B} stored and {B, C} desired, A is
        // removed, C is added and B keeps its AssignedUtc and CanEdit; duplicates in the input
        // count once.
        var desired = connectionIds.Distinct().ToList();

        var existing = await ctx.ConnectionAssignments
            .Where(ca => ca.UserId == userId)
            .ToListAsync(ct);

        var toRemove = existing.Where(ca => !desired.Contains(ca.ConnectionId)).ToList();
        if (toRemove.Count > 0) ctx.ConnectionAssignments.RemoveRange(toRemove);

        // A hash set makes each lookup constant time when deciding what to add.
        var existingIds = existing.Select(ca => ca.ConnectionId).ToHashSet();
        var toAdd = desired.Where(id => !existingIds.Contains(id));
        foreach (var id in toAdd)
            ctx.ConnectionAssignments.Add(new ConnectionAssignment
            {
                UserId = userId,
                ConnectionId = id,
                AssignedUtc = DateTime.UtcNow,
                CanEdit = false
            });

        // Removals and additions go in one save, without an explicit transaction.
        await ctx.SaveChangesAsync(ct);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        // Read-only list ordered by name; the entities are not tracked.
        return await ctx.Groups.AsNoTracking().OrderBy(g => g.Name).ToListAsync(ct);
    }

    public async Task<ConnectionEdit?> LoadConnectionAsync(Guid connectionId, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        var entity = await ctx.Connections.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == connectionId, ct);
        if (entity == null) return null;

        PlainCredential? storedCredential = null;
        // A stored credential is decrypted only when ciphertext, nonce and tag are all non-empty;
        // otherwise the edit carries no stored credential.
        if (entity.CredentialCiphertext is { Length: > 0 } &&
            entity.CredentialNonce is { Length: > 0 } &&
            entity.CredentialTag is { Length: > 0 })
        {
            var encrypted = new EncryptedCredential(
                entity.CredentialCiphertext,
                entity.CredentialNonce,
                entity.CredentialTag,
                entity.CredentialKeyVersion ?? 1);
            storedCredential = _protector.Decrypt(encrypted);
        }

        return AdminCredentialEditPolicy.CreateClientEdit(entity, storedCredential);
    }

    public async Task<ConnectionSaveResult> SaveConnectionAsync(ConnectionEdit edit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(edit);
        // Name and group are checked before any database work.
        if (string.IsNullOrWhiteSpace(edit.Name))
            return new ConnectionSaveResult(false, "Name is required.");
        if (edit.GroupId == Guid.Empty)
            return new ConnectionSaveResult(false, "Invalid group identifier.");

        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        var entity = await ctx.Connections
            .FirstOrDefaultAsync(c => c.Id == edit.Id, ct);

        // An id that matches no row, including Guid.Empty, is treated as a new connection.
        var isNew = entity == null;
        var now = DateTime.UtcNow;

        // A client that sends a row version had loaded an existing row, so finding none means it
        // was deleted meanwhile.
        if (isNew && edit.RowVersion.Length != 0)
            return new ConnectionSaveResult(false, "The connection was deleted. Reload and try again.");

        if (isNew)
        {
            entity = new Connection
            {
                Id = edit.Id != Guid.Empty ? edit.Id : Guid.NewGuid(),
                CreatedUtc = now
            };
            ctx.Connections.Add(entity);
        }
        else if (edit.RowVersion is { Length: > 0 } &&
                 !entity.RowVersion.AsSpan().SequenceEqual(edit.RowVersion))
        {
            return new ConnectionSaveResult(
                false,
                "The connection was modified by another administrator. Reload and try again.");
        }

        var groupExists = await ctx.Groups.AnyAsync(g => g.Id == edit.GroupId, ct);
        if (edit.GroupId != null && !groupExists)
            return new ConnectionSaveResult(false, "Selected group not found.");

        // A null UseSharedCredentials comes from a client that does not know about shared
        // credentials. Saving it would null the link below, so the edit is refused instead.
        if (entity.SharedCredentialId != null && edit.UseSharedCredentials == null)
            return new ConnectionSaveResult(
                false,
                "This connection uses shared credentials. Update the client before editing it.");

        var usesSharedCredential = edit.UseSharedCredentials == true;
        if (usesSharedCredential)
        {
            var sharedCredentialExists = edit.SharedCredentialId != null &&
                await ctx.SharedCredentials.AnyAsync(
                    x => x.Id == edit.SharedCredentialId,
                    ct);
            if (!sharedCredentialExists)
                return new ConnectionSaveResult(false, "Select an existing shared credential.");
        }

        // Linking or unlinking a shared credential on an existing row requires the row version the
        // client loaded.
        if ((entity.SharedCredentialId != null || edit.UseSharedCredentials == true) &&
            !isNew && edit.RowVersion.Length == 0)
            return new ConnectionSaveResult(
                false,
                "Reload the connection before changing shared credentials.");

        // Anything other than an explicit true removes the shared-credential link.
        entity.SharedCredentialId = edit.UseSharedCredentials == true ? edit.SharedCredentialId : null;
        entity.GroupId = edit.GroupId;
        entity.Name = edit.Name.Trim();
        entity.Host = string.IsNullOrWhiteSpace(edit.Host) ? string.Empty : edit.Host.Trim();
        // A linked shared credential supplies the domain, so the connection's own domain is
        // cleared.
        entity.Domain = entity.SharedCredentialId != null || string.IsNullOrWhiteSpace(edit.Domain)
            ? null
            : edit.Domain.Trim();
        entity.Notes = string.IsNullOrWhiteSpace(edit.Notes) ? null : edit.Notes.Trim();
        entity.ModifiedUtc = now;

        // CredentialRef is cleared on every save; only the encrypted fields carry a credential.
        entity.CredentialRef = null;
        if (isNew) entity.CreatedUtc = now;
        var hasStoredCredentials = entity.CredentialCiphertext is { Length: > 0 } &&
                                   entity.CredentialNonce is { Length: > 0 } &&
                                   entity.CredentialTag is { Length: > 0 };
        // A non-empty password forces RememberPassword on, so a newly typed password is always
        // stored. Shared-credential connections still store nothing.
        var newPasswordGiven = !string.IsNullOrEmpty(edit.Password);
        if (newPasswordGiven) edit.RememberPassword = true;
        var storeCredentials = !usesSharedCredential && edit.RememberPassword;
        PlainCredential? existing = null;
        // The old credential is decrypted only to keep it when credentials stay stored and no new
        // password was typed.
        if (storeCredentials && hasStoredCredentials && !newPasswordGiven)
        {
            var encrypted = new EncryptedCredential(
                entity.CredentialCiphertext!,
                entity.CredentialNonce!,
                entity.CredentialTag!,
                entity.CredentialKeyVersion ?? 1);
            existing = _protector.Decrypt(encrypted);
        }
        var plain = AdminCredentialEditPolicy.ResolveForSave(
            storeCredentials, edit.Username, edit.Password, existing);

        // A null result clears all four credential fields; a null from Encrypt leaves the stored
        // fields as they were.
        if (plain != null)
        {
            var encrypted = _protector.Encrypt(plain);
            if (encrypted != null)
            {
                entity.CredentialCiphertext = encrypted.Ciphertext;
                entity.CredentialNonce = encrypted.Nonce;
                entity.CredentialTag = encrypted.Tag;
                entity.CredentialKeyVersion = encrypted.KeyVersion;
                hasStoredCredentials = true;
            }
        }
        else
        {
            entity.CredentialCiphertext = null;
            entity.CredentialNonce = null;
            entity.CredentialTag = null;
            entity.CredentialKeyVersion = null;
            hasStoredCredentials = false;
        }

        // Number 547 is SQL Server's constraint-violation error, here a group or shared credential
        // removed between the checks above and this save.
        try
        {
            await ctx.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            return new ConnectionSaveResult(
                false,
                "The connection was modified by another administrator. Reload and try again.");
        }
        catch (DbUpdateException ex) when (ex.InnerException is SqlException { Number: 547 })
        {
            return new ConnectionSaveResult(
                false,
                "The selected group or shared credential no longer exists. Reload and try again.");
        }

        // The reload picks up the RowVersion written by the database. That value is handed back so
        // the client's next save passes the row-version check above.
        await ctx.Entry(entity).ReloadAsync(ct);
        edit.Id = entity.Id;
        edit.RowVersion = entity.RowVersion;
        edit.Password = string.Empty;
        // RememberPassword is reported back as true only when a credential is actually stored
        // after this save.
        edit.RememberPassword = storeCredentials && hasStoredCredentials;

        var groupName = await ctx.Groups.AsNoTracking()
            .Where(g => g.Id == entity.GroupId)
            .Select(g => (string?)g.Name)
            .FirstOrDefaultAsync(ct);

        // A group that no longer resolves is shown as "Ungrouped".
        var summary = new ConnectionSummary(entity.Id, entity.Name, groupName ?? "Ungrouped");
        return new ConnectionSaveResult(true, null, summary);
    }

    /// <summary>
    /// Deletes the stored row with no row-version check.
    /// </summary>
    public async Task<OperationResult> DeleteConnectionAsync(Guid connectionId, CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        var entity = await ctx.Connections.FirstOrDefaultAsync(c => c.Id == connectionId, ct);
        if (entity == null) return OperationResult.Fail("Connection not found.");

        ctx.Connections.Remove(entity);
        await ctx.SaveChangesAsync(ct);
        return OperationResult.Ok();
    }

    public async Task<ConnectionUserAssignments> GetConnectionUserAssignmentsAsync(Guid connectionId,
        CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        // Every user is listed, with a licence flag from the assignment table and a count of
        // assigned connections, so the caller can show who is assigned.
        var users = await ctx.Users.AsNoTracking()
            .OrderBy(u => u.Email)
            .Select(u => new UserSummary(u.Id, u.Email, u.DisplayName, u.Role, u.IsActive,
                ctx.LicenseAssignments.Any(l => l.UserId == u.Id),
                ctx.ConnectionAssignments.Count(ca => ca.UserId == u.Id),
                u.CreatedUtc, u.LastLoginUtc))
            .ToListAsync(ct);

        var assigned = await ctx.ConnectionAssignments
            .Where(ca => ca.ConnectionId == connectionId)
            .Select(ca => ca.UserId)
            .ToListAsync(ct);

        return new ConnectionUserAssignments(users, assigned);
    }

    public async Task<OperationResult> SaveConnectionUserAssignmentsAsync(Guid connectionId, IEnumerable<Guid> userIds,
        CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        var connectionExists = await ctx.Connections.AnyAsync(c => c.Id == connectionId, ct);
        if (!connectionExists) return OperationResult.Fail("Connection not found.");

        // Mirrors SaveUserAssignmentsAsync from the connection side: with users {X, Y} stored and
        // {Y, Z} desired, X is removed, Z is added and Y is untouched.
        var desired = userIds.Distinct().ToList();

        var existing = await ctx.ConnectionAssignments
            .Where(ca => ca.ConnectionId == connectionId)
            .ToListAsync(ct);

        var toRemove = existing.Where(ca => !desired.Contains(ca.UserId)).ToList();
        if (toRemove.Count > 0) ctx.ConnectionAssignments.RemoveRange(toRemove);

        var existingIds = existing.Select(ca => ca.UserId).ToHashSet();
        var toAdd = desired.Where(id => !existingIds.Contains(id));
        foreach (var id in toAdd)
            ctx.ConnectionAssignments.Add(new ConnectionAssignment
            {
                ConnectionId = connectionId,
                UserId = id,
                AssignedUtc = DateTime.UtcNow,
                CanEdit = false
            });

        await ctx.SaveChangesAsync(ct);
        return OperationResult.Ok();
    }

    public async Task<ConnectionCloneResult> CloneConnectionForUsersAsync(
        Guid connectionId,
        IEnumerable<Guid> userIds,
        ConnectionCloneOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Option validation may throw before any database work.
        options.Validate();

        // A null list is treated as empty, and duplicate ids count once.
        var userIdList = userIds?.Distinct().ToList() ?? [];
        if (userIdList.Count == 0)
            return new ConnectionCloneResult(false, 0, Array.Empty<CloneFailure>(), "Select at least one user.");

        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();

        var baseConnection = await ctx.Connections.FirstOrDefaultAsync(c => c.Id == connectionId, ct);
        if (baseConnection == null)
            return new ConnectionCloneResult(false, 0, Array.Empty<CloneFailure>(), "Base connection not found.");

        var users = await ctx.Users
            .Where(u => userIdList.Contains(u.Id))
            .ToListAsync(ct);

        // Ids with no user are dropped silently; the call fails only when none of them exist.
        if (users.Count == 0)
            return new ConnectionCloneResult(false, 0, Array.Empty<CloneFailure>(), "Selected users not found.");

        var failures = new List<CloneFailure>();
        var created = 0;
        var now = DateTime.UtcNow;

        // Each user is handled on its own: inactive users or an empty generated name add a failure
        // and the loop moves on.
        foreach (var user in users)
        {
            if (!user.IsActive)
            {
                failures.Add(new CloneFailure(user.Id, user.Email, user.DisplayName, "User is inactive."));
                continue;
            }

            var name = RenderTemplate(options.NameTemplate, baseConnection, user);
            if (string.IsNullOrWhiteSpace(name))
            {
                failures.Add(new CloneFailure(user.Id, user.Email, user.DisplayName, "Generated connection name is empty."));
                continue;
            }

            // Appends " (2)", " (3)" and so on until no stored or earlier clone in the same group
            // has that name.
            name = await EnsureUniqueConnectionNameAsync(ctx, name.Trim(), baseConnection.GroupId, ct);

            // The clone gets a username only, stored encrypted with an empty password; a blank
            // rendered username leaves it without stored credentials.
            var username = RenderTemplate(options.UsernameTemplate, baseConnection, user)?.Trim() ?? string.Empty;
            // A blank override keeps the base connection's domain.
            var domain = string.IsNullOrWhiteSpace(options.DomainOverride)
                ? baseConnection.Domain
                : options.DomainOverride!.Trim();

            var clone = new Connection
            {
                Id = Guid.NewGuid(),
                GroupId = baseConnection.GroupId,
                Name = name,
                Host = baseConnection.Host,
                Port = baseConnection.Port,
                Notes = options.CopyNotes ? baseConnection.Notes : null,
                Domain = domain,
                CreatedUtc = now,
                ModifiedUtc = now,
                CredentialRef = null,
                CredentialCiphertext = null,
                CredentialNonce = null,
                CredentialTag = null,
                CredentialKeyVersion = null,
                HasStoredCredentials = false
            };

            if (!string.IsNullOrWhiteSpace(username))
            {
                var encrypted = _protector.Encrypt(new PlainCredential(username, string.Empty));
                if (encrypted != null)
                {
                    clone.CredentialCiphertext = encrypted.Ciphertext;
                    clone.CredentialNonce = encrypted.Nonce;
                    clone.CredentialTag = encrypted.Tag;
                    clone.CredentialKeyVersion = encrypted.KeyVersion;
                    clone.HasStoredCredentials = true;
                }
            }

            await ctx.Connections.AddAsync(clone, ct);
            await ctx.ConnectionAssignments.AddAsync(new ConnectionAssignment
            {
                ConnectionId = clone.Id,
                UserId = user.Id,
                AssignedUtc = now,
                CanEdit = false
            }, ct);
            created++;
        }

        // Nothing is saved when no clone was made; the message tells whether every user failed or
        // none were processed.
        if (created == 0)
            return new ConnectionCloneResult(false, 0, failures,
                failures.Count > 0 ? "No connections were cloned." : "Unable to clone connections.");

        // All clones and their assignments are saved in a single call.
        await ctx.SaveChangesAsync(ct);
        return new ConnectionCloneResult(true, created, failures);
    }

    private SqlDbContext CreateContext()
    {
        return new SqlDbContext(_connectionString);
    }

    /// <summary>
    /// Every connection by name, with its group's name or "Ungrouped".
    /// </summary>
    private static async Task<List<ConnectionSummary>> ConnectionOptionsAsync(SqlDbContext ctx, CancellationToken ct)
    {
        return await ctx.Connections.AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => new ConnectionSummary(c.Id, c.Name,
                ctx.Groups.Where(g => g.Id == c.GroupId).Select(g => g.Name).FirstOrDefault() ?? "Ungrouped"))
            .ToListAsync(ct);
    }

    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        // Checked again after the gate so a caller that waited does not initialise a second time.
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
    /// Returns the oldest licence row, or creates and saves a "Default" row with TotalSeats 0; the
    /// save joins any transaction open on the caller's context.
    /// </summary>
    private static async Task<License> EnsureLicenseAsync(SqlDbContext ctx, CancellationToken ct)
    {
        var license = await ctx.Licenses.OrderBy(l => l.CreatedUtc).FirstOrDefaultAsync(ct);
        if (license != null) return license;

        license = new License { Name = "Default", TotalSeats = 0, CreatedUtc = DateTime.UtcNow };
        await ctx.Licenses.AddAsync(license, ct);
        await ctx.SaveChangesAsync(ct);
        return license;
    }

    /// <summary>
    /// Validation failures throw ArgumentException; ordering by time then id gives ties a fixed
    /// order, so pages do not overlap or skip events.
    /// </summary>
    private static IQueryable<AuditEvent> FilterAudit(SqlDbContext ctx, ApiAuditQuery query, DateTime snapshotUtc)
    {
        var error = AuditQueryPolicy.Validate(query);
        if (error != null) throw new ArgumentException(error, nameof(query));
        return AuditQueryPolicy.Filter(ctx.AuditEvents.AsNoTracking(), query, snapshotUtc)
            .OrderByDescending(e => e.CreatedUtc)
            .ThenByDescending(e => e.Id);
    }

    private static string NormalizeEmail(string? email)
    {
        return email?.Trim().ToLowerInvariant() ?? "";
    }

    private static async Task<string> EnsureUniqueConnectionNameAsync(
        SqlDbContext ctx,
        string name,
        Guid? groupId,
        CancellationToken ct)
    {
        var uniqueName = name;
        // The first name tried has no suffix; the next is " (2)". With "Web" and "Web (2)" taken
        // in the group, the result is "Web (3)".
        var suffix = 1;
        // Clones added earlier in the same batch are not saved yet, so the tracked rows count too.
        while (ctx.Connections.Local.Any(c => c.GroupId == groupId && c.Name == uniqueName)
               || await ctx.Connections.AnyAsync(c => c.GroupId == groupId && c.Name == uniqueName, ct))
        {
            suffix++;
            uniqueName = $"{name} ({suffix})";
        }

        return uniqueName;
    }

    private static string? RenderTemplate(string template, Connection baseConnection, User user)
    {
        return template
            .Replace("{ConnectionName}", EmptyIfWhiteSpace(baseConnection.Name), StringComparison.OrdinalIgnoreCase)
            .Replace("{UserEmail}", EmptyIfWhiteSpace(user.Email), StringComparison.OrdinalIgnoreCase)
            .Replace("{UserDisplayName}", EmptyIfWhiteSpace(user.DisplayName), StringComparison.OrdinalIgnoreCase)
            .Replace("{UserNamePart}", EmptyIfWhiteSpace(user.Email?.Split('@').FirstOrDefault()),
                StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Turns null, empty and whitespace-only values into an empty string for template replacement.
    /// </summary>
    internal static string EmptyIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value;
    }

    public bool SupportsSharedCredentials => true;

    public async Task<IReadOnlyList<SharedCredentialSummary>> GetSharedCredentialsAsync(
        CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        // Each summary carries how many connections link to that credential.
        return await ctx.SharedCredentials.AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => new SharedCredentialSummary(
                c.Id,
                c.Name,
                c.Domain,
                ctx.Connections.Count(x => x.SharedCredentialId == c.Id)))
            .ToListAsync(ct);
    }

    public async Task<SharedCredentialEdit?> LoadSharedCredentialAsync(
        Guid id,
        CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        var entity = await ctx.SharedCredentials.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return null;

        // A failed decrypt throws; only the username is returned, and the password field is always
        // empty.
        var credential = _protector.Decrypt(new EncryptedCredential(
            entity.CredentialCiphertext,
            entity.CredentialNonce,
            entity.CredentialTag,
            entity.CredentialKeyVersion)) ?? throw new InvalidOperationException(
            "Unable to decrypt the shared credential.");

        return new SharedCredentialEdit
        {
            Id = entity.Id,
            Name = entity.Name,
            Domain = entity.Domain,
            Username = credential.Username,
            Password = string.Empty,
            RowVersion = entity.RowVersion,
            UsedBy = await ctx.Connections.AsNoTracking()
                .Where(c => c.SharedCredentialId == id)
                .OrderBy(c => c.Name)
                .Select(c => new SharedCredentialUsage(c.Id, c.Name))
                .ToListAsync(ct)
        };
    }

    public async Task<SharedCredentialSaveResult> SaveSharedCredentialAsync(
        SharedCredentialEdit edit,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (string.IsNullOrWhiteSpace(edit.Name))
            return new SharedCredentialSaveResult(false, "Name is required.");
        if (string.IsNullOrWhiteSpace(edit.Username))
            return new SharedCredentialSaveResult(false, "Username is required.");
        // A password is required only when no id is given; an existing credential keeps its stored
        // password when the field is blank.
        if (edit.Id == Guid.Empty && string.IsNullOrEmpty(edit.Password))
            return new SharedCredentialSaveResult(false, "Password is required.");

        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        var entity = await ctx.SharedCredentials
            .FirstOrDefaultAsync(x => x.Id == edit.Id, ct);
        var isNew = entity is null;
        if (isNew)
            entity = new SharedCredential { Id = Guid.NewGuid() };

        entity!.Name = edit.Name.Trim();
        entity.Domain = string.IsNullOrWhiteSpace(edit.Domain) ? null : edit.Domain.Trim();

        // An existing credential cannot be saved without the version it was loaded with.
        if (!isNew && edit.RowVersion.Length == 0)
            return new SharedCredentialSaveResult(
                false,
                "Shared credential version was not supplied.");
        // A version that differs from the stored one means another save happened since the load.
        if (!isNew && !entity.RowVersion.AsSpan().SequenceEqual(edit.RowVersion))
            return new SharedCredentialSaveResult(
                false,
                "The shared credential was modified by another administrator. Reload and try again.");

        // The editor never receives the stored password, so a blank one keeps it.
        var password = !isNew && string.IsNullOrEmpty(edit.Password)
            ? _protector.Decrypt(new EncryptedCredential(entity.CredentialCiphertext, entity.CredentialNonce,
                entity.CredentialTag, entity.CredentialKeyVersion))?.Password ?? string.Empty
            : edit.Password;
        var encrypted = _protector.Encrypt(new PlainCredential(
            edit.Username.Trim(),
            password));
        if (encrypted is null)
            return new SharedCredentialSaveResult(false, "Username is required.");

        // All four encrypted fields are replaced together, even when only the name or domain
        // changed.
        entity.CredentialCiphertext = encrypted.Ciphertext;
        entity.CredentialNonce = encrypted.Nonce;
        entity.CredentialTag = encrypted.Tag;
        entity.CredentialKeyVersion = encrypted.KeyVersion;
        entity.ModifiedUtc = DateTime.UtcNow;

        if (isNew)
        {
            entity.CreatedUtc = entity.ModifiedUtc;
            await ctx.SharedCredentials.AddAsync(entity, ct);
        }

        try
        {
            await ctx.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            return new SharedCredentialSaveResult(
                false,
                "The shared credential was modified by another administrator. Reload and try again.");
        }

        // The id is returned so a new credential can be loaded again by the caller.
        return new SharedCredentialSaveResult(true, null, entity.Id);
    }

    /// <summary>
    /// Deleting requires the loaded row version and no linked connections.
    /// </summary>
    public async Task<OperationResult> DeleteSharedCredentialAsync(
        Guid id,
        byte[]? rowVersion,
        CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);
        await using var ctx = CreateContext();
        var entity = await ctx.SharedCredentials
            .SingleOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return OperationResult.Fail("Shared credential no longer exists.");
        // A missing or empty version is refused just like a mismatched one.
        if (rowVersion is not { Length: > 0 } ||
            !entity.RowVersion.AsSpan().SequenceEqual(rowVersion))
        {
            return OperationResult.Fail(
                "The shared credential was modified. Reload and try again.");
        }
        // Connections are checked first; the 547 handler below covers a link added between this
        // check and the save.
        if (await ctx.Connections.AnyAsync(c => c.SharedCredentialId == id, ct))
            return OperationResult.Fail(
                "This credential is used by connections. Remove their links before deleting it.");

        ctx.SharedCredentials.Remove(entity);
        try
        {
            await ctx.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            return OperationResult.Fail(
                "The shared credential was modified or deleted. Reload and try again.");
        }
        catch (DbUpdateException ex) when (
            ex.InnerException is SqlException { Number: 547 })
        {
            return OperationResult.Fail(
                "This credential is now used by a connection. Reload before deleting it.");
        }
        return OperationResult.Ok();
    }
}
