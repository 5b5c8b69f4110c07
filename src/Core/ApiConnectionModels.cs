/*
 * Immutable records for connection data: a group delete request, a connection view that carries
 * only a flag for stored credentials rather than a password, a save request that adds password
 * fields, and a credential reply.
 */
using System;

namespace Cynovik.RemoteManager.Core;

/// <summary>
/// Record equality compares the byte array by reference, so two requests with identical RowVersion
/// contents are not equal.
/// </summary>
public sealed record ApiGroupDeleteRequest(Guid Id, byte[] RowVersion);

public sealed record ApiConnectionDto(
    Guid Id,
    Guid? GroupId,
    string Name,
    string Host,
    string Domain,
    string Username,
    string Notes,
    DateTime CreatedUtc,
    DateTime ModifiedUtc,
    byte[] RowVersion,
    int? Port,
    bool HasStoredCredentials,
    Guid? SharedCredentialId = null);

/// <summary>
/// The trailing shared-credential parameters default to null, so callers may omit them.
/// </summary>
public sealed record ApiConnectionSaveRequest(
    Guid Id,
    Guid? GroupId,
    string Name,
    string Host,
    string Domain,
    string Username,
    string Password,
    string Notes,
    byte[] RowVersion,
    int? Port,
    bool RememberPassword,
    Guid? SharedCredentialId = null,
    bool? UseSharedCredentials = null);

/// <summary>
/// Holds the password as a plain string.
/// </summary>
public sealed record ApiCredentialCheckoutResponse(string Username, string Password, string Domain);
