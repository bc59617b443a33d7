// Part of the stand-in for the shop's cloud server: staff (users, till PINs, invites), roles and branches.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bramemex.Core.Api;
using Bramemex.Core.Staff;

namespace Bramemex.Server;

/// <summary>What a member's access is made of: roles (their permissions are the member's), branches, switches.</summary>
public sealed partial class Member
{
    public List<string> RoleIds { get; set; } = new();
    public List<string> BranchIds { get; set; } = new();
    /// <summary>active | invited (no password yet) | disabled.</summary>
    public string Status { get; set; } = "active";
    public bool AllowLogin { get; set; } = true;
    public bool IsWaiter { get; set; }
    public string? MaxDiscountPct { get; set; }
    public int Version { get; set; } = 1;

    public bool CanSignIn => IsOwner || (Status == "active" && AllowLogin);
}

public sealed partial class Tenant
{
    /// <summary>Roles; "admin" is the built-in one with every permission.</summary>
    public List<RoleItem> Roles { get; } = new();

    public RoleItem Role(string id) => Roles.FirstOrDefault(r => r.Id == id) ?? throw WireError.NotFound("Role " + id);

    public Member MemberOf(string userId) => Members.GetValueOrDefault(userId) ?? throw WireError.NotFound("Staff member " + userId);
}

public sealed partial class ServerState
{
    /// <summary>An administrator role (the owner's) and a cashier role (everyone else's).</summary>
    private void SeedStaff(Tenant t)
    {
        var admin = new RoleItem
        {
            Id = NewId("role"), Key = "admin", Name = "Administrator", Description = "Everything, in every branch.", IsSystem = true,
            Permissions = PermissionCatalog.All.Distinct().ToList(), Version = 1,
        };
        var cashier = new RoleItem { Id = NewId("role"), Name = "Cashier", Description = "Sells at the till and takes returns.", Permissions = CashierPermissions.ToList(), Version = 1 };
        t.Roles.AddRange([admin, cashier]);
        foreach (var m in t.Members.Values)
        {
            m.RoleIds.Add(m.IsOwner ? admin.Id : cashier.Id);
            m.BranchIds.AddRange(t.Branches.Select(b => b.Id));
        }
    }

    /// <summary>A member's permissions from their roles (none while disabled); open tills re-read theirs.</summary>
    internal void Regrant(Tenant t, Member m)
    {
        m.Permissions = m.Status == "disabled" ? new() : t.Roles.Where(r => m.RoleIds.Contains(r.Id)).SelectMany(r => r.Permissions).Distinct().ToList();
        Publish(t.Id, "permissions", new { userId = m.UserId });
    }

    internal StaffUser StaffOf(Tenant t, Member m)
    {
        var u = Users.First(x => x.Id == m.UserId);
        return new StaffUser
        {
            Id = u.Id, Username = u.Username ?? "", FirstName = u.FirstName, LastName = u.LastName, Email = u.Email, Phone = u.Phone,
            Status = m.Status, AllowLogin = m.AllowLogin, IsOwner = m.IsOwner, IsServiceStaff = m.IsServiceStaff, IsWaiter = m.IsWaiter,
            Roles = t.Roles.Where(r => m.RoleIds.Contains(r.Id)).Select(r => new RoleRef { Id = r.Id, Name = r.Name }).ToList(),
            MaxDiscountPct = m.MaxDiscountPct, BranchIds = m.BranchIds.ToList(), HasPin = !string.IsNullOrEmpty(u.Pin), Version = m.Version,
        };
    }

    internal static RoleItem Counted(Tenant t, RoleItem r)
    {
        r.UserCount = t.Members.Values.Count(m => m.RoleIds.Contains(r.Id));
        return r;
    }

    /// <summary>Checks who a user would be (name, unique sign-ins) and what they would get (roles the caller may hand out, branches, discount).</summary>
    internal void CheckPerson(Caller c, Check check, string? userId, string? first, string? username, string? email, string? phone,
        List<string>? roleIds, List<string>? branchIds, string? maxDiscount)
    {
        var t = c.Tenant;
        bool Taken(Func<User, string?> field, string? value) =>
            value is not null && Users.Any(u => u.Id != userId && string.Equals(field(u), value, StringComparison.OrdinalIgnoreCase));
        check.Need(first, "firstName", "Enter the first name.")
            .If(username is not null && (username.Length is < 3 or > 60 || !username.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-')),
                "username", "Username: at least 3 small English letters, digits, dots, dashes or underscores.")
            .If(Taken(u => u.Username, username), "username", "Someone already has this username.")
            .If(Taken(u => u.Email, email), "email", "Someone already signs in with this email.")
            .If(Taken(u => u.Phone, phone), "phone", "Someone already signs in with this phone number.")
            .If(maxDiscount is not null && !(Wire.TryDec(maxDiscount, out var d) && d is >= 0m and <= 100m), "maxDiscountPct", "Max discount is a percentage from 0 to 100.");
        foreach (var id in roleIds ?? [])
            check.If(t.Roles.All(r => r.Id != id), "roleIds", "Unknown role.");
        foreach (var id in branchIds ?? [])
            check.If(t.Branches.All(b => b.Id != id), "branchIds", "Unknown branch.");
        check.ThrowIfAny();
        foreach (var r in t.Roles.Where(r => roleIds?.Contains(r.Id) == true && !r.Permissions.All(c.Can)))
            throw new WireError(403, "FORBIDDEN", "Only someone with every permission of " + r.Name + " can hand it out.");
    }

    private static string? Str(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    internal static InviteInfo Invite(HttpContext h) => new()
    {
        Url = $"{h.Request.Scheme}://{h.Request.Host}/invite/{Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()}",
        ExpiresAt = Wire.Stamp(DateTimeOffset.UtcNow.AddDays(7)),
    };

    /// <summary>
    /// A new member: signs in now with a password, or is invited (a link to set one), or does not
    /// sign in at all. The username is made from the first name when none is given.
    /// </summary>
    internal UserCreated CreateUser(Caller c, HttpContext h, StaffRoutes.UserBody b)
    {
        var t = c.Tenant;
        string? username = Str(b.Username)?.ToLowerInvariant(), email = Str(b.Email)?.ToLowerInvariant(), phone = Str(b.Phone), pin = Str(b.Pin);
        var check = new Check().If(b.Password is { Length: < 8 }, "password", "The password needs at least 8 characters.");
        if (pin is not null) check.If(PinRules.Problem(pin) is not null, "pin", PinRules.Problem(pin) ?? "");
        CheckPerson(c, check, null, b.FirstName, username, email, phone, b.RoleIds, b.BranchIds, Str(b.MaxDiscountPct));
        if (username is null)
        {
            var stem = new string(b.FirstName!.ToLowerInvariant().Where(ch => ch is >= 'a' and <= 'z').ToArray()) is { Length: >= 3 } s ? s : "staff";
            username = Enumerable.Range(1, 1000).Select(i => i == 1 ? stem : stem + i).First(n => Users.All(u => u.Username != n));
        }
        var allowLogin = b.AllowLogin ?? true;
        var user = new User
        {
            Id = NewId("usr"), FirstName = b.FirstName!.Trim(), LastName = Str(b.LastName), Email = email, Phone = phone, Username = username,
            Password = allowLogin && b.Password is not null ? b.Password : "", Pin = pin,
        };
        Users.Add(user);
        var m = new Member
        {
            UserId = user.Id, RoleIds = b.RoleIds ?? [], BranchIds = b.BranchIds ?? [], AllowLogin = allowLogin, IsWaiter = b.IsWaiter ?? false,
            IsServiceStaff = b.IsServiceStaff ?? false, MaxDiscountPct = Str(b.MaxDiscountPct),
            Status = allowLogin && b.Password is null ? "invited" : "active",
        };
        t.Members[user.Id] = m;
        Regrant(t, m);
        return new UserCreated { User = StaffOf(t, m), Invite = m.Status == "invited" ? Invite(h) : null };
    }

    /// <summary>A PATCH of a member: only the keys sent (null clears). The owner keeps their access as it is.</summary>
    internal StaffUser UpdateUser(Caller c, string id, JsonObject body)
    {
        var t = c.Tenant;
        var m = t.MemberOf(id);
        var u = Users.First(x => x.Id == id);
        if (m.IsOwner && !c.IsOwner) throw WireError.Forbidden("owner");
        string? S(string key, string? now) => Patch.Has(body, key) ? Str(Patch.Str(body, key)) : now;
        List<string>? L(string key) => body[key] is JsonArray a ? a.Deserialize<List<string>>(Wire.Json) : null;
        string? first = S("firstName", u.FirstName), username = S("username", u.Username)?.ToLowerInvariant(), email = S("email", u.Email)?.ToLowerInvariant();
        var status = S("status", m.Status);
        var check = new Check().If(status is not ("active" or "disabled" or "invited"), "status", "Pick active or disabled.");
        CheckPerson(c, check, id, first, username, email, S("phone", u.Phone), L("roleIds"), L("branchIds"), S("maxDiscountPct", m.MaxDiscountPct));
        (u.FirstName, u.LastName, u.Phone, u.Email, u.Username) = (first!, S("lastName", u.LastName), S("phone", u.Phone), email, username ?? u.Username);
        if (!m.IsOwner)
        {
            m.AllowLogin = Patch.Bool(body, "allowLogin") ?? m.AllowLogin;
            m.IsWaiter = Patch.Bool(body, "isWaiter") ?? m.IsWaiter;
            m.IsServiceStaff = Patch.Bool(body, "isServiceStaff") ?? m.IsServiceStaff;
            m.MaxDiscountPct = S("maxDiscountPct", m.MaxDiscountPct);
            m.Status = status == "active" && string.IsNullOrEmpty(u.Password) && m.AllowLogin ? "invited" : status!;
            m.RoleIds = L("roleIds") ?? m.RoleIds;
            m.BranchIds = L("branchIds") ?? m.BranchIds;
            Regrant(t, m);
        }
        m.Version++;
        return StaffOf(t, m);
    }

    /// <summary>Adds or replaces a role from its body; the built-in administrator stays as it is.</summary>
    internal RoleItem SaveRole(Caller c, RoleItem? role, StaffRoutes.RoleBody b)
    {
        var t = c.Tenant;
        if (role?.Key == "admin") throw new WireError(403, "FORBIDDEN", "The Administrator role always has every permission; it can't be changed.");
        var name = Str(b.Name);
        var known = PermissionCatalog.All.ToHashSet();
        var check = new Check().If(name is not { Length: >= 2 and <= 60 }, "name", "Give the role a name (2–60 characters).")
            .If(t.Roles.Any(r => r != role && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)), "name", "Another role has this name.")
            .If(b.Permissions is not { Count: > 0 }, "permissions", "Tick at least one permission.");
        foreach (var p in b.Permissions ?? []) check.If(!known.Contains(p), "permissions", "Unknown permission: " + p + ".");
        foreach (var (p, v) in b.PermissionValues ?? []) check.If(!(Wire.TryDec(v, out var d) && d >= 0m), "permissionValues", PermissionCatalog.Label(p) + ": enter a number.");
        check.ThrowIfAny();
        if (b.Permissions!.FirstOrDefault(p => !c.Can(p)) is { } missing)
            throw new WireError(403, "FORBIDDEN", "Only someone who may " + PermissionCatalog.Label(missing).ToLowerInvariant() + " can give that permission.");
        role ??= new RoleItem { Id = NewId("role") };
        if (!t.Roles.Contains(role)) t.Roles.Add(role);
        (role.Name, role.Description, role.TrustedDevicesOnly, role.Permissions, role.PermissionValues) =
            (name!, Str(b.Description), b.TrustedDevicesOnly ?? false, b.Permissions.Distinct().ToList(), b.PermissionValues ?? new());
        role.Version++;
        foreach (var m in t.Members.Values.Where(m => m.RoleIds.Contains(role.Id))) Regrant(t, m);
        return Counted(t, role);
    }
}

public static class StaffRoutes
{
    public sealed record UserBody(string? FirstName, string? LastName, string? Phone, string? Email, bool? AllowLogin, bool? IsWaiter,
        bool? IsServiceStaff, string? MaxDiscountPct, List<string>? RoleIds, List<string>? BranchIds, string? Username, string? Password, string? Pin);

    public sealed record RoleBody(string? Name, string? Description, bool? TrustedDevicesOnly, List<string>? Permissions, Dictionary<string, string>? PermissionValues);

    private sealed record PinBody(string? Pin);

    public static void MapStaff(this RouteGroupBuilder api)
    {
        api.MapGet("users", (HttpContext h, ServerState s) => s.Run(h, "settings.users", c =>
        {
            var q = Wire.Q(h, "q");
            var rows = c.Tenant.Members.Values.Select(m => s.StaffOf(c.Tenant, m))
                .Where(u => Wire.Has(u.FullName, q) || Wire.Has(u.Username, q) || Wire.Has(u.Phone, q) || Wire.Has(u.Email, q))
                .OrderByDescending(u => u.IsOwner).ThenBy(u => u.FullName, StringComparer.OrdinalIgnoreCase);
            return Wire.Paged(rows, h);
        }));

        api.MapGet("users/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, "settings.users", c =>
            s.StaffOf(c.Tenant, c.Tenant.MemberOf(id))));

        api.MapPost("users", (HttpContext h, ServerState s, UserBody? body) => s.Run(h, "settings.users", c =>
            s.CreateUser(c, h, body ?? new UserBody(null, null, null, null, null, null, null, null, null, null, null, null, null))));

        api.MapPatch("users/{id}", (HttpContext h, ServerState s, string id, JsonObject? body) => s.Run(h, "settings.users", c =>
        {
            Wire.CheckVersion(h, c.Tenant.MemberOf(id).Version);
            return s.UpdateUser(c, id, body ?? new JsonObject());
        }));

        // The PIN unlocks the till offline: sync/pos-roster carries a PBKDF2 verifier of it. None clears it.
        api.MapPut("users/{id}/pin", (HttpContext h, ServerState s, string id, PinBody? body) => s.Run(h, "settings.users", c =>
        {
            var m = c.Tenant.MemberOf(id);
            if (m.IsOwner && !c.IsOwner) throw WireError.Forbidden("owner");
            var pin = string.IsNullOrWhiteSpace(body?.Pin) ? null : body.Pin.Trim();
            if (pin is not null && PinRules.Problem(pin) is { } problem) throw WireError.Invalid("pin", problem);
            s.Users.First(u => u.Id == id).Pin = pin;
            m.Version++;
            return null;
        }));

        api.MapPost("users/{id}/invite", (HttpContext h, ServerState s, string id) => s.Run(h, "settings.users", c =>
        {
            var m = c.Tenant.MemberOf(id);
            if (m.Status != "invited") throw WireError.Conflict("This person already has a password.");
            return ServerState.Invite(h);
        }));

        api.MapGet("roles", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            c.Need("settings.roles", "settings.users");
            return c.Tenant.Roles.Select(r => ServerState.Counted(c.Tenant, r)).ToList();
        }));

        api.MapPost("roles", (HttpContext h, ServerState s, RoleBody? body) => s.Run(h, "settings.roles", c =>
            s.SaveRole(c, null, body ?? new RoleBody(null, null, null, null, null))));

        api.MapPatch("roles/{id}", (HttpContext h, ServerState s, string id, RoleBody? body) => s.Run(h, "settings.roles", c =>
        {
            var role = c.Tenant.Role(id);
            Wire.CheckVersion(h, role.Version);
            return s.SaveRole(c, role, body ?? new RoleBody(null, null, null, null, null));
        }));

        api.MapDelete("roles/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, "settings.roles", c =>
        {
            var role = ServerState.Counted(c.Tenant, c.Tenant.Role(id));
            if (role.Key == "admin") throw new WireError(403, "FORBIDDEN", "The Administrator role can't be deleted.");
            if (role.UserCount > 0) throw WireError.Conflict($"Take this role off its {(role.UserCount == 1 ? "1 person" : role.UserCount + " people")} first.");
            c.Tenant.Roles.Remove(role);
            return null;
        }));

        api.MapGet("branches", (HttpContext h, ServerState s) => s.Run(h, null, c =>
            Wire.Paged(c.Tenant.Branches.Select(b => new BranchItem { Id = b.Id, Name = b.Name }), h, 100)));
    }
}
