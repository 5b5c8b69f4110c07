/*
 * Keeps the product's license state in a SQL database and checks it against an RSA public key
 * embedded in the assembly. ImportAsync reads a size-capped license file and parses it into a
 * signed document. It then verifies the signature over a canonical re-serialization of the
 * payload, checks seat and date limits, and writes the result into the oldest license row inside a
 * serializable transaction. RefreshAsync re-verifies the payload and signature stored in that same
 * row and recomputes the status. Both paths run the one-time database initialization first and
 * replace the shared _current field, which Current returns without touching the database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Storage;

namespace Cynovik.RemoteManager.Services;

public sealed class SqlLicenseAuthority : ILicenseAuthority
{
    /// <summary>
    /// Built once in the constructor; every operation opens its own SqlDbContext with it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Called once per VerifyPayload, and the returned key is disposed after that check; the
    /// internal constructor lets a different key source be supplied.
    /// </summary>
    private readonly Func<RSA> _publicKeyFactory;
    /// <summary>
    /// Lets only one caller at a time run database initialization.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    /// <summary>
    /// Serializes imports within this instance; races with seat checkout across connections are
    /// handled by the transaction and seat lock in ImportAsync.
    /// </summary>
    private readonly SemaphoreSlim _importGate = new(1, 1);
    /// <summary>
    /// Set only after EnsureReadyAsync completes, so a failed initialization leaves it false and
    /// the next call retries.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Starts as Unlicensed until a refresh or import runs, and is replaced with a new status
    /// object rather than mutated.
    /// </summary>
    private LicenseStatus _current = LicenseStatus.Unlicensed();

    public SqlLicenseAuthority(AppSettings settings, ISecretStore secrets)
        : this(settings, secrets, LicensePublicKeyProvider.CreateRsa)
    {
    }

    internal SqlLicenseAuthority(AppSettings settings, ISecretStore secrets, Func<RSA> publicKeyFactory)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        if (secrets == null)
            throw new ArgumentNullException(nameof(secrets));

        _publicKeyFactory = publicKeyFactory ?? throw new ArgumentNullException(nameof(publicKeyFactory));

        // Only the resulting connection string is kept; settings and secrets are not stored.
        _connectionString = SqlConnectionFactory.Build(settings, secrets);
    }

    public LicenseStatus Current => _current;

    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync(ct);

        await using var ctx = new SqlDbContext(_connectionString);
        // On an empty table this inserts and saves a "Default" row marked "Unlicensed", so a
        // database always ends with at least one license row.
        var license = await EnsureLicenseAsync(ctx, ct);

        if (string.IsNullOrWhiteSpace(license.PayloadJson) || string.IsNullOrWhiteSpace(license.Signature))
        {
            _current = LicenseStatus.Unlicensed("License not installed.");
            return _current;
        }

        var verification = VerifyPayload(license.PayloadJson!, license.Signature!);
        if (!verification.Success)
        {
            _current = LicenseStatus.Unlicensed(verification.Error ?? "Invalid license.");
            return _current;
        }

        var payload = verification.Payload!;
        // The row is rewritten from the verified payload and its PayloadJson is replaced by the
        // canonical form, so stored JSON with other spacing or casing is normalized. The save
        // happens before the expiry check, so a genuine but expired license still updates the row.
        UpdateLicenseEntity(license, payload);
        license.Source = "SignedPayload";
        license.LastVerifiedUtc = DateTime.UtcNow;
        license.PayloadHash = verification.PayloadHash;
        license.PayloadJson = verification.PayloadCanonicalJson;
        await ctx.SaveChangesAsync(ct);

        // Verification requires ExpiresUtc, so this compares it with the current UTC time; an
        // expiry exactly equal to now counts as expired.
        if (payload.ExpiresUtc is { } expires && expires <= DateTime.UtcNow)
        {
            _current = LicenseStatus.Expired(payload.MaxSeats, payload.CustomerId, payload.Plan, payload.IssuedUtc, payload.ExpiresUtc, payload.Notes);
            return _current;
        }

        _current = LicenseStatus.Valid(
            payload.MaxSeats,
            payload.CustomerId,
            payload.Plan,
            payload.IssuedUtc,
            payload.ExpiresUtc,
            payload.Notes);
        return _current;
    }

    public async Task<LicenseOperationResult> ImportAsync(Stream licenseStream, CancellationToken ct)
    {
        if (licenseStream == null)
            throw new ArgumentNullException(nameof(licenseStream));

        await EnsureInitializedAsync(ct);

        await _importGate.WaitAsync(ct);
        try
        {
            SignedLicenseDocument document;
            try
            {
                // Caps the file at 16384 bytes; a larger stream throws InvalidDataException, which
                // is reported as "too large".
                var bytes = await ReadBoundedAsync(licenseStream, 16384, ct);
                await using var documentStream = new MemoryStream(
                    bytes,
                    writable: false);
                // ReadAsync throws JsonException for bad syntax and InvalidOperationException for
                // an empty document, an unsupported algorithm or format, or a missing payload or
                // signature.
                document = await SignedLicenseDocument.ReadAsync(
                    documentStream,
                    ct);
            }
            catch (InvalidDataException)
            {
                return LicenseOperationResult.Fail("License file is too large.");
            }
            catch (JsonException)
            {
                return LicenseOperationResult.Fail("License document is malformed.");
            }
            catch (InvalidOperationException)
            {
                return LicenseOperationResult.Fail("License document is invalid or unsupported.");
            }

            // The signature is checked against the canonical re-serialization of the parsed
            // payload, not the raw file bytes. Reformatting the file is therefore harmless, but
            // changing any value breaks verification.
            var verification = VerifyPayload(document.PayloadCanonicalJson, document.Signature);
            if (!verification.Success)
                return LicenseOperationResult.Fail(verification.Error ?? "Invalid license file.");

            var payload = verification.Payload!;
            // Import applies stricter rules than refresh: field lengths, an expiry in the future,
            // and an issue date no later than the expiry.
            var payloadError = ValidatePayloadForImport(payload);
            if (payloadError != null)
                return LicenseOperationResult.Fail(payloadError);

            await using var ctx = new SqlDbContext(_connectionString);
            // Serialize import seat validation against seat checkout. Without
            // this, a concurrent checkout can slot in between the CountAsync
            // below and our commit, persisting a seat count below the
            // assigned seat count in violation of the new license's MaxSeats.
            // SERIALIZABLE also prevents phantom inserts during the COUNT.
            await using var transaction = await ctx.Database
                .BeginTransactionAsync(IsolationLevel.Serializable, ct);
            await LicenseSeatLock.AcquireAsync(ctx, ct);
            var assignedSeats = await LicenseSeatUsage.CountAsync(ctx, ct);
            // A MaxSeats of 0 skips the check. With 5 seats assigned, MaxSeats 4 fails and
            // MaxSeats 5 passes. Returning here disposes the transaction uncommitted, so nothing
            // is written.
            if (payload.MaxSeats > 0 && assignedSeats > payload.MaxSeats)
                return LicenseOperationResult.Fail("License seat count is below the number of assigned seats.");

            var license = await EnsureLicenseAsync(ctx, ct);
            license.PayloadJson = verification.PayloadCanonicalJson;
            license.Signature = document.Signature;
            license.TotalSeats = payload.MaxSeats;
            license.CustomerId = payload.CustomerId;
            license.Plan = payload.Plan;
            license.ExpiresUtc = payload.ExpiresUtc;
            license.IssuedUtc = payload.IssuedUtc;
            license.Notes = payload.Notes;
            license.LastVerifiedUtc = DateTime.UtcNow;
            license.PayloadHash = verification.PayloadHash;
            license.Source = "SignedPayload";
            // Plan "Pro" with customer "C1" gives "Pro (C1)"; a null plan gives "License (C1)".
            license.Name = (payload.Plan ?? "License") + " (" + payload.CustomerId + ")";
            await ctx.SaveChangesAsync(ct);
            // _current is updated only after the commit succeeds, so a failed save or commit
            // leaves the cached status as it was.
            await transaction.CommitAsync(ct);

            // Import always yields Valid, because ValidatePayloadForImport has already rejected
            // expired payloads.
            _current = LicenseStatus.Valid(
                payload.MaxSeats,
                payload.CustomerId,
                payload.Plan,
                payload.IssuedUtc,
                payload.ExpiresUtc,
                payload.Notes);

            return LicenseOperationResult.Ok(_current);
        }
        finally
        {
            // Released in finally so a failed or cancelled import does not block later imports.
            _importGate.Release();
        }
    }

    /// <summary>
    /// Returns the message for the first rule that fails, or null if all pass. CustomerId is
    /// non-null here because VerifyPayload rejected blank values.
    /// </summary>
    private static string? ValidatePayloadForImport(LicensePayload payload)
    {
        if (payload.CustomerId.Length > 200)
            return "License customer identifier is too long.";

        if (payload.Plan?.Length > 200)
            return "License plan is too long.";

        if (payload.Notes?.Length > 4000)
            return "License notes are too long.";

        // A missing expiry is reported as expired. The pattern also binds expiresUtc for the
        // issue-date check below.
        if (payload.ExpiresUtc is not { } expiresUtc || expiresUtc <= DateTime.UtcNow)
            return "License is expired.";

        if (payload.IssuedUtc is { } issuedUtc && issuedUtc > expiresUtc)
            return "License issue date is invalid.";

        return null;
    }

    /// <summary>
    /// Copies the stream in 4096-byte chunks and throws before writing a chunk that would pass
    /// maxBytes. With a cap of 16384, exactly 16384 bytes followed by a zero-byte read succeeds,
    /// while 16000 buffered plus 500 read gives 16500 and throws. The caller's stream is not
    /// disposed.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        Stream stream,
        int maxBytes,
        CancellationToken ct)
    {
        using var output = new MemoryStream(Math.Min(maxBytes, 4096));
        var buffer = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
            if (read == 0)
                return output.ToArray();

            if (output.Length + read > maxBytes)
            {
                throw new InvalidDataException(
                    "License document exceeds the permitted size.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    /// <summary>
    /// Double-checked: the unsynchronized first test skips the semaphore once initialized, and the
    /// second test stops a waiting caller from running initialization again.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        if (_isInitialized)
            return;

        await _initGate.WaitAsync(ct);
        try
        {
            if (_isInitialized)
                return;

            await SqlDatabaseInitializer.EnsureReadyAsync(_connectionString, ct);
            _isInitialized = true;
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>
    /// Treats the earliest-created row as the license; any other rows are ignored.
    /// </summary>
    private static async Task<License> EnsureLicenseAsync(SqlDbContext ctx, CancellationToken ct)
    {
        var license = await ctx.Licenses.OrderBy(l => l.CreatedUtc).FirstOrDefaultAsync(ct);
        if (license == null)
        {
            license = new License
            {
                Name = "Default",
                CreatedUtc = DateTime.UtcNow,
                Source = "Unlicensed"
            };
            await ctx.Licenses.AddAsync(license, ct);
            await ctx.SaveChangesAsync(ct);
        }

        return license;
    }

    /// <summary>
    /// Copies only the payload-derived fields; Source, timestamps, hash and stored JSON are set by
    /// the caller.
    /// </summary>
    private static void UpdateLicenseEntity(License license, LicensePayload payload)
    {
        license.TotalSeats = payload.MaxSeats;
        license.CustomerId = payload.CustomerId;
        license.Plan = payload.Plan;
        license.ExpiresUtc = payload.ExpiresUtc;
        license.IssuedUtc = payload.IssuedUtc;
        license.Notes = payload.Notes;
    }

    /// <summary>
    /// Checks in order: signature present, payload parses, signature is Base64, required fields,
    /// then RSA verification over the canonical UTF-8 bytes. On success it returns the payload
    /// together with that canonical text and its hash.
    /// </summary>
    internal VerificationResult VerifyPayload(string payloadJson, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return VerificationResult.Fail("License signature missing.");

        LicensePayload payload;
        try
        {
            // Deserialize turns JsonException into InvalidOperationException; catching every
            // exception here reports any parse failure as a malformed payload.
            payload = LicensePayloadSerializer.Deserialize(payloadJson);
        }
        catch (Exception ex)
        {
            return VerificationResult.Fail("License payload malformed.", ex);
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException ex)
        {
            return VerificationResult.Fail("License signature is not valid Base64.", ex);
        }

        if (string.IsNullOrWhiteSpace(payload.CustomerId))
            return VerificationResult.Fail("License missing customer identifier.");

        // Zero is accepted; ImportAsync treats a MaxSeats of 0 as no seat limit.
        if (payload.MaxSeats < 0)
            return VerificationResult.Fail("License seat count is invalid.");

        if (payload.ExpiresUtc == null)
            return VerificationResult.Fail("License expiration is required.");

        var canonicalJson = LicensePayloadSerializer.SerializeCanonical(payload);
        var canonicalBytes = Encoding.UTF8.GetBytes(canonicalJson);

        try
        {
            using var rsa = _publicKeyFactory();
            // Verification uses PKCS#1 v1.5 padding with SHA-256.
            var valid = rsa.VerifyData(canonicalBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!valid)
                return VerificationResult.Fail("License signature validation failed.");
        }
        catch (CryptographicException cex)
        {
            return VerificationResult.Fail("Unable to validate license signature.", cex);
        }

        // Uppercase hex of the SHA-256 of the same canonical bytes that were verified, 64
        // characters long, which callers store as PayloadHash.
        var hash = System.Security.Cryptography.SHA256.HashData(canonicalBytes);
        var hex = Convert.ToHexString(hash);
        return VerificationResult.Ok(payload, canonicalJson, hex);
    }

    /// <summary>
    /// Fail leaves Payload null and the canonical JSON and hash empty, so callers read those only
    /// when Success is true.
    /// </summary>
    internal sealed record VerificationResult(
        bool Success,
        string? Error,
        LicensePayload? Payload,
        string PayloadCanonicalJson,
        string PayloadHash,
        Exception? Exception)
    {
        public static VerificationResult Fail(string message, Exception? ex = null)
            => new(false, message, null, string.Empty, string.Empty, ex);

        public static VerificationResult Ok(LicensePayload payload, string canonicalJson, string payloadHash)
            => new(true, null, payload, canonicalJson, payloadHash, null);
    }

    /// <summary>
    /// A parsed license file whose signature has not yet been checked; PayloadCanonicalJson is the
    /// text the signature must cover.
    /// </summary>
    internal sealed record SignedLicenseDocument(
        LicensePayload Payload,
        string PayloadCanonicalJson,
        string Signature,
        string Algorithm,
        string FormatVersion)
    {
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        public static async Task<SignedLicenseDocument> ReadAsync(Stream stream, CancellationToken ct)
        {
            // leaveOpen keeps the caller's stream undisposed, and byte-order-mark detection lets
            // files with a BOM or in UTF-16 be read.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            var json = await reader.ReadToEndAsync(ct);
            var dto = JsonSerializer.Deserialize<LicenseFileDto>(json, SerializerOptions)
                      ?? throw new InvalidOperationException("License file is empty.");

            // Compared case-insensitively; a missing algorithm or format version does not match
            // and is rejected.
            if (!string.Equals(dto.Algorithm, "RSA-SHA256", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Unsupported license algorithm '{dto.Algorithm}'.");

            if (!string.Equals(dto.FormatVersion, "1.0", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Unsupported license format '{dto.FormatVersion}'.");

            if (dto.Payload == null)
                throw new InvalidOperationException("License payload missing.");

            if (string.IsNullOrWhiteSpace(dto.Signature))
                throw new InvalidOperationException("License signature missing.");

            // The payload is re-serialized here so the signature is checked against canonical text
            // rather than the file's own formatting.
            var canonical = LicensePayloadSerializer.SerializeCanonical(dto.Payload);
            return new SignedLicenseDocument(dto.Payload, canonical, dto.Signature, dto.Algorithm ?? "RSA-SHA256", dto.FormatVersion ?? "1.0");
        }

        /// <summary>
        /// Mirrors the file layout: a payload object plus signature, algorithm and formatVersion
        /// strings.
        /// </summary>
        private sealed class LicenseFileDto
        {
            [JsonPropertyName("payload")]
            public LicensePayload? Payload { get; set; }

            [JsonPropertyName("signature")]
            public string? Signature { get; set; }

            [JsonPropertyName("algorithm")]
            public string? Algorithm { get; set; }

            [JsonPropertyName("formatVersion")]
            public string? FormatVersion { get; set; }
        }
    }

    /// <summary>
    /// The canonical JSON is built from these properties and their explicit names, so renaming,
    /// retyping or adding a property changes the bytes that existing signatures cover.
    /// </summary>
    internal sealed record LicensePayload
    {
        [JsonPropertyName("customerId")]
        public string CustomerId { get; init; } = string.Empty;

        [JsonPropertyName("plan")]
        public string? Plan { get; init; }

        [JsonPropertyName("maxSeats")]
        public int MaxSeats { get; init; }

        [JsonPropertyName("expiresUtc")]
        public DateTime? ExpiresUtc { get; init; }

        [JsonPropertyName("issuedUtc")]
        public DateTime? IssuedUtc { get; init; }

        [JsonPropertyName("notes")]
        public string? Notes { get; init; }
    }

    private static class LicensePayloadSerializer
    {
        /// <summary>
        /// Lenient for input: any property casing, comments and trailing commas are accepted.
        /// </summary>
        private static readonly JsonSerializerOptions InputOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Null properties are omitted, so an absent optional field and an explicit null produce
        /// the same canonical text.
        /// </summary>
        private static readonly JsonSerializerOptions CanonicalOptions = new()
        {
            PropertyNamingPolicy = null, // maintain explicit property names
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public static LicensePayload Deserialize(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<LicensePayload>(json, InputOptions)
                       ?? throw new InvalidOperationException("License payload is empty.");
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("License payload JSON is invalid.", ex);
            }
        }

        public static string SerializeCanonical(LicensePayload payload)
            => JsonSerializer.Serialize(payload, CanonicalOptions);
    }

    /// <summary>
    /// The PEM text is read once and kept in a static field, while each call returns a new RSA
    /// instance that the caller must dispose.
    /// </summary>
    private static class LicensePublicKeyProvider
    {
        private static string? _pem;

        public static RSA CreateRsa()
        {
            _pem ??= LoadPem();
            var rsa = RSA.Create();
            rsa.ImportFromPem(_pem.AsSpan());
            return rsa;
        }

        /// <summary>
        /// Throws InvalidOperationException if the resource is absent. VerifyPayload catches only
        /// CryptographicException around the key factory, so this exception reaches its caller.
        /// </summary>
        private static string LoadPem()
        {
            var assembly = typeof(SqlLicenseAuthority).Assembly;
            const string resource = "Cynovik.RemoteManager.Resources.license-public.pem";
            using var stream = assembly.GetManifestResourceStream(resource)
                              ?? throw new InvalidOperationException($"Embedded public key '{resource}' not found.");
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
