/*
 * Decides which license warning, if any, an administrator sees after signing in. GetAsync calls
 * the supplied loader only for administrators and passes the status to Create, which picks a
 * single notice by a fixed order of checks. Load failures and cancellation produce no notice
 * rather than an error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.Services;

public sealed record LicenseLoginNotice(string Title, string Message);

public static class LicenseLoginNoticePolicy
{
    public static LicenseLoginNotice? Create(ApiLicenseStatus status, DateTime nowUtc)
    {
        // Expiry is checked before validity, so a license past its date gets the expired notice
        // rather than the missing one. An expiry exactly equal to nowUtc counts as expired.
        if (status.ExpiresUtc is { } expires && expires <= nowUtc)
        {
            return new LicenseLoginNotice("License expired",
                $"Your server license expired on {expires:yyyy-MM-dd} (UTC). Renew it in Administration → Licenses.");
        }
        if (!status.IsValid)
            return new LicenseLoginNotice("License missing",
                "No valid server license is installed. Add a license in Administration → Licenses.");
        // Only a valid, unexpired license reaches this check: an expiry 10 days after nowUtc gives
        // this notice, and one 31 days after gives none.
        if (status.ExpiresUtc is { } nearExpiry && nearExpiry - nowUtc <= TimeSpan.FromDays(30))
        {
            return new LicenseLoginNotice("License expiring soon",
                $"Your server license expires on {nearExpiry:yyyy-MM-dd} (UTC). Renew it in Administration → Licenses.");
        }
        return null;
    }

    public static async Task<LicenseLoginNotice?> GetAsync(
        bool isAdmin,
        Func<CancellationToken, Task<ApiLicenseStatus>> load,
        DateTime nowUtc,
        CancellationToken ct)
    {
        if (!isAdmin) return null;
        try
        {
            var status = await load(ct);
            // If the token was cancelled while the load was running, no notice is produced even
            // when a status came back.
            return status is not null && !ct.IsCancellationRequested
                ? Create(status, nowUtc)
                : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            // Login has already succeeded; the administrator may log in while
            // the service is still completing startup or a license refresh.
            // Do not block access or publish service details in a notice.
            System.Diagnostics.Trace.TraceWarning(
                "Login license check failed ({0}).", ex.GetType().Name);
            return null;
        }
    }
}
