// Part of the stand-in for the shop's cloud server: the in-memory state every area shares.
using System.Globalization;
using Bramemex.Core.Api;
using Bramemex.Core.Staff;

namespace Bramemex.Server;

/// <summary>
/// Everything the stand-in holds. One lock (<see cref="Gate"/>) guards it all; handlers run
/// inside <see cref="Run"/>, which takes it. Each area file adds its own members in another
/// piece of this partial class, and its per-business collections to <see cref="Tenant"/>.
/// Tests reach it as <c>app.Services.GetRequiredService&lt;ServerState&gt;()</c>.
/// </summary>
public sealed partial class ServerState
{
    public object Gate { get; } = new();

    public List<User> Users { get; } = new();

    /// <summary>The businesses, by id.</summary>
    public Dictionary<string, Tenant> Tenants { get; } = new();

    private long _seq;

    public ServerState() => Seed();

    /// <summary>A fresh id, unique across businesses, e.g. "sale_42".</summary>
    public string NewId(string prefix) => prefix + "_" + (++_seq).ToString(CultureInfo.InvariantCulture);

    public Tenant TenantBySlug(string slug) =>
        Tenants.Values.FirstOrDefault(t => t.Slug == slug) ?? throw WireError.NotFound("Business " + slug);

    /// <summary>A user by email, phone or username.</summary>
    public User? UserBy(string identifier)
    {
        var id = identifier.Trim();
        return Users.FirstOrDefault(u =>
            string.Equals(u.Email, id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Username, id, StringComparison.OrdinalIgnoreCase)
            || (u.Phone is not null && u.Phone == id));
    }

    /// <summary>
    /// Runs an authenticated handler under the lock: 401 without a valid bearer token, 403 when
    /// the caller lacks <paramref name="permission"/> (owners pass), a problem body for any
    /// <see cref="WireError"/>. The handler's return value becomes the response (see <see cref="Wire.Ok"/>).
    /// </summary>
    public IResult Run(HttpContext h, string? permission, Func<Caller, object?> body)
    {
        lock (Gate)
        {
            try
            {
                var c = Authenticate(h) ?? throw new WireError(401, "UNAUTHENTICATED", "Please sign in again.");
                if (permission is not null && !c.Can(permission)) throw WireError.Forbidden(permission);
                return Wire.Ok(body(c));
            }
            catch (WireError e) { return e.ToResult(); }
        }
    }

    /// <summary>Runs a handler that needs no sign-in (app config, login, refresh).</summary>
    public IResult RunOpen(Func<object?> body)
    {
        lock (Gate)
        {
            try { return Wire.Ok(body()); }
            catch (WireError e) { return e.ToResult(); }
        }
    }
}

/// <summary>Who is calling: the signed-in user in one business, with this request's device and branch.</summary>
public sealed record Caller(Tenant Tenant, User User, Member Member, string? DeviceId, string? BranchId)
{
    public bool IsOwner => Member.IsOwner;

    public bool Can(string permission) => Member.IsOwner || Member.Permissions.Contains(permission);

    /// <summary>The branch this request acts for: the X-Branch-Id header, else the business's first.</summary>
    public Branch Branch => Tenant.Branches.FirstOrDefault(b => b.Id == BranchId) ?? Tenant.Branches[0];
}

/// <summary>A person who can sign in; what they may do is per business (<see cref="Member"/>).</summary>
public sealed class User
{
    public string Id { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Username { get; set; }
    public string Password { get; set; } = "";
    /// <summary>Till PIN for offline sign-in; null = none.</summary>
    public string? Pin { get; set; }
    /// <summary>Sign-in then answers kind "two_factor", which the desktop can't finish.</summary>
    public bool TwoFactor { get; set; }

    public string Name => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
}

/// <summary>A user's place in one business.</summary>
public sealed partial class Member
{
    public string UserId { get; set; } = "";
    public bool IsOwner { get; set; }
    public List<string> Permissions { get; set; } = new();
    /// <summary>Listed in sales/service-staff.</summary>
    public bool IsServiceStaff { get; set; }
}

public sealed class Branch
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Phone { get; set; }
}

/// <summary>
/// One business and everything it holds. Area files add their collections in other pieces of
/// this partial class.
/// </summary>
public sealed partial class Tenant
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string BusinessType { get; set; } = "retail";
    /// <summary>Feature switches, e.g. pos, restaurant, reports.</summary>
    public List<string> Modules { get; set; } = new();
    /// <summary>Members by user id.</summary>
    public Dictionary<string, Member> Members { get; } = new();
    public List<Branch> Branches { get; } = new();

    private readonly Dictionary<string, long> _numbers = new();

    /// <summary>The next document number of a series, e.g. Number("INV") → "INV-000001".</summary>
    public string Number(string prefix)
    {
        _numbers[prefix] = _numbers.GetValueOrDefault(prefix) + 1;
        return prefix + "-" + _numbers[prefix].ToString("000000", CultureInfo.InvariantCulture);
    }

    /// <summary>Every module there is: the owner's business has them all.</summary>
    public static List<string> AllModules() =>
        PermissionCatalog.Groups.Where(g => g.Module is not null).Select(g => g.Module!)
            .Concat(["pos", "restaurant", "reports", "products", "inventory", "memberships", "contacts",
                     "purchases", "expenses", "payments", "accounting", "hrm", "sales", "promotions"])
            .Distinct().ToList();
}
