/*
 * Classifies SQL Server setup failures. IsTransient uses error numbers to decide whether a
 * SqlException is worth retrying, and Message turns one error number into user-facing text. The
 * text's leading code word (certificate, login, permissions or generic failure) lets callers tell
 * the cases apart.
 */
using Microsoft.Data.SqlClient;

namespace Cynovik.RemoteManager.Services;

public static class SqlSetupFailurePolicy
{
    /// <summary>
    /// Message puts this marker at the start of the untrusted-certificate text, so callers can
    /// detect that case by its prefix.
    /// </summary>
    public const string CertificateMarker = "SQL_SETUP_CERTIFICATE_UNTRUSTED";
    public static bool IsTransient(SqlException exception)
    {
        // Every error in the exception must have a transient number. For example, errors -2 and
        // 18456 give false because 18456 is not in the list.
        foreach (SqlError error in exception.Errors)
        {
            if (!IsTransientNumber(error.Number))
            {
                return false;
            }
        }

        // An exception with an empty error collection is treated as not transient.
        return exception.Errors.Count > 0;
    }

    public static bool IsTransientNumber(int number) =>
        number is -2 or 2 or 20 or 53 or 64 or 233 or 258 or
            10053 or 10054 or 10060 or 10061 or 10928 or 10929 or
            40197 or 40501 or 40613;

    public static string Message(int number) => number switch
    {
        -2146893019 => $"{CertificateMarker}: SQL Server was reached, but its TLS certificate authority is not trusted. To explicitly trust the SQL certificate without validation, select 'Trust a self-signed SQL certificate' in Configure Server. For production, configure a SQL certificate trusted by this API host. This is separate from the desktop-to-API HTTPS certificate.",
        -2146893022 => "SQL_SETUP_CERTIFICATE_NAME: The SQL certificate does not match the SQL host name. Use the matching SQL host name or configure a matching trusted SQL certificate.",
        -2146893016 => "SQL_SETUP_CERTIFICATE_EXPIRED: The SQL certificate is expired or not yet valid. Check the server clock and certificate validity.",
        18452 or 18456 or 18470 or 18487 or 18488 =>
            "SQL_SETUP_LOGIN: SQL Server rejected the migration administrator login. Check SQL authentication, the administrator username/password and account status.",
        15247 or 229 or 262 =>
            "SQL_SETUP_PERMISSIONS: The migration administrator does not have the required SQL permissions to create or update the database and provision the runtime login.",
        _ => $"SQL_SETUP_FAILED: Database setup failed (SQL error {number}). Review the protected migration log and correct the configuration before retrying."
    };
}
