// Part of the stand-in for the shop's cloud server: app config, sign-in, tokens and who-am-I.
using System.Security.Cryptography;
using Bramemex.Core.Api;
using Bramemex.Core.Staff;
using Bramemex.Core.Updates;

namespace Bramemex.Server;

public sealed partial class ServerState
{
    /// <summary>Oldest app version allowed; a client below it gets 426 from every route but app/config.</summary>
    public string? MinVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? UpdateUrl { get; set; }
    /// <summary>Shown as the banner on the sign-in page; null = none.</summary>
    public string? MaintenanceMessage { get; set; }

    public TimeSpan AccessTokenLife { get; set; } = TimeSpan.FromMinutes(15);

    private readonly Dictionary<string, Session> _access = new();
    private readonly Dictionary<string, RefreshGrant> _refresh = new();

    private sealed class Session
    {
        public string UserId = "", TenantId = "", Refresh = "";
        public DateTimeOffset Expires;
    }

    private sealed class RefreshGrant
    {
        public string UserId = "", TenantId = "";
        /// <summary>Used up by a rotation, a sign-out or a revoke.</summary>
        public bool Revoked;
    }

    /// <summary>True when <paramref name="version"/> is below <see cref="MinVersion"/>.</summary>
    public bool TooOld(string? version) =>
        MinVersion is not null && !string.IsNullOrEmpty(version) && UpdatePolicy.Compare(version, MinVersion) < 0;

    /// <summary>The caller of a request, or null without a valid, unexpired bearer token.</summary>
    public Caller? Authenticate(HttpContext h)
    {
        var header = h.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        if (!_access.TryGetValue(header[7..].Trim(), out var s) || s.Expires < DateTimeOffset.UtcNow) return null;
        var tenant = Tenants[s.TenantId];
        var user = Users.First(u => u.Id == s.UserId);
        if (!tenant.Members.TryGetValue(user.Id, out var member) || !member.CanSignIn) return null;
        var device = h.Request.Headers["X-Device-Id"].ToString();
        var branch = h.Request.Headers["X-Branch-Id"].ToString();
        return new Caller(tenant, user, member, device.Length == 0 ? null : device, branch.Length == 0 ? null : branch);
    }

    /// <summary>Test hook: every refresh token (of one user, or all) stops working.</summary>
    public void RevokeRefreshTokens(string? userId = null)
    {
        lock (Gate)
            foreach (var g in _refresh.Values.Where(g => userId is null || g.UserId == userId)) g.Revoked = true;
    }

    /// <summary>Test hook: every access token expires now, so the next call refreshes.</summary>
    public void ExpireAccessTokens()
    {
        lock (Gate) _access.Clear();
    }

    /// <summary>Test hook: replaces a member's permissions and tells their open tills.</summary>
    public void SetPermissions(string tenantSlug, string userId, IEnumerable<string> permissions)
    {
        lock (Gate)
        {
            var t = TenantBySlug(tenantSlug);
            t.Members[userId].Permissions = permissions.ToList();
            Publish(t.Id, "permissions", new { userId });
        }
    }

    public Me MeFor(Tenant t, User u)
    {
        var m = t.Members[u.Id];
        return new Me
        {
            Tenant = new TenantChoice { Id = t.Id, Slug = t.Slug, Name = t.Name, BusinessType = t.BusinessType },
            User = new MeUser { Id = u.Id, FirstName = u.FirstName, LastName = u.LastName, IsOwner = m.IsOwner },
            Subscription = new MeSubscription { PlanName = "Standard", AccessMode = "full" },
            Modules = t.Modules.ToList(),
            Permissions = m.IsOwner ? PermissionCatalog.All.Distinct().ToList() : m.Permissions.ToList(),
            Branches = t.Branches.Select(b => new MeBranch { Id = b.Id, Name = b.Name }).ToList(),
            CurrentBranchId = t.Branches.FirstOrDefault()?.Id,
        };
    }

    private LoginResponse Issue(Tenant t, User u)
    {
        var access = Token();
        var refresh = Token();
        _refresh[refresh] = new RefreshGrant { UserId = u.Id, TenantId = t.Id };
        _access[access] = new Session { UserId = u.Id, TenantId = t.Id, Refresh = refresh, Expires = DateTimeOffset.UtcNow + AccessTokenLife };
        return new LoginResponse { Kind = "session", AccessToken = access, RefreshToken = refresh, Me = MeFor(t, u) };
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    internal LoginResponse Login(LoginRequest req)
    {
        new Check().Need(req.Identifier, "identifier", "Enter your phone, email or username.")
                   .Need(req.Password, "password", "Enter your password.").ThrowIfAny();
        var u = UserBy(req.Identifier);
        if (u is null || u.Password != req.Password)
            throw new WireError(401, "INVALID_CREDENTIALS", "Wrong mobile number, email, username or password.");
        if (u.TwoFactor) return new LoginResponse { Kind = "two_factor" };
        var mine = Tenants.Values.Where(t => t.Members.TryGetValue(u.Id, out var m) && m.CanSignIn).ToList();
        if (mine.Count == 0) throw new WireError(403, "NO_BUSINESS", "This login belongs to no business.");
        if (!string.IsNullOrWhiteSpace(req.TenantSlug))
        {
            var t = mine.FirstOrDefault(x => x.Slug == req.TenantSlug.Trim().ToLowerInvariant())
                    ?? throw WireError.Invalid("tenantSlug", "This login has no business with that ID.");
            return Issue(t, u);
        }
        if (mine.Count > 1)
            return new LoginResponse
            {
                Kind = "select_tenant",
                Tenants = mine.Select(t => new TenantChoice { Id = t.Id, Slug = t.Slug, Name = t.Name, BusinessType = t.BusinessType }).ToList(),
            };
        return Issue(mine[0], u);
    }

    /// <summary>Rotates: the presented refresh token is used up and a new pair issued.</summary>
    internal LoginResponse Refresh(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_refresh.TryGetValue(token, out var g) || g.Revoked
            || !Tenants.TryGetValue(g.TenantId, out var t) || !(t.Members.TryGetValue(g.UserId, out var m) && m.CanSignIn))
            throw new WireError(401, "INVALID_REFRESH_TOKEN", "Your session ended. Please sign in again.");
        g.Revoked = true;
        return Issue(t, Users.First(u => u.Id == g.UserId));
    }

    internal void Logout(HttpContext h)
    {
        var token = h.Request.Headers.Authorization.ToString()[7..].Trim();
        if (_access.Remove(token, out var s) && _refresh.TryGetValue(s.Refresh, out var g)) g.Revoked = true;
    }

    internal AppConfig Config(string? version) => new()
    {
        Platform = "desktop",
        MinVersion = MinVersion,
        LatestVersion = LatestVersion,
        UpdateUrl = UpdateUrl,
        UpdateRequired = TooOld(version),
        UpdateAvailable = LatestVersion is not null && !string.IsNullOrEmpty(version) && UpdatePolicy.Compare(LatestVersion, version) > 0,
        Maintenance = string.IsNullOrWhiteSpace(MaintenanceMessage) ? null : new Maintenance { Message = MaintenanceMessage },
    };
}

public static class AuthRoutes
{
    private sealed record RefreshBody(string? RefreshToken);
    private sealed record HandoffBody(string? Next);

    public static void MapAuth(this RouteGroupBuilder api)
    {
        api.MapGet("app/config", (HttpContext h, ServerState s) =>
            s.RunOpen(() => s.Config(Wire.Q(h, "version") ?? h.Request.Headers["X-App-Version"].ToString())));

        api.MapPost("auth/login", (ServerState s, LoginRequest? body) =>
            s.RunOpen(() => s.Login(body ?? new LoginRequest())));

        api.MapPost("auth/refresh", (ServerState s, RefreshBody? body) =>
            s.RunOpen(() => s.Refresh(body?.RefreshToken)));

        api.MapPost("auth/logout", (HttpContext h, ServerState s) =>
            s.Run(h, null, c => { s.Logout(h); return null; }));

        api.MapGet("auth/me", (HttpContext h, ServerState s) =>
            s.Run(h, null, c => s.MeFor(c.Tenant, c.User)));

        api.MapPost("auth/web-handoff", (HttpContext h, ServerState s, HandoffBody? body) =>
            s.Run(h, null, c => new WebHandoff
            {
                Url = $"{h.Request.Scheme}://{h.Request.Host}/handoff/{s.NewId("handoff")}"
                      + (string.IsNullOrEmpty(body?.Next) ? "" : "?next=" + Uri.EscapeDataString(body.Next)),
                ExpiresAt = Wire.Stamp(DateTimeOffset.UtcNow.AddMinutes(2)),
            }));
    }
}
