/*
 * Prepares free text for audit rows by trimming it, replacing control characters and capping its
 * length, and for details also by masking secrets. Every public method goes through
 * NormalizeOptional, which turns null or whitespace input into null. NormalizeAction falls back to
 * "Unknown" so an action is never null. SanitizeDetails applies three redaction patterns after
 * normalizing and then trims to the cap again.
 */
using System.Text.RegularExpressions;

namespace Cynovik.RemoteManager.Services;

/// <summary>Boundary policy for durable audit mutations.</summary>
public static partial class AuditEventPolicy
{
    public static string NormalizeAction(string? value)
        => NormalizeRequired(value, 100, "Unknown");

    public static string? NormalizeEmail(string? value) => NormalizeOptional(value, 256);

    public static string? NormalizeEntityType(string? value) => NormalizeOptional(value, 100);

    /// <summary>Returns redacted, truncated diagnostic text.</summary>
    public static string? SanitizeDetails(string? value)
    {
        var details = NormalizeOptional(value, 1000);
        if (details is null) return null;
        details = ConnectionStringSecretRegex().Replace(details, "$1[REDACTED]");
        details = BearerTokenRegex().Replace(details, "Bearer [REDACTED]");
        // The matched key is kept and the separator becomes "=", so "token: abc" turns into
        // "token=[REDACTED]".
        details = NamedSecretRegex().Replace(details, "$1=[REDACTED]");
        // A redaction can be longer than the secret it replaces, for example "otp=1" becoming
        // "otp=[REDACTED]", so text near 1000 characters is truncated a second time.
        return details.Length <= 1000 ? details : details[..1000];
    }

    private static string NormalizeRequired(string? value, int maxLength, string fallback)
        => NormalizeOptional(value, maxLength) ?? fallback;

    private static string? NormalizeOptional(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Each run of control characters, including tabs and line breaks, becomes one space, so
        // multi-line input is stored on a single line.
        var trimmed = ControlCharactersRegex().Replace(value.Trim(), " ");
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    [GeneratedRegex(@"(?i)\b(password|pwd)\s*=\s*[^;\s]*")]
    private static partial Regex ConnectionStringSecretRegex();

    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]+")]
    private static partial Regex BearerTokenRegex();

    [GeneratedRegex(@"(?i)\b(token|secret|otp|totp|refresh[_ -]?token|access[_ -]?token)\s*[=:]\s*[^,;\s]*")]
    private static partial Regex NamedSecretRegex();

    [GeneratedRegex(@"[\u0000-\u001F\u007F]+")]
    private static partial Regex ControlCharactersRegex();
}
