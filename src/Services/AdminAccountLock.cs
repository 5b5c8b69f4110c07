/*
 * Serializes administrator-account changes with a SQL Server application lock on one fixed
 * resource, held by the current transaction until it commits or rolls back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

public static class AdminAccountLock
{
    private const string AcquireSql = """
DECLARE @result int;
EXEC @result = sys.sp_getapplock
    @Resource = N'CynovikRemoteManager:AdminAccounts',
    @LockMode = 'Exclusive',
    @LockOwner = 'Transaction',
    @LockTimeout = 15000;
IF @result < 0
    THROW 51002, 'Unable to acquire the administrator account lock.', 1;
""";

    /// <summary>
    /// Needs an open transaction on context, because the lock is owned by the transaction; waiting
    /// longer than 15 seconds, or any other negative result from sp_getapplock, raises SQL error
    /// 51002.
    /// </summary>
    public static Task AcquireAsync(SqlDbContext context, CancellationToken ct)
    {
        return context.Database.ExecuteSqlRawAsync(AcquireSql, ct);
    }
}
