/*
 * Generates, shares and checks TOTP secrets with OtpNet. GenerateSecret makes a Base32 secret,
 * BuildUri embeds it in an otpauth URI for authenticator apps, and TryVerify checks a code against
 * it.
 */
using OtpNet;

namespace Cynovik.RemoteManager.Services;

public static class TotpHelper
{
    private const string DefaultIssuer = "Cynovik Remote Manager";

    public static string GenerateSecret()
    {
        // 20 random bytes encode to exactly 32 Base32 characters.
        byte[] key = KeyGeneration.GenerateRandomKey(20);
        return Base32Encoding.ToString(key).TrimEnd('=').ToUpperInvariant();
    }

    public static string BuildUri(string email, string? issuer = null, string? secret = null)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new ArgumentException("Secret is required.", nameof(secret));
        }

        issuer ??= DefaultIssuer;
        string encodedIssuer = Uri.EscapeDataString(issuer);
        // A blank email becomes the label "user", so the URI always has an account name.
        string encodedEmail = Uri.EscapeDataString(string.IsNullOrWhiteSpace(email) ? "user" : email);
        return $"otpauth://totp/{encodedIssuer}:{encodedEmail}?secret={secret.ToUpperInvariant()}&issuer={encodedIssuer}&digits=6";
    }

    public static bool TryVerify(
        string secret,
        string code,
        out long matchedTimeStep)
    {
        matchedTimeStep = 0;
        try
        {
            var totp = new Totp(Base32Encoding.ToBytes(secret));
            // The window of one step back and one step forward also accepts codes from adjacent
            // time steps. A malformed secret returns false instead of throwing.
            return totp.VerifyTotp(code, out matchedTimeStep, new VerificationWindow(previous: 1, future: 1));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }
}
