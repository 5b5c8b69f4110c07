/*
 * Migrates the application database with an administrator SQL login, then creates or updates a
 * separate runtime login with a narrowed set of permissions and proves that this login works.
 * MigrateAndProvisionAsync validates its inputs, then runs migration, ProvisionRuntimeLoginAsync
 * and VerifyRuntimeAccessAsync in that order inside a retry loop, so every retry repeats all three
 * steps. Provisioning can be rerun: login and user creation are guarded by existence checks, and
 * every role removal first checks membership. The validators keep names and passwords within what
 * the dynamic SQL can quote.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

public static partial class ApiDatabaseProvisioner
{
    /// <summary>
    /// Throws InvalidOperationException for bad input, for a runtime-access failure, for a
    /// non-transient SqlException, or when the 30th attempt fails. Cancelling ct stops both the SQL
    /// work and the retry delay.
    /// </summary>
    public static async Task MigrateAndProvisionAsync(
        AppSettings settings,
        string adminUsername,
        string adminPassword,
        string applicationPassword,
        CancellationToken ct)
    {
        // The application name comes from settings and is trimmed, while adminUsername is checked
        // as passed, so surrounding spaces make it fail the pattern.
        var applicationUsername = settings.Storage.Sql.Username?.Trim() ?? string.Empty;
        ValidateSqlLogin(adminUsername, nameof(adminUsername));
        ValidateSqlLogin(applicationUsername, "Storage:Sql:Username");
        ValidateSqlPassword(adminPassword, nameof(adminPassword));
        ValidateSqlPassword(applicationPassword, "Storage:Sql:PasswordFile");
        // Case-insensitive, so "Admin" and "admin" count as the same login. Provisioning the admin
        // login as the runtime login would strip its server roles in the script below.
        if (applicationUsername.Equals(adminUsername, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The application SQL login must be different from the migration administrator login.");

        var adminConnectionString = SqlConnectionFactory.Build(settings.Storage.Sql, adminUsername, adminPassword);
        // The loop ends only by return or throw. Attempts 1 to 29 that hit a transient
        // SqlException wait 2 seconds and try again, so at most 29 waits (58 seconds of delay)
        // happen before a 30th failure is rethrown with a mapped message.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await SqlDatabaseInitializer.MigrateAsync(adminConnectionString, ct).ConfigureAwait(false);
                await ProvisionRuntimeLoginAsync(adminConnectionString, applicationUsername,
                    applicationPassword, ct).ConfigureAwait(false);
                // VerifyRuntimeAccessAsync rethrows its SqlExceptions as
                // InvalidOperationException, so a runtime-access failure escapes both catch
                // clauses and is never retried.
                await VerifyRuntimeAccessAsync(SqlConnectionFactory.Build(
                    settings.Storage.Sql, applicationUsername, applicationPassword), ct).ConfigureAwait(false);
                return;
            }
            catch (SqlException ex) when (attempt < 30 && SqlSetupFailurePolicy.IsTransient(ex))
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                throw new InvalidOperationException(SqlSetupFailurePolicy.Message(ex.Number), ex);
            }
        }
    }

    private static async Task ProvisionRuntimeLoginAsync(
        string adminConnectionString,
        string applicationUsername,
        string applicationPassword,
        CancellationToken ct)
    {
        await using var connection = new SqlConnection(adminConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        var builder = new SqlConnectionStringBuilder(adminConnectionString);
        // Makes the catalog named in the admin connection string the current database before the
        // script runs, because the script's user, role and permission statements apply to the
        // current database.
        await connection.ChangeDatabaseAsync(builder.InitialCatalog, ct).ConfigureAwait(false);
        // The whole script runs in one transaction; if anything fails before CommitAsync,
        // disposing the uncommitted transaction rolls it back.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Dynamic SQL is used because these DDL statements take names, not variables. QUOTENAME
        // brackets the login name and doubles quotes inside the password literal. A new login gets
        // CHECK_POLICY = ON, so its password must satisfy the server's password policy. The script
        // sets or resets the password, drops each fixed server role it checks, maps the database
        // user to the login, grants CONNECT, drops the elevated database roles, adds read and
        // write roles, and denies UPDATE and DELETE on the audit table.
        await using var command = new SqlCommand("""
            DECLARE @statement nvarchar(max);

            IF SUSER_ID(@loginName) IS NULL
                SET @statement = N'CREATE LOGIN ' + QUOTENAME(@loginName) +
                    N' WITH PASSWORD = ' + QUOTENAME(@loginPassword, '''') +
                    N', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;';
            ELSE
                SET @statement = N'ALTER LOGIN ' + QUOTENAME(@loginName) +
                    N' WITH PASSWORD = ' + QUOTENAME(@loginPassword, '''') + N';';
            EXEC sys.sp_executesql @statement;

            IF IS_SRVROLEMEMBER(N'sysadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [sysadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'securityadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [securityadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'serveradmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [serveradmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'setupadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [setupadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'processadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [processadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'diskadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [diskadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'dbcreator', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [dbcreator] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_SRVROLEMEMBER(N'bulkadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER SERVER ROLE [bulkadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;

            IF USER_ID(@loginName) IS NULL
            BEGIN
                SET @statement = N'CREATE USER ' + QUOTENAME(@loginName) +
                    N' FOR LOGIN ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END
            ELSE
            BEGIN
                -- Repair an existing database user after login recreation or database restore.
                SET @statement = N'ALTER USER ' + QUOTENAME(@loginName) +
                    N' WITH LOGIN = ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;

            SET @statement = N'GRANT CONNECT TO ' + QUOTENAME(@loginName) + N';';
            EXEC sys.sp_executesql @statement;

            IF IS_ROLEMEMBER(N'db_owner', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER ROLE [db_owner] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_ROLEMEMBER(N'db_ddladmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER ROLE [db_ddladmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_ROLEMEMBER(N'db_securityadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER ROLE [db_securityadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_ROLEMEMBER(N'db_accessadmin', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER ROLE [db_accessadmin] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;
            IF IS_ROLEMEMBER(N'db_backupoperator', @loginName) = 1
            BEGIN
                SET @statement = N'ALTER ROLE [db_backupoperator] DROP MEMBER ' + QUOTENAME(@loginName) + N';';
                EXEC sys.sp_executesql @statement;
            END;

            SET @statement = N'ALTER ROLE [db_datareader] ADD MEMBER ' + QUOTENAME(@loginName) + N';';
            EXEC sys.sp_executesql @statement;
            SET @statement = N'ALTER ROLE [db_datawriter] ADD MEMBER ' + QUOTENAME(@loginName) + N';';
            EXEC sys.sp_executesql @statement;

            -- The runtime may append audit records but must never rewrite or erase them.
            SET @statement = N'DENY UPDATE, DELETE ON OBJECT::[dbo].[AuditEvents] TO ' + QUOTENAME(@loginName) + N';';
            EXEC sys.sp_executesql @statement;
            """, connection, transaction);
        // The name and password reach the script only as parameter values and enter the statements
        // only through QUOTENAME.
        command.Parameters.AddWithValue("@loginName", applicationUsername);
        command.Parameters.AddWithValue("@loginPassword", applicationPassword);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects as the runtime login and checks what the script granted: an actual read of
    /// dbo.Groups, full read-write on dbo.Users, and insert without update or delete on
    /// dbo.AuditEvents. Any SqlException, including error 51000 from a permission mismatch, becomes
    /// the SQL_SETUP_RUNTIME_ACCESS message.
    /// </summary>
    private static async Task VerifyRuntimeAccessAsync(string connectionString, CancellationToken ct)
    {
        try
        {
            // Pooling is off so this open performs a fresh login with the new password instead of
            // possibly reusing a pooled connection.
            var builder = new SqlConnectionStringBuilder(connectionString) { Pooling = false };
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync(ct).ConfigureAwait(false);
            // HAS_PERMS_BY_NAME returns 1 when the current login holds a permission and 0 when it
            // does not. The two audit checks therefore pass only when UPDATE and DELETE are not in
            // effect.
            await using var command = new SqlCommand("""
                SELECT TOP (1) [Id] FROM [dbo].[Groups];
                IF HAS_PERMS_BY_NAME(N'dbo.Users', N'OBJECT', N'SELECT') <> 1
                    OR HAS_PERMS_BY_NAME(N'dbo.Users', N'OBJECT', N'INSERT') <> 1
                    OR HAS_PERMS_BY_NAME(N'dbo.Users', N'OBJECT', N'UPDATE') <> 1
                    OR HAS_PERMS_BY_NAME(N'dbo.Users', N'OBJECT', N'DELETE') <> 1
                    OR HAS_PERMS_BY_NAME(N'dbo.AuditEvents', N'OBJECT', N'INSERT') <> 1
                    OR HAS_PERMS_BY_NAME(N'dbo.AuditEvents', N'OBJECT', N'UPDATE') <> 0
                    OR HAS_PERMS_BY_NAME(N'dbo.AuditEvents', N'OBJECT', N'DELETE') <> 0
                    THROW 51000, 'Runtime database permissions do not match the required access policy.', 1;
                """, connection);
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            throw new InvalidOperationException(
                "SQL_SETUP_RUNTIME_ACCESS: Schema migration completed, but the API SQL login " +
                "could not access the configured database with the required permissions. " +
                "Check its database user mapping and CONNECT, db_datareader and db_datawriter permissions. " +
                $"Retry Configure Server after correcting access. SQL error {ex.Number}.", ex);
        }
    }

    /// <summary>
    /// Requires 1 to 128 characters, each a letter, digit, '.', '_' or '-'. For example,
    /// "app.user-1" passes, while "app user" and "" fail.
    /// </summary>
    public static void ValidateSqlLogin(string value, string settingName)
    {
        if (string.IsNullOrWhiteSpace(value) || !SqlLoginPattern().IsMatch(value))
            throw new InvalidOperationException(
                settingName + " must contain only letters, numbers, '.', '_', or '-' and be at most 128 characters.");
    }

    /// <summary>
    /// Only the length is checked, from 1 to 128. QUOTENAME returns NULL for input longer than 128
    /// characters, so this limit keeps the password quotable in the provisioning script.
    /// </summary>
    private static void ValidateSqlPassword(string value, string settingName)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 128)
            throw new InvalidOperationException(
                settingName + " must contain between 1 and 128 characters.");
    }

    /// <summary>
    /// Anchored at both ends, so the whole value must match, not just part of it.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex SqlLoginPattern();
}
