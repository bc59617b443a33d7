/*
 * Typed calls to the staff endpoints, written as extension methods on ApiClient, so a caller
 * writes api.UsersAsync(...) and ApiClient does the HTTP work. Each method builds a relative path,
 * escapes every id it puts in the path through Seg, and names the reply type. Every create and the
 * invite call make a new GUID string per call and pass it as the last SendAsync argument. Updates
 * send the record's version as an If-Match entity tag. RoleItem and BranchItem are the reply
 * shapes for the role and branch calls.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>A role with its permissions, as the role editor reads it.</summary>
public sealed class RoleItem
{
    public string Id { get; set; } = "";
    /// <summary>"admin" for the built-in administrator; null for roles the shop made.</summary>
    public string? Key { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool TrustedDevicesOnly { get; set; }
    public bool IsSystem { get; set; }
    /// <summary>
    /// Starts as an empty list, so code that reads a role built without permissions can loop over
    /// it without a null check.
    /// </summary>
    public List<string> Permissions { get; set; } = new();
    /// <summary>Limits carried by some permissions (e.g. the highest discount), keyed by permission.</summary>
    public Dictionary<string, string>? PermissionValues { get; set; }
    public int UserCount { get; set; }
    /// <summary>
    /// UpdateRoleAsync sends this back as If-Match, so it must come from the most recent read of
    /// the role.
    /// </summary>
    public int Version { get; set; }
}

/// <summary>
/// A branch as listed by BranchesAsync; IsActive starts as true when nothing sets it.
/// </summary>
public sealed class BranchItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>Staff — users, their till PINs and invites, roles, branches.</summary>
public static class StaffApi
{
    /// <summary>
    /// Escapes an id for one path segment, so a slash or question mark stays inside the id instead
    /// of splitting the path or starting a query; for example "a/b" becomes "a%2Fb".
    /// </summary>
    private static string Seg(string id) => Uri.EscapeDataString(id);

    // ── Users ──
    public static Task<Page<StaffUser>> UsersAsync(this ApiClient api, string? q, string? cursor, int limit = 50, CancellationToken ct = default) =>
        api.GetAsync<Page<StaffUser>>($"users?limit={limit}{(string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim()))}{(cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor))}", ct);

    /// <summary>
    /// The path is users/{id}; because the id is escaped, an id such as "x?y" reads that user and
    /// does not add a query.
    /// </summary>
    public static Task<StaffUser> UserAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.GetAsync<StaffUser>($"users/{Seg(id)}", ct);

    /// <summary>
    /// A new GUID is made on every call, so two calls with the same body go out with different
    /// values in that argument.
    /// </summary>
    public static Task<UserCreated> CreateUserAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<UserCreated>(HttpMethod.Post, "users", body, true, ct, Guid.NewGuid().ToString());

    /// <summary>The version is echoed as If-Match, so a stale edit is refused with 409.</summary>
    public static Task<StaffUser> UpdateUserAsync(this ApiClient api, string id, object body, int version, CancellationToken ct = default) =>
        api.SendAsync<StaffUser>(new HttpMethod("PATCH"), $"users/{Seg(id)}", body, true, ct, ifMatch: "\"" + version + "\"");

    /// <summary>Sets the user's till PIN; null removes it.</summary>
    public static Task SetPinAsync(this ApiClient api, string id, string? pin, CancellationToken ct = default) =>
        api.SendAsync<object?>(HttpMethod.Put, $"users/{Seg(id)}/pin", new { pin }, true, ct);

    /// <summary>
    /// Posts with no body and, like the creates, carries a fresh GUID on each call.
    /// </summary>
    public static Task<InviteInfo> InviteAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.SendAsync<InviteInfo>(HttpMethod.Post, $"users/{Seg(id)}/invite", null, true, ct, Guid.NewGuid().ToString());

    // ── Roles ──
    public static Task<List<RoleItem>> RolesAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<List<RoleItem>>("roles", ct);

    public static Task<RoleItem> CreateRoleAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<RoleItem>(HttpMethod.Post, "roles", body, true, ct, Guid.NewGuid().ToString());

    /// <summary>
    /// Same pattern as UpdateUserAsync: version 7 goes out as the quoted tag "7" in If-Match.
    /// </summary>
    public static Task<RoleItem> UpdateRoleAsync(this ApiClient api, string id, object body, int version, CancellationToken ct = default) =>
        api.SendAsync<RoleItem>(new HttpMethod("PATCH"), $"roles/{Seg(id)}", body, true, ct, ifMatch: "\"" + version + "\"");

    /// <summary>
    /// Sends no version, so unlike the updates a delete carries no If-Match check.
    /// </summary>
    public static Task DeleteRoleAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.SendAsync<object?>(HttpMethod.Delete, $"roles/{Seg(id)}", null, true, ct);

    // ── Branches ──
    public static Task<Page<BranchItem>> BranchesAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<Page<BranchItem>>("branches?limit=100", ct);
}
