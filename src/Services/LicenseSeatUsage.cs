/*
 * Counts occupied license seats with two queries whose results are added: active administrators,
 * plus assignments whose user has the Standard role. Two active admins and three Standard
 * assignments give 5, while an admin's assignment or an inactive admin adds nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

public static class LicenseSeatUsage
{
    public static async Task<int> CountAsync(SqlDbContext ctx, CancellationToken ct)
        => await ctx.Users.CountAsync(u => u.Role == UserRole.Admin && u.IsActive, ct)
            + await ctx.LicenseAssignments
                .Join(ctx.Users, assignment => assignment.UserId, user => user.Id,
                    (assignment, user) => new { assignment, user })
                .CountAsync(x => x.user.Role == UserRole.Standard, ct);
}
