using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Serializes seat-consuming license changes. The lock is transaction-scoped and
/// therefore released when SQL Server commits or rolls back.
/// </summary>
public static class LicenseSeatLock
{
    /// <summary>
    /// sp_getapplock returns a negative code on timeout, cancellation or deadlock. THROW turns that
    /// into an error, so a caller never continues without the lock. It waits at most 15 seconds.
    /// </summary>
    private const string AcquireSql = """
        DECLARE @result int;
        EXEC @result = sys.sp_getapplock
            @Resource = N'CynovikRemoteManager:LicenseSeats',
            @LockMode = 'Exclusive',
            @LockOwner = 'Transaction',
            @LockTimeout = 15000;
        IF @result < 0
            THROW 51001, 'Unable to acquire the license seat assignment lock.', 1;
        """;

    /// <summary>
    /// Must run inside an open transaction, because the transaction owns the lock.
    /// </summary>
    public static Task AcquireAsync(SqlDbContext context, CancellationToken ct)
        => context.Database.ExecuteSqlRawAsync(AcquireSql, ct);
}
