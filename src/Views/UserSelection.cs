/*
 * Read-only snapshot of a user for a selectable list, where only the selection flag can change,
 * and two computed labels format the other fields for display.
 */
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Views;

public sealed class UserSelection
{
    public UserSelection(
        Guid id,
        string email,
        string? displayName,
        UserRole role,
        bool isActive,
        bool hasLicense,
        int connectionCount,
        bool isSelected)
    {
        Id = id;
        Email = email;
        DisplayName = displayName;
        Role = role;
        IsActive = isActive;
        HasLicense = hasLicense;
        ConnectionCount = connectionCount;
        IsSelected = isSelected;
    }

    public Guid Id { get; }

    public string Email { get; }

    public string? DisplayName { get; }

    public UserRole Role { get; }

    public bool IsActive { get; }

    public bool HasLicense { get; }

    public int ConnectionCount { get; }

    public bool IsSelected { get; set; }

    /// <summary>
    /// A name of "Ann" with email "a@x" gives "Ann (a@x)"; a null, empty or whitespace-only name
    /// shows just the email.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? Email
            : $"{DisplayName} ({Email})";

    /// <summary>
    /// The role prints as its enum name, and the count is not pluralised, so a count of 1 still
    /// reads "1 connections".
    /// </summary>
    public string Detail =>
        $"{Role} • {(IsActive ? "Active" : "Disabled")} • {(HasLicense ? "Licensed" : "Unlicensed")} • {ConnectionCount} connections";
}
