/*
 * Request record that holds only a refresh token string.
 */
namespace Cynovik.RemoteManager.Core;

public sealed record ApiRefreshTokenRequest(string RefreshToken);
