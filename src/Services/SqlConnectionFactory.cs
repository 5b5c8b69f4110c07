using System;
using Microsoft.Data.SqlClient;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Centralized SQL connection string builder.
/// Keeps authentication mode (SQL login vs Windows SSO) and timeouts consistent.
/// </summary>
public static class SqlConnectionFactory
{
    /// <summary>
    /// Build a connection string from the full application settings + the secret store.
    /// </summary>
    public static string Build(AppSettings s, ISecretStore secrets, int? overrideTimeoutSeconds = null)
    {
        var cfg = s.Storage.Sql;
        // ConnectTimeout takes the override when given, otherwise CommandTimeoutSeconds.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = cfg.Server,
            InitialCatalog = cfg.Database,
            Encrypt = cfg.Encrypt,
            TrustServerCertificate = cfg.TrustServerCertificate,
            MultipleActiveResultSets = true,
            MaxPoolSize = cfg.MaxPoolSize,
            ConnectTimeout = overrideTimeoutSeconds ?? cfg.CommandTimeoutSeconds
        };

        if (cfg.Auth == SqlAuth.WindowsSso)
        {
            // Integrated auth — connection uses the current Windows identity,
            // no password is stored and no SQL login is needed.
            builder.IntegratedSecurity = true;
            // Removed so a login left in settings is not mixed with integrated authentication.
            builder.Remove("UserID");
            builder.Remove("Password");
        }
        else
        {
            builder.IntegratedSecurity = false;
            if (!string.IsNullOrWhiteSpace(cfg.Username))
                builder.UserID = cfg.Username;

            var key = string.IsNullOrWhiteSpace(cfg.PasswordSecretKey)
                ? $"cred://sql/{cfg.Server?.Trim()}/{cfg.Database?.Trim()}"
                : cfg.PasswordSecretKey.Trim();

            // Only a non-empty stored password is used. Otherwise no password is placed in the
            // string.
            if (secrets.Get(key) is { Password: { Length: > 0 } pwd })
                builder.Password = pwd;
            else
                builder.Remove("Password");
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Minimal overload used by code that does not have the full settings bundle.
    /// </summary>
    public static string Build(SqlSettings cfg, string username, string password, int? overrideTimeoutSeconds = null)
    {
        // Always uses a SQL login with the given credentials and never reads the secret store.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = cfg.Server,
            InitialCatalog = cfg.Database,
            UserID = username,
            Password = password,
            Encrypt = cfg.Encrypt,
            TrustServerCertificate = cfg.TrustServerCertificate,
            MultipleActiveResultSets = true,
            MaxPoolSize = cfg.MaxPoolSize,
            ConnectTimeout = overrideTimeoutSeconds ?? cfg.CommandTimeoutSeconds
        };
        return builder.ConnectionString;
    }
}
