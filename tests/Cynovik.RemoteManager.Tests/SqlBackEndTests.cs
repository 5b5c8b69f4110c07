/*
 * Tests the SQL Server back-end's rules that need no live server: the EF Core model and its
 * migration, sealing shared credentials and authenticator secrets under a master key, loading and
 * caching that key, building connection strings from the secret store, naming setup failures by
 * their error number, and refusing licence documents. The two helpers give each test its own
 * settings: Settings edits only the Storage.Sql section, and Key wraps a generated inline key in a
 * provider that the protectors read.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Tests;

/// <summary>
/// The SQL Server back-end's own rules. No SQL Server runs here, so only what needs no database is
/// exercised.
/// </summary>
public class SqlBackEndTests
{
    /// <summary>
    /// Starts from default AppSettings and lets the caller change only the Storage.Sql section, so
    /// every other setting keeps its default.
    /// </summary>
    private static AppSettings Settings(Action<SqlSettings> set)
    {
        var settings = new AppSettings();
        set(settings.Storage.Sql);
        return settings;
    }

    /// <summary>
    /// Builds a 32-byte key with every byte equal to fill, Base64-encoded as the inline key. Key()
    /// and Key(8) give two different keys, so a value sealed under one can be checked against the
    /// other.
    /// </summary>
    private static SqlMasterKeyProvider Key(byte fill = 7)
        => new(Settings(s => s.CredentialKey = Convert.ToBase64String(Enumerable.Repeat(fill, 32).ToArray())));

    [Fact]
    public void InitialMigrationMatchesTheModelWithRowVersionsAndNoPlainPassword()
    {
        // Only model and migration metadata is read here, so the connection string needs no server
        // behind it.
        using var ctx = new SqlDbContext("Database=CynovikRemoteManager");

        Assert.Contains(ctx.Database.GetMigrations(), m => m.EndsWith("_InitialCreate"));
        // This is false only while the migration snapshot matches the current model, so a model
        // change without a new migration fails here.
        Assert.False(ctx.Database.HasPendingModelChanges());
        // Each of the three entity types must carry RowVersion as a concurrency token, so EF Core
        // detects conflicting updates to the same row.
        foreach (var type in new[] { typeof(Connection), typeof(Group), typeof(SharedCredential) })
            Assert.True(ctx.Model.FindEntityType(type)!.FindProperty("RowVersion")!.IsConcurrencyToken);
        // Connection.Password has no mapped property, so no column holds the plain password.
        Assert.Null(ctx.Model.FindEntityType(typeof(Connection))!.FindProperty(nameof(Connection.Password)));
    }

    [Fact]
    public void CredentialProtectorRoundTripsOnlyUnderItsKey()
    {
        var protector = new AesCredentialProtector(Key());
        // The user name is padded with spaces; the round trip below shows it comes back trimmed as
        // "alice" while the password is unchanged.
        var stored = protector.Encrypt(new PlainCredential("  alice ", "p@ss"))!;

        Assert.Equal(1, stored.KeyVersion);
        Assert.Equal(new PlainCredential("alice", "p@ss"), protector.Decrypt(stored));
        // A value sealed under Key() is refused under Key(8) with an exception. An emptied tag is
        // refused the same way, but an emptied ciphertext reads as no credential (null).
        Assert.Throws<InvalidOperationException>(() => new AesCredentialProtector(Key(8)).Decrypt(stored));
        Assert.Throws<InvalidOperationException>(() => protector.Decrypt(stored with { Tag = [] }));
        Assert.Null(protector.Decrypt(stored with { Ciphertext = [] }));
    }

    [Fact]
    public void TotpSecretIsBoundToItsUserAndKeepsTheLastAcceptedStep()
    {
        var protector = new TotpSecretProtector(Key());
        var user = Guid.NewGuid();
        // Seals the padded secret for one user id together with 42 as the last accepted step.
        var stored = protector.Protect(user, " JBFHX9CSUMMI2IFV ", 42);

        // The prefix marks a sealed value; the last assertion shows that a value without it is
        // read as a legacy secret.
        Assert.StartsWith("totp:v1:", stored);
        Assert.Equal(new TotpSecretState("JBFHX9CSUMMI2IFV", 42), protector.Unprotect(user, stored));
        // The same stored string is refused for any other user id, because the seal is bound to
        // the user it was made for.
        Assert.Throws<InvalidOperationException>(() => protector.Unprotect(Guid.NewGuid(), stored));
        Assert.Throws<InvalidOperationException>(() => new TotpSecretProtector(Key(8)).Unprotect(user, stored));
        // A string with the right prefix but 28 bytes that were never sealed is refused rather
        // than read.
        Assert.Throws<InvalidOperationException>(() => protector.Unprotect(user, "totp:v1:" + Convert.ToBase64String(new byte[28])));
        // A secret stored before protection existed is read as it is and flagged for sealing.
        Assert.Equal(new TotpSecretState("LEGACY", null, true), protector.Unprotect(user, " LEGACY "));
    }

    /// <summary>
    /// In each row, file null means no key file is configured, "" means a key file holding only a
    /// space, and "missing" means a path inside a fresh folder where no file was written.
    /// </summary>
    [Theory]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAA=", null, "16, 24, or 32 bytes")]
    [InlineData("not base64", null, "not valid Base64")]
    [InlineData("", null, "No server encryption key")]
    [InlineData("", "", "key file is empty")]
    [InlineData("", "missing", "key file not found")]
    public void KeyProviderRefusesAKeyAesCannotUse(string inline, string? file, string error)
    {
        // In the "missing" case the path is combined but never written, so the file is absent.
        var path = file is null ? "" : Path.Combine(TestProfile.Fresh(), "sql.key");
        if (file == "") File.WriteAllText(path, " ");
        var provider = new SqlMasterKeyProvider(Settings(s => { s.CredentialKey = inline; s.CredentialKeyFile = path; }));

        // The constructor runs outside Assert.Throws, so a bad key must surface only when GetKey
        // is called.
        Assert.Contains(error, Assert.Throws<InvalidOperationException>(() => { provider.GetKey(); }).Message);
    }

    [Fact]
    public void KeyFileWinsOverTheInlineKeyAndIsReadAgainOnlyAfterClearCache()
    {
        var path = Path.Combine(TestProfile.Fresh(), "sql.key");
        // The key file holds 16 bytes while the inline key below holds 32, so a length of 16 shows
        // that the file was used.
        File.WriteAllText(path, Convert.ToBase64String(new byte[16]));
        var provider = new SqlMasterKeyProvider(Settings(s =>
        {
            s.CredentialKeyFile = path;
            s.CredentialKey = Convert.ToBase64String(new byte[32]);
        }));

        Assert.Equal(16, provider.GetKey().Length);
        // The file is rewritten with a 24-byte key, but GetKey still returns the 16 bytes read
        // first, because the provider caches the key.
        File.WriteAllText(path, Convert.ToBase64String(new byte[24]));
        Assert.Equal(16, provider.GetKey().Length);
        provider.ClearCache();
        // After ClearCache the file is read again, so the new 24-byte key appears.
        Assert.Equal(24, provider.GetKey().Length);
    }

    [Fact]
    public void SqlLoginTakesItsPasswordFromTheSecretStoreAndWindowsSsoTakesNone()
    {
        // A fresh profile keeps the saved secrets out of every other test's store.
        TestProfile.Fresh();
        var secrets = SecretStoreFactory.Create();
        secrets.Save("cred://sql/sql.test/Fleet", "", "s3cret");
        secrets.Save("cred://sql/custom", "", "other");
        var settings = Settings(s => { s.Server = "sql.test"; s.Database = "Fleet"; s.Username = "app"; });

        var login = new SqlConnectionStringBuilder(SqlConnectionFactory.Build(settings, secrets));
        // When no timeout is passed the builder uses 30; the custom case below passes 5.
        Assert.Equal(("app", "s3cret", false, 30), (login.UserID, login.Password, login.IntegratedSecurity, login.ConnectTimeout));

        // An explicit PasswordSecretKey replaces the key derived from server and database, so
        // "other" is used.
        settings.Storage.Sql.PasswordSecretKey = "cred://sql/custom";
        var custom = new SqlConnectionStringBuilder(SqlConnectionFactory.Build(settings, secrets, 5));
        Assert.Equal(("other", 5), (custom.Password, custom.ConnectTimeout));

        // Under WindowsSso the builder sets integrated security and leaves the user ID and
        // password empty, even though Username and saved secrets are still present.
        settings.Storage.Sql.Auth = SqlAuth.WindowsSso;
        var sso = new SqlConnectionStringBuilder(SqlConnectionFactory.Build(settings, secrets));
        Assert.Equal((true, "", ""), (sso.IntegratedSecurity, sso.UserID, sso.Password));
    }

    [Theory]
    [InlineData(-2, true, "SQL_SETUP_FAILED: Database setup failed (SQL error -2)")]
    [InlineData(18456, false, "SQL_SETUP_LOGIN:")]
    [InlineData(229, false, "SQL_SETUP_PERMISSIONS:")]
    [InlineData(-2146893019, false, SqlSetupFailurePolicy.CertificateMarker + ":")]
    [InlineData(4060, false, "SQL_SETUP_FAILED: Database setup failed (SQL error 4060)")]
    public void SetupFailuresAreRetriedOnlyWhenTransientAndNamedByTheirCode(int number, bool transient, string message)
    {
        // Of these rows only -2 counts as transient. Both -2 and 4060 fall through to the generic
        // SQL_SETUP_FAILED text with the number inside it, while 18456, 229 and the certificate
        // code get prefixes of their own.
        Assert.Equal(transient, SqlSetupFailurePolicy.IsTransientNumber(number));
        Assert.StartsWith(message, SqlSetupFailurePolicy.Message(number));
    }

    /// <summary>
    /// The vendor's public key is not in this repository, so a well-formed licence reaches the
    /// signature check and is refused there; altered documents are refused by the checks before it.
    /// </summary>
    [Theory]
    [InlineData("RSA-SHA256", "1.0", 5, "2030-01-01T00:00:00Z", "AAAA", "Embedded public key")]
    [InlineData("RSA-SHA1", "1.0", 5, "2030-01-01T00:00:00Z", "AAAA", "Unsupported license algorithm")]
    [InlineData("RSA-SHA256", "2.0", 5, "2030-01-01T00:00:00Z", "AAAA", "Unsupported license format")]
    [InlineData("RSA-SHA256", "1.0", -1, "2030-01-01T00:00:00Z", "AAAA", "License seat count is invalid.")]
    [InlineData("RSA-SHA256", "1.0", 5, null, "AAAA", "License expiration is required.")]
    [InlineData("RSA-SHA256", "1.0", 5, "2030-01-01T00:00:00Z", "not base64!", "License signature is not valid Base64.")]
    public async Task LicenceIsRefusedWithoutTheVendorKeyOrWhenAltered(
        string algorithm, string format, int seats, string? expires, string signature, string error)
    {
        TestProfile.Fresh();
        var authority = new SqlLicenseAuthority(new AppSettings(), SecretStoreFactory.Create());
        // Serializes an anonymous object into the licence document shape, with one field per row
        // altered.
        var json = JsonSerializer.Serialize(new
        {
            payload = new { customerId = "C42", plan = "Team", maxSeats = seats, expiresUtc = expires },
            signature,
            algorithm,
            formatVersion = format
        });

        string refusal;
        // A refusal can arrive either as an InvalidOperationException from reading or verifying,
        // or as a failed result with an Error. Both end in refusal, so each row compares only the
        // message prefix, whichever step refused it.
        try
        {
            var document = await SqlLicenseAuthority.SignedLicenseDocument.ReadAsync(
                new MemoryStream(Encoding.UTF8.GetBytes(json)), CancellationToken.None);
            // VerifyPayload checks the signature over the canonical payload JSON that ReadAsync
            // produced, not over the raw input text.
            var result = authority.VerifyPayload(document.PayloadCanonicalJson, document.Signature);
            Assert.False(result.Success);
            refusal = result.Error!;
        }
        catch (InvalidOperationException ex)
        {
            refusal = ex.Message;
        }
        Assert.StartsWith(error, refusal);
    }
}
