namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Seals a user's TOTP secret, with the last accepted time step, for the Users table.
/// </summary>
public interface ITotpSecretProtector
{
    string Protect(Guid userId, string secret, long? lastAcceptedTimeStep = null);
    TotpSecretState Unprotect(Guid userId, string storedValue);
}
