/*
 * Result of completing sign-in: success or error, and optionally the user, both tokens and a UTC
 * expiry.
 */
using System;

namespace Cynovik.RemoteManager.Core;

public sealed record ApiCompleteSignInResponse(
    bool Success,
    string? Error = null,
    ApiSessionUser? User = null,
    string? AccessToken = null,
    string? RefreshToken = null,
    DateTime? ExpiresUtc = null);
