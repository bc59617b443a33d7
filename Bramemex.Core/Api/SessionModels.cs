using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>Where the refresh token lives between runs; saving null clears it.</summary>
public interface ITokenStore
{
    string? Load();
    void Save(string? refreshToken);
}

/// <summary>POST /auth/login body.</summary>
public sealed class LoginRequest
{
    public string Identifier { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Null until the user picks a business; left out of the body then.</summary>
    public string? TenantSlug { get; set; }
}

/// <summary>
/// POST /auth/login and /auth/refresh result. Kind is "session" (tokens and Me), "select_tenant"
/// (Tenants to choose from) or another step the desktop can't finish.
/// </summary>
public sealed class LoginResponse
{
    public string Kind { get; set; } = "";
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public Me? Me { get; set; }
    public List<TenantChoice>? Tenants { get; set; }
}

/// <summary>GET /auth/me: who is signed in, to which business, and what they may do.</summary>
public sealed class Me
{
    public MeUser User { get; set; } = new();
    public TenantChoice Tenant { get; set; } = new();
    public MeSubscription? Subscription { get; set; }
    public List<string> Modules { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
    public List<MeBranch> Branches { get; set; } = new();
    public string? CurrentBranchId { get; set; }
}

/// <summary>An error body: title, detail, a code and the per-field reasons.</summary>
public sealed class Problem
{
    public string? Title { get; set; }
    public string? Detail { get; set; }
    public string? Code { get; set; }
    public List<FieldError>? Errors { get; set; }
}

/// <summary>One page of a list; NextCursor is null on the last page.</summary>
public sealed class Page<T>
{
    public List<T> Data { get; set; } = new();
    public string? NextCursor { get; set; }
}

/// <summary>GET /settings/{group}: the group's value and the version to echo as If-Match.</summary>
public sealed class SettingsGroup<T> where T : class, new()
{
    public T Value { get; set; } = new();
    public int Version { get; set; }
}

/// <summary>This PC as the server knows it.</summary>
public sealed class Device
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Trusted { get; set; }
}

/// <summary>A kitchen-station printer set up on the server (GET /printers).</summary>
public sealed class PrinterInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Host { get; set; }
    public int? Port { get; set; }
    /// <summary>"58mm" or "80mm"; null takes this PC's paper.</summary>
    public string? Paper { get; set; }
    public bool IsActive { get; set; } = true;
}
