/*
 * Checks remote management API request bodies and returns the first problem as a message string,
 * or null when the body passes. Each public method rejects a null body first and then chains field
 * checks with ??, so the first failing check sets the result and later checks do not run. Two
 * private helpers do the length checks: one for required secrets and one for optional fields. The
 * methods share no state, and the constants bound sizes across several request types.
 */
using System;
using System.Linq;
using System.Net.Mail;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.Services;

/// <summary>Validates and bounds remote management API request bodies before persistence.</summary>
public static class ApiInputPolicy
{
    public const long MaxRequestBodyBytes = 65_536;
    public const int MaxLicenseDocumentBytes = 16 * 1024;
    /// <summary>
    /// MaxPasswordLength (256) also bounds the domain and username in ValidateConnection, so
    /// changing it changes those limits too.
    /// </summary>
    public const int MaxPasswordLength = 256;
    public const int MaxAssignmentCount = 1_000;

    public static string? ValidateGroupName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Group name is required.";
        }
        // Whitespace-only names were rejected above, and the limit counts the trimmed text, so "
        // ab  " counts as 2 characters.
        return name.Trim().Length <= 200 ? null : "Group name must be 200 characters or fewer.";
    }

    public static string? ValidateEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "Email is required.";
        var normalized = email.Trim();
        // Like the group name, the 256 limit is measured after trimming.
        if (normalized.Length > 256) return "Email must be 256 characters or fewer.";
        try
        {
            var address = new MailAddress(normalized);
            return string.Equals(address.Address, normalized, StringComparison.OrdinalIgnoreCase)
                ? null
                : "Email format is invalid.";
        }
        catch (FormatException)
        {
            // MailAddress throws FormatException for text it cannot parse, and that becomes the
            // same message as a mismatched address.
            return "Email format is invalid.";
        }
    }

    public static string? ValidateSignIn(ApiSignInRequest? request)
    {
        if (request is null) return "Request body is required.";
        // The email is checked before the password, so a request with both fields bad reports only
        // the email.
        return ValidateEmail(request.Email)
            ?? ValidateRequiredSecret(request.Password, MaxPasswordLength, "Password");
    }

    public static string? ValidateBootstrap(ApiBootstrapAdminRequest? request)
    {
        if (request is null) return "Request body is required.";
        return ValidateEmail(request.Email)
            ?? ValidateOptionalLength(request.DisplayName, 200, "Display name")
            ?? ValidateRequiredSecret(request.BootstrapToken, 512, "Bootstrap token");
    }

    public static string? ValidateCompleteSignIn(ApiCompleteSignInRequest? request)
    {
        if (request is null) return "Request body is required.";
        // The 32-byte stack buffer serves as a bound. TryFromBase64String fails when the decoded
        // data would not fit, and the byte-count test rejects shorter data. A valid ID is
        // therefore 44 Base64 characters with one '=' of padding, which is 32 bytes.
        Span<byte> challengeBytes = stackalloc byte[32];
        if (string.IsNullOrWhiteSpace(request.ChallengeId)
            || !Convert.TryFromBase64String(request.ChallengeId, challengeBytes, out var decoded)
            || decoded != challengeBytes.Length)
        {
            return "Sign-in challenge is invalid.";
        }
        // char.IsAsciiDigit accepts only '0' to '9', so digits from other scripts fail even when
        // the length is 6.
        if (request.OtpCode is null
            || request.OtpCode.Length != 6
            || !request.OtpCode.All(char.IsAsciiDigit))
        {
            return "Authenticator code must contain exactly 6 digits.";
        }
        // A null or empty new password passes here, because only the length is bounded.
        return ValidateOptionalLength(request.NewPassword, MaxPasswordLength, "New password");
    }

    public static string? ValidateRefresh(ApiRefreshTokenRequest? request)
    {
        // The property pattern fails on a null request, a null token or any length other than 64.
        // Uri.IsHexDigit accepts upper-case and lower-case hex.
        if (request?.RefreshToken is not { Length: 64 } token || !token.All(Uri.IsHexDigit))
        {
            return "Refresh token is invalid.";
        }
        return null;
    }

    public static string? ValidateCreateUser(ApiCreateUserRequest? request)
    {
        if (request is null) return "Request body is required.";
        // Enum.IsDefined rejects numeric role values that have no named member in the enum.
        return ValidateEmail(request.Email)
            ?? ValidateOptionalLength(request.DisplayName, 200, "Display name")
            ?? (Enum.IsDefined(request.Role) ? null : "Role is invalid.");
    }

    public static string? ValidateLicenseImport(ApiLicenseImportRequest? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.DocumentBase64))
        {
            return "License document is required.";
        }
        // Cheap upper bound before allocating: 16 KiB → 21,848 Base64 characters.
        const int maxBase64Chars = ((MaxLicenseDocumentBytes + 2) / 3) * 4;
        // Checking the length first means oversized text is never decoded.
        if (request.DocumentBase64.Length > maxBase64Chars) return "License document is too large.";
        try
        {
            // The character cap still allows up to 21,848 / 4 × 3 = 16,386 decoded bytes, so the
            // decoded size is checked again. An empty result is rejected as well.
            var byteCount = Convert.FromBase64String(request.DocumentBase64).Length;
            return byteCount is > MaxLicenseDocumentBytes or 0
                ? "License document is invalid or too large."
                : null;
        }
        catch (FormatException)
        {
            return "License document is invalid.";
        }
    }

    public static string? ValidateConnection(ApiConnectionSaveRequest? request)
    {
        if (request is null) return "Request body is required.";
        // A null GroupId passes; only an explicit Guid.Empty is refused. The same holds for the
        // shared credential ID below.
        if (request.GroupId is Guid groupId && groupId == Guid.Empty)
        {
            return "Invalid group identifier.";
        }
        if (request.SharedCredentialId is Guid sharedCredentialId
            && sharedCredentialId == Guid.Empty)
        {
            return "Invalid shared credential identifier.";
        }
        if (request.SharedCredentialId is not null && request.UseSharedCredentials is null)
        {
            // Choosing or creating a shared credential also selects shared mode.
            // An older client cannot know that contract and must not silently save
            // the shared ID while keeping personal credentials active.
            return "Choose a credential source with an updated client.";
        }
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return "Name is required.";
        }
        if (request.Name.Trim().Length > 200)
        {
            return "Name must be 200 characters or fewer.";
        }
        if (string.IsNullOrWhiteSpace(request.Host))
        {
            return "Host is required.";
        }
        if (request.Host.Trim().Length > 200)
        {
            return "Host must be 200 characters or fewer.";
        }
        // Port is checked after name and host, so a request missing its name reports only the
        // name.
        if (request.Port is < 1 or > 65535)
        {
            return "Port must be between 1 and 65535.";
        }
        // The optional fields pass when null. The password allows 1024 characters, notes 4000, and
        // domain and username 256 each. A RowVersion longer than 16 is rejected.
        return ValidateOptionalLength(request.Domain, MaxPasswordLength, "Domain")
            ?? ValidateOptionalLength(request.Username, MaxPasswordLength, "Username")
            ?? ValidateOptionalLength(request.Password, 1024, "Password")
            ?? ValidateOptionalLength(request.Notes, 4000, "Notes")
            ?? (request.RowVersion is { Length: > 16 } ? "Row version is invalid." : null);
    }

    /// <summary>
    /// Validates a client's complete desired assignment set at the API
    /// boundary.  An absent or duplicate ID is ambiguous for a replacement
    /// operation and must not rely on EF's SQL schema error mapping.
    /// </summary>
    public static string? ValidateAssignments(System.Collections.Generic.IReadOnlyList<Guid>? ids)
    {
        if (ids is null)
        {
            return "Assignment list is required.";
        }
        // The count is checked before the LINQ scans, so an oversized list is refused without
        // walking its elements.
        if (ids.Count > MaxAssignmentCount)
        {
            return $"No more than {MaxAssignmentCount} assignments are allowed.";
        }
        if (ids.Any(id => id == Guid.Empty))
        {
            return "Assignment identifiers must not be empty.";
        }
        // Duplicates shrink the Distinct count, so [a, b, a] gives 2 against 3 and fails.
        if (ids.Distinct().Count() != ids.Count)
        {
            return "Assignment identifiers must be unique.";
        }
        return null;
    }

    /// <summary>
    /// IsNullOrEmpty does not treat whitespace as missing, so a secret of spaces counts as present.
    /// Its length is measured untrimmed.
    /// </summary>
    private static string? ValidateRequiredSecret(string? value, int maxLength, string name)
    {
        if (string.IsNullOrEmpty(value))
        {
            return $"{name} is required.";
        }
        return value.Length <= maxLength ? null : $"{name} is too long.";
    }

    /// <summary>
    /// The length is measured on the raw value, with no trimming.
    /// </summary>
    private static string? ValidateOptionalLength(string? value, int maxLength, string name)
    {
        return value is null || value.Length <= maxLength
            ? null
            : $"{name} must be {maxLength} characters or fewer.";
    }
}
