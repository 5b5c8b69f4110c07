using System.Security.Cryptography;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public static class PasswordUtility
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 210_000;
    /// <summary>
    /// The earlier format: PBKDF2 with SHA-1 and fewer rounds. It still verifies, and the caller
    /// then stores the password again in the current format.
    /// </summary>
    private const int LegacyIterations = 10_000;

    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!#$%&*+-=?@^_";

    public static (byte[] Hash, byte[] Salt) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes), salt);
    }

    public static bool VerifyPassword(string password, byte[] salt, byte[] hash) =>
        VerifyPassword(password, salt, hash, out _);

    public static bool VerifyPassword(string password, byte[] salt, byte[] hash, out bool usedLegacyHash)
    {
        usedLegacyHash = false;
        if (salt.Length == 0 || hash.Length == 0) return false;
        if (CryptographicOperations.FixedTimeEquals(
                Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, hash.Length), hash))
            return true;
        usedLegacyHash = CryptographicOperations.FixedTimeEquals(
            Rfc2898DeriveBytes.Pbkdf2(password, salt, LegacyIterations, HashAlgorithmName.SHA1, hash.Length), hash);
        return usedLegacyHash;
    }

    /// <summary>
    /// An inactive account, or a temporary password past its expiry, cannot start a sign-in.
    /// </summary>
    public static bool CanBeginSignIn(User user, DateTime utcNow) =>
        user.IsActive && (user.TemporaryPasswordExpiresUtc is not { } expires || expires > utcNow);

    /// <summary>
    /// Letters and digits only, without look-alike characters, so it can be read out or typed.
    /// </summary>
    public static string GenerateTemporaryPassword(int length = 16) => Generate(length, Upper, Lower, Digits);

    public static string GenerateConnectionPassword(int length) => Generate(length, Upper, Lower, Digits, Symbols);

    /// <summary>
    /// At least one character from each set, the rest from all of them, shuffled.
    /// </summary>
    private static string Generate(int length, params string[] sets)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, sets.Length);
        var all = string.Concat(sets);
        var chars = sets.Select(set => set[RandomNumberGenerator.GetInt32(set.Length)])
            .Concat(Enumerable.Range(0, length - sets.Length).Select(_ => all[RandomNumberGenerator.GetInt32(all.Length)]))
            .ToArray();
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }
}
