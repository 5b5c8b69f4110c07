/*
 * Stores groups and remote connections in SQL Server through EF Core, encrypting and decrypting
 * each connection's credentials with an optional protector. Every public method runs through
 * ExecuteAsync, which performs one-time database setup, creates a fresh SqlDbContext for that call
 * and converts EF Core and SQL Server failures into StorageException. Reads use no-tracking
 * queries. Upserts save and then reread the row so the caller gets the database's current
 * RowVersion. Deletes attach a stub carrying a row version, and credentials come either from a
 * shared credential record or from the connection's own ciphertext, nonce and tag columns.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.Storage;

/// <summary>SQL Server storage (EF Core).</summary>
public sealed class SqlStorageProvider : IStorageProvider, IAsyncDisposable
{
    /// <summary>
    /// Built once in the constructor; every context created by CreateContext reuses it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Null means credentials are neither encrypted on save nor decrypted in GetConnectionsAsync.
    /// Paths that reach RequireProtector throw instead.
    /// </summary>
    private readonly ICredentialProtector? _protector;
    /// <summary>
    /// Single-slot gate so only one caller at a time can run the schema setup in
    /// EnsureInitializedAsync.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    /// <summary>
    /// Set to true only inside the gate after setup succeeds. A failed setup leaves it false, so
    /// the next call retries.
    /// </summary>
    private bool _isInitialized;

    public SqlStorageProvider(AppSettings settings, ISecretStore secrets, ICredentialProtector? protector = null,
        int? overrideTimeoutSeconds = null)
    {
        // The optional timeout is passed straight to the factory, so it shapes every connection
        // this instance opens.
        _connectionString = SqlConnectionFactory.Build(settings, secrets, overrideTimeoutSeconds);
        _protector = protector;
    }

    public async Task PingAsync(CancellationToken ct)
    {
        await ExecuteAsync(async (ctx, token) =>
        {
            // Opening and closing the connection proves that the server is reachable and the login
            // works; no query is run.
            await ctx.Database.OpenConnectionAsync(token);
            await ctx.Database.CloseConnectionAsync();
            return true;
        }, ct);
    }

    public async Task InitAsync(CancellationToken ct)
    {
        await ExecuteAsync(async (ctx, token) =>
        {
            // Calls the context-based overload of the initializer. ExecuteAsync has already run
            // the connection-string overload on the first call.
            await SqlDatabaseInitializer.EnsureReadyAsync(ctx, token);
            return true;
        }, ct);
    }

    public async Task<IReadOnlyList<Group>> GetGroupsAsync(CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            return await ctx.Groups.AsNoTracking().OrderBy(g => g.Name).ToListAsync(token);
        }, ct);
    }

    public async Task<IReadOnlyList<Group>> GetVisibleGroupsAsync(Guid? assignmentUserId, CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            // Returns only groups that contain at least one connection. With no user id, any group
            // with connections qualifies. With a user id, at least one of its connections must be
            // assigned to that user.
            IQueryable<Group> baseQuery = ctx.Groups.AsNoTracking();
            baseQuery = baseQuery.Where(g =>
                ctx.Connections.Any(c => c.GroupId == g.Id &&
                    (!assignmentUserId.HasValue ||
                     ctx.ConnectionAssignments.Any(a => a.ConnectionId == c.Id && a.UserId == assignmentUserId.Value))));

            return await baseQuery.OrderBy(g => g.Name).ToListAsync(token);
        }, ct);
    }

    public async Task<Group> UpsertGroupAsync(Group g, CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            // Validation happens inside ExecuteAsync, so an invalid name still triggers first-time
            // database setup before the StorageException is thrown.
            string? nameError = ApiInputPolicy.ValidateGroupName(g.Name);
            if (nameError is not null)
            {
                throw new StorageException(nameError);
            }

            g.Name = g.Name.Trim();
            // The existence check decides between Update and Add. A caller-supplied Id that is not
            // in the table inserts a new row with that Id.
            bool exists = await ctx.Groups.AnyAsync(x => x.Id == g.Id, token);
            if (exists)
            {
                ctx.Groups.Update(g);
            }
            else
            {
                await ctx.Groups.AddAsync(g, token);
            }

            await ctx.SaveChangesAsync(token);
            // Rereads the row without tracking to pick up the RowVersion the server generated on
            // save. It is then copied onto the caller's object, which is returned.
            Group refreshed = await ctx.Groups.AsNoTracking().FirstAsync(x => x.Id == g.Id, token);
            g.RowVersion = refreshed.RowVersion;
            return g;
        }, ct);
    }

    public async Task DeleteGroupAsync(Guid id, byte[]? rowVersion, CancellationToken ct)
    {
        await ExecuteAsync(async (ctx, token) =>
        {
            // With no row version from the caller, the current one is loaded. The delete then
            // checks against the latest version rather than one the caller saw.
            if (rowVersion is null || rowVersion.Length == 0)
            {
                rowVersion = await ctx.Groups.AsNoTracking()
                    .Where(x => x.Id == id)
                    .Select(x => x.RowVersion)
                    .FirstOrDefaultAsync(token);
            }

            // A missing row yields no version, so deleting an unknown id returns quietly instead
            // of failing.
            if (rowVersion is null || rowVersion.Length == 0)
            {
                return;
            }

            Group stub = new() { Id = id, RowVersion = rowVersion };
            // EF Core compares the original value of a concurrency token when deleting. If the row
            // changed since this version, SaveChanges raises DbUpdateConcurrencyException, and
            // ExecuteAsync reports it as modified or deleted by another user.
            ctx.Entry(stub).Property(x => x.RowVersion).OriginalValue = rowVersion;
            ctx.Groups.Remove(stub);
            await ctx.SaveChangesAsync(token);
        }, ct);
    }

    public async Task<IReadOnlyList<Connection>> GetConnectionsAsync(Guid? groupId, CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            IQueryable<Connection> query = ctx.Connections.AsNoTracking();
            if (groupId.HasValue)
            {
                query = query.Where(c => c.GroupId == groupId.Value);
            }

            List<Connection> items = await query.OrderBy(c => c.Name).ToListAsync(token);
            // Decryption runs one connection at a time, and each shared credential costs its own
            // query. Without a protector, the entities come back with their stored encrypted
            // columns and flags untouched.
            if (_protector is not null)
            {
                foreach (Connection c in items)
                {
                    await PopulateCredentialsAsync(ctx, c, token);
                }
            }

            return items;
        }, ct);
    }

    public async Task<IReadOnlyList<Connection>> GetConnectionMetadataAsync(Guid? groupId, Guid? assignmentUserId, CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            IQueryable<Connection> query = ctx.Connections.AsNoTracking();
            if (groupId.HasValue)
            {
                Guid gid = groupId.Value;
                query = query.Where(c => c.GroupId == gid);
            }

            if (assignmentUserId.HasValue)
            {
                Guid userId = assignmentUserId.Value;
                query = query.Where(c =>
                    ctx.ConnectionAssignments.Any(a => a.UserId == userId && a.ConnectionId == c.Id));
            }

            // Projects in SQL so credential columns are never decrypted. Username and Password are
            // blanked, and HasStoredCredentials is computed from a shared credential id or all
            // three encrypted parts being non-null. This path works without a protector.
            return await query.OrderBy(c => c.Name)
                .Select(c => new Connection
                {
                    Id = c.Id,
                    SharedCredentialId = c.SharedCredentialId,
                    GroupId = c.GroupId,
                    Name = c.Name,
                    Host = c.Host,
                    Port = c.Port,
                    Domain = c.Domain,
                    Username = string.Empty,
                    Password = string.Empty,
                    Notes = c.Notes,
                    CreatedUtc = c.CreatedUtc,
                    ModifiedUtc = c.ModifiedUtc,
                    RowVersion = c.RowVersion,
                    HasStoredCredentials = c.SharedCredentialId != null
                        || (c.CredentialCiphertext != null && c.CredentialNonce != null && c.CredentialTag != null)
                })
                .ToListAsync(token);
        }, ct);
    }

    public async Task<Connection?> GetConnectionWithCredentialsAsync(Guid connectionId, Guid? assignmentUserId, CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            IQueryable<Connection> query = ctx.Connections.AsNoTracking().Where(c => c.Id == connectionId);
            if (assignmentUserId.HasValue)
            {
                Guid userId = assignmentUserId.Value;
                query = query.Where(c =>
                    ctx.ConnectionAssignments.Any(a => a.UserId == userId && a.ConnectionId == c.Id));
            }

            // Returns null both when the id is unknown and when the connection is not assigned to
            // the given user.
            Connection? c = await query.FirstOrDefaultAsync(token);
            if (c is not null)
            {
                await PopulateCredentialsAsync(ctx, c, token);
            }

            return c;
        }, ct);
    }

    public async Task<Connection> UpsertConnectionAsync(Connection c, CancellationToken ct)
    {
        return await ExecuteAsync(async (ctx, token) =>
        {
            Connection? entity = await ctx.Connections.FirstOrDefaultAsync(x => x.Id == c.Id, token);
            bool isNew = entity is null;
            if (entity is null)
            {
                // Guid.Empty is replaced with a new id. The caller learns it from the c.Id
                // assignment after the reread.
                entity = new Connection { Id = c.Id == Guid.Empty ? Guid.NewGuid() : c.Id };
                await ctx.Connections.AddAsync(entity, token);
            }

            // Checked after a new entity is added, but the exception fires before SaveChanges, and
            // the context is disposed, so nothing is written.
            if (c.SharedCredentialId.HasValue || entity.SharedCredentialId.HasValue)
            {
                throw new StorageException("Use the administration connection editor to change connections with shared credentials.");
            }

            entity.GroupId = c.GroupId;
            entity.Name = c.Name;
            entity.Host = c.Host;
            entity.Port = c.Port;
            entity.Notes = c.Notes;
            entity.Domain = c.Domain;
            entity.CredentialRef = c.CredentialRef;

            if (_protector is not null)
            {
                ICredentialProtector required = RequireProtector();
                // Whitespace-only usernames count as empty, but any non-empty password counts. For
                // example, Username "  " with Password "" is treated as no new credential.
                bool hasPlainCredential = !string.IsNullOrWhiteSpace(c.Username) || !string.IsNullOrEmpty(c.Password);
                if (hasPlainCredential)
                {
                    EncryptedCredential? encrypted = required.Encrypt(new PlainCredential(c.Username, c.Password));
                    if (encrypted is not null)
                    {
                        entity.CredentialCiphertext = encrypted.Ciphertext;
                        entity.CredentialNonce = encrypted.Nonce;
                        entity.CredentialTag = encrypted.Tag;
                        entity.CredentialKeyVersion = encrypted.KeyVersion;
                        entity.HasStoredCredentials = true;
                    }
                }
                else if (!hasPlainCredential && !c.HasStoredCredentials)
                {
                    entity.CredentialCiphertext = null;
                    entity.CredentialNonce = null;
                    entity.CredentialTag = null;
                    entity.CredentialKeyVersion = null;
                    entity.HasStoredCredentials = false;
                }
            }

            if (isNew)
            {
                entity.CreatedUtc = DateTime.UtcNow;
            }

            // CreatedUtc is set only on insert, while ModifiedUtc changes on every save.
            entity.ModifiedUtc = DateTime.UtcNow;
            await ctx.SaveChangesAsync(token);

            Connection fresh = await ctx.Connections.AsNoTracking().FirstAsync(x => x.Id == entity.Id, token);
            // Decrypts the saved row so the returned object carries plain credentials. A stored
            // ciphertext with no protector configured makes this throw.
            await PopulateCredentialsAsync(ctx, fresh, token);
            c.Id = fresh.Id;
            c.Username = fresh.Username;
            c.Password = fresh.Password;
            c.RowVersion = fresh.RowVersion;
            c.HasStoredCredentials = fresh.HasStoredCredentials;
            return c;
        }, ct);
    }

    public async Task DeleteConnectionAsync(Guid id, byte[]? rowVersion, CancellationToken ct)
    {
        await ExecuteAsync(async (ctx, token) =>
        {
            if (rowVersion is null || rowVersion.Length == 0)
            {
                rowVersion = await ctx.Connections.AsNoTracking()
                    .Where(x => x.Id == id)
                    .Select(x => x.RowVersion)
                    .FirstOrDefaultAsync(token);
            }

            if (rowVersion is null || rowVersion.Length == 0)
            {
                return;
            }

            Connection stub = new() { Id = id, RowVersion = rowVersion };
            ctx.Entry(stub).Property(x => x.RowVersion).OriginalValue = rowVersion;
            ctx.Connections.Remove(stub);
            await ctx.SaveChangesAsync(token);
        }, ct);
    }

    /// <summary>
    /// Contexts are created and disposed per call, so this method releases nothing.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private async Task<T> ExecuteAsync<T>(Func<SqlDbContext, CancellationToken, Task<T>> action, CancellationToken ct)
    {
        try
        {
            // Setup runs before the context is created, so the first call of any method pays for
            // it, and any later call retries it after a failure.
            await EnsureInitializedAsync(ct);
            // A new context per call keeps change tracking from leaking between operations; it is
            // disposed when the action finishes or throws.
            await using SqlDbContext ctx = CreateContext();
            return await action(ctx, ct);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            throw new StorageException("The record was modified or deleted by another user.", ex);
        }
        catch (DbUpdateException ex) when (ex.InnerException is SqlException sqlEx)
        {
            // Known SQL Server error numbers map to fixed messages. Any other number is reported
            // with its code and the server's own message.
            string message = sqlEx.Number switch
            {
                4060 => "Cannot open database. Check database name or permissions.",
                18456 => "Login failed. Verify SQL credentials.",
                53 or 11001 => "Cannot connect to SQL Server. Check server name and network.",
                2601 or 2627 => "A record with the same key already exists.",
                547 => "This item cannot be deleted because related data exists.",
                _ => $"SQL error {sqlEx.Number}: {sqlEx.Message}"
            };

            throw new StorageException(message, ex);
        }
        catch (Exception ex) when (ex is not StorageException and not OperationCanceledException)
        {
            throw new StorageException("Unexpected database error.", ex);
        }
    }

    private async Task ExecuteAsync(Func<SqlDbContext, CancellationToken, Task> action, CancellationToken ct)
    {
        // Adapts void actions to the generic overload, so both share the same setup and error
        // translation.
        await ExecuteAsync(async (ctx, token) =>
        {
            await action(ctx, token);
            return true;
        }, ct);
    }

    private async Task PopulateCredentialsAsync(SqlDbContext ctx, Connection c, CancellationToken ct)
    {
        // A shared credential takes precedence over per-connection ciphertext. It also overrides
        // Domain with the shared record's value.
        if (c.SharedCredentialId is Guid sharedId)
        {
            SharedCredential shared = await ctx.SharedCredentials.AsNoTracking()
                .SingleAsync(x => x.Id == sharedId, ct);
            // A failed shared decryption throws. A failed per-connection decryption below leaves
            // the entity's fields as they were.
            PlainCredential plain = RequireProtector().Decrypt(new EncryptedCredential(
                shared.CredentialCiphertext,
                shared.CredentialNonce,
                shared.CredentialTag,
                shared.CredentialKeyVersion))
                ?? throw new StorageException("Unable to decrypt the shared credential.");
            c.Username = plain.Username;
            c.Password = plain.Password;
            c.Domain = shared.Domain;
            c.HasStoredCredentials = true;
            return;
        }

        if (c.CredentialCiphertext is not null && c.CredentialCiphertext.Length > 0
            && c.CredentialNonce is not null && c.CredentialNonce.Length > 0
            && c.CredentialTag is not null && c.CredentialTag.Length > 0)
        {
            EncryptedCredential encrypted = new(
                c.CredentialCiphertext,
                c.CredentialNonce,
                c.CredentialTag,
                c.CredentialKeyVersion ?? 1);
            PlainCredential? plain = RequireProtector().Decrypt(encrypted);
            if (plain is not null)
            {
                c.Username = plain.Username;
                c.Password = plain.Password;
                c.HasStoredCredentials = true;
            }
        }
        else
        {
            c.HasStoredCredentials = false;
            // Without complete encrypted parts, the password is cleared, and the username is kept
            // or turned from null into an empty string.
            c.Username = c.Username ?? string.Empty;
            c.Password = string.Empty;
        }
    }

    private ICredentialProtector RequireProtector()
    {
        // Used wherever decryption or encryption cannot proceed without a key. The message names
        // the setting an operator must provide.
        return _protector ?? throw new StorageException(
            "Server encryption key is not configured. Set Storage.Sql.CredentialKey to a Base64-encoded key and restart.");
    }

    private SqlDbContext CreateContext() => new(_connectionString);

    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        // Fast path without the gate once setup has succeeded.
        if (_isInitialized)
        {
            return;
        }

        await _initGate.WaitAsync(ct);
        try
        {
            // Rechecked under the gate because another caller may have finished setup while this
            // one was waiting.
            if (_isInitialized)
            {
                return;
            }

            await SqlDatabaseInitializer.EnsureReadyAsync(_connectionString, ct);
            _isInitialized = true;
        }
        finally
        {
            // Released in finally so a failed or cancelled setup never leaves the gate held.
            _initGate.Release();
        }
    }
}
