/*
 * Holds the result of a license check, built through three factory methods: not installed, valid
 * and expired. Only Valid sets IsValid to true and leaves Message null; the other two carry a
 * message. Expired keeps seats, customer, plan and dates, so they can still be shown after expiry.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cynovik.RemoteManager.Services;

public sealed record LicenseStatus(
    bool     IsValid,
    string?  Message,
    int      MaxSeats,
    string?  CustomerId,
    string?  Plan,
    DateTime? IssuedUtc,
    DateTime? ExpiresUtc,
    string?  Notes)
{
    public static LicenseStatus Unlicensed(string? message = null)
        => new(false, message ?? "License not installed.", 0, null, null, null, null, null);

    public static LicenseStatus Valid(int maxSeats, string? customerId, string? plan,
                                       DateTime? issuedUtc, DateTime? expiresUtc, string? notes)
        => new(true, null, maxSeats, customerId, plan, issuedUtc, expiresUtc, notes);

    public static LicenseStatus Expired(int maxSeats, string? customerId, string? plan,
                                         DateTime? issuedUtc, DateTime? expiresUtc, string? notes)
        => new(false, expiresUtc.HasValue ? $"License expired on {expiresUtc:yyyy-MM-dd}." : "License expired.",
               maxSeats, customerId, plan, issuedUtc, expiresUtc, notes);
}
