/*
 * Turns license status and user role into an allow-or-refuse answer, where null allows and a
 * string is the refusal shown to the user; the status's own message is used when it has one.
 */
using System;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services;

public static class LicenseUserPolicy
{
    /// <summary>Administrators occupy a license seat.</summary>
    public const bool AdministratorsConsumeSeats = true;

    /// <summary>
    /// Returns the constant whatever the role, so every role is reported as needing a seat.
    /// </summary>
    public static bool RequiresSeat(UserRole role) => AdministratorsConsumeSeats;

    /// <summary>
    /// Determines whether a new user account can be recorded.
    /// </summary>
    public static string? ValidateUserCreation(LicenseStatus status, UserRole role)
    {
        // Creation is accepted for a valid license with no expiry or with an expiry still after
        // the current UTC clock; the role does not affect the result.
        if (status.IsValid && (status.ExpiresUtc is not { } e || e > DateTime.UtcNow))
            return null;
        return status.Message ?? "License is not valid. Import a valid license first.";
    }

    public static string? ValidateAccess(
        LicenseStatus status,
        UserRole role,
        bool hasAssignedSeat,
        DateTime utcNow)
    {
        // Administrators pass without any license or seat check, and every other role goes through
        // the connection rules below.
        if (role == UserRole.Admin) return null;
        return ValidateConnectionAccess(status, hasAssignedSeat, utcNow);
    }

    public static string? ValidateConnectionAccess(
        LicenseStatus status,
        bool hasAssignedSeat,
        DateTime utcNow)
    {
        if (!status.IsValid || (status.ExpiresUtc is { } e && e <= utcNow))
            return status.Message ?? "License is not valid. Contact an administrator.";
        // A valid, unexpired license is still refused for a user who holds no seat assignment.
        return hasAssignedSeat ? null : "No license assigned to this user.";
    }
}
