using Microsoft.EntityFrameworkCore;

namespace Cynovik.RemoteManager.Storage;

/// <summary>
/// Upgrades the SQL Server schema through EF Core migrations and checks that the database is ready.
/// </summary>
internal static class SqlDatabaseInitializer
{
    /// <summary>
    /// Applies pending migrations only. Readiness is checked separately.
    /// </summary>
    public static async Task MigrateAsync(string connectionString, CancellationToken ct)
    {
        await using var ctx = new SqlDbContext(connectionString);
        await ctx.Database.MigrateAsync(ct);
    }

    public static async Task EnsureReadyAsync(string connectionString, CancellationToken ct)
    {
        // This overload creates its own context and disposes it.
        await using var ctx = new SqlDbContext(connectionString);
        await EnsureReadyAsync(ctx, ct);
    }

    public static async Task EnsureReadyAsync(SqlDbContext ctx, CancellationToken ct)
    {
        // Fail closed: a stopped SQL instance must not look like a successful empty catalogue.
        if (!await ctx.Database.CanConnectAsync(ct))
            throw new InvalidOperationException("The application database is unavailable.");

        // Migrations are not run here. If a table required by the EF model is missing, refuse readiness.
        try
        {
            // Any query on Groups fails if the table is missing. The result is discarded, so an
            // empty table still counts as ready.
            _ = await ctx.Groups.AsNoTracking().AnyAsync(ct);
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception for diagnosis.
            throw new InvalidOperationException(
                "The application database schema is not ready. Run the migration job before starting the API.", ex);
        }
    }
}
