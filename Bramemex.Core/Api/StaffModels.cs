/*
 * Staff models: a user with roles and branch ids, the result of creating one with an optional
 * invite, and small id references for categories and roles.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

public sealed class UserCreated
{
    public StaffUser User { get; set; } = new();
    /// <summary>
    /// Invite is nullable, so a created user may come back without one.
    /// </summary>
    public InviteInfo? Invite { get; set; }
}

public sealed class CategoryRef
{
    public string Id { get; set; } = "";
    public string? ParentId { get; set; }
}

public sealed class RoleRef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class StaffUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string Status { get; set; } = "active";
    public bool AllowLogin { get; set; } = true;
    public bool IsOwner { get; set; }
    public bool IsServiceStaff { get; set; }
    public bool IsWaiter { get; set; }
    public List<RoleRef> Roles { get; set; } = new();
    public string? MaxDiscountPct { get; set; }
    public List<string> BranchIds { get; set; } = new();
    public bool HasPin { get; set; }
    public string? LastLoginAt { get; set; }
    public int Version { get; set; }

    /// <summary>
    /// Falls back to FirstName alone when LastName is null or empty; with FirstName "A" and
    /// LastName "B" it gives "A B".
    /// </summary>
    public string FullName =>
        string.IsNullOrEmpty(LastName) ? FirstName : $"{FirstName} {LastName}";
}
