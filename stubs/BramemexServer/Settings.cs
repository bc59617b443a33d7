// Part of the stand-in for the shop's cloud server: settings groups, the till bootstrap, warehouses, payment methods.
using System.Text.Json;
using System.Text.Json.Nodes;
using Bramemex.Core.Api;
using Bramemex.Core.Business;
using Bramemex.Core.Printing;

namespace Bramemex.Server;

/// <summary>One settings group: its JSON value and the version echoed as If-Match.</summary>
public sealed class SettingsEntry
{
    public JsonObject Value { get; set; } = new();
    public int Version { get; set; } = 1;
}

public sealed partial class Tenant
{
    /// <summary>Groups the program reads: general, tax, sales, pos, printing, vat, product.</summary>
    public Dictionary<string, SettingsEntry> Settings { get; } = new();
    public List<Warehouse> Warehouses { get; } = new();
    public List<PaymentMethod> PaymentMethods { get; } = new();

    /// <summary>One group read into Core's type.</summary>
    public T Group<T>(string name) where T : new() =>
        Settings.TryGetValue(name, out var e) ? e.Value.Deserialize<T>(Wire.Json) ?? new T() : new T();

    public SettingsBootstrap Bootstrap() => new()
    {
        General = Group<GeneralSettings>("general"),
        Tax = Group<TaxSettings>("tax"),
        Sales = Group<SalesSettings>("sales"),
        Pos = Group<PosSettings>("pos"),
        Printing = Group<PrintingSettings>("printing"),
        Vat = Group<VatBillSettings>("vat"),
        Product = Group<ProductSettings>("product"),
    };

    public PaymentMethod Method(string id) =>
        PaymentMethods.FirstOrDefault(m => m.Id == id) ?? throw WireError.Invalid("methodId", "Pick a payment method this business has.");
}

public sealed partial class ServerState
{
    /// <summary>Test hook: sets one setting (e.g. "pos", "requireOpenRegister", true) and tells the open tills.</summary>
    public void SetSetting(string tenantSlug, string group, string key, object? value)
    {
        lock (Gate)
        {
            var t = TenantBySlug(tenantSlug);
            var e = t.Settings[group];
            e.Value[key] = JsonSerializer.SerializeToNode(value, Wire.Json);
            e.Version++;
            Publish(t.Id, "settings", new { group });
        }
    }

    /// <summary>Applies a PATCH to a group: only known keys, then the group's own rules.</summary>
    internal SettingsEntry PatchSettings(Tenant t, string group, JsonObject patch, HttpContext h)
    {
        if (!t.Settings.TryGetValue(group, out var e)) throw WireError.NotFound("Settings group " + group);
        Wire.CheckVersion(h, e.Version);
        var next = (JsonObject)e.Value.DeepClone();
        var check = new Check();
        foreach (var (key, value) in patch)
        {
            var known = next.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            check.If(known is null, key, "Unknown setting: " + key + ".");
            if (known is not null) next[known] = value?.DeepClone();
        }
        check.ThrowIfAny();
        try
        {
            if (group == "general")
            {
                var errors = next.Deserialize<BusinessProfile>(Wire.Json)!.Validate();
                foreach (var (k, m) in errors) check.If(true, char.ToLowerInvariant(k[0]) + k[1..], m);
            }
            if (group == "vat")
            {
                var v = next.Deserialize<VatBillSettings>(Wire.Json)!;
                check.If(v.Registration is not ("vat" or "turnover_tax" or "none"), "registration", "Pick VAT, turnover tax or none.");
            }
            next.Deserialize<SettingsBootstrap>(Wire.Json);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            check.If(true, group, "A value has the wrong type.");
        }
        check.ThrowIfAny();
        e.Value = next;
        e.Version++;
        Publish(t.Id, "settings", new { group });
        return e;
    }
}

public static class SettingsRoutes
{
    public static void MapSettings(this RouteGroupBuilder api)
    {
        api.MapGet("settings/bootstrap", (HttpContext h, ServerState s) =>
            s.Run(h, null, c => c.Tenant.Bootstrap()));

        api.MapGet("settings/{group}", (HttpContext h, ServerState s, string group) =>
            s.Run(h, null, c => c.Tenant.Settings.TryGetValue(group, out var e)
                ? new { value = e.Value, version = e.Version }
                : throw WireError.NotFound("Settings group " + group)));

        api.MapPatch("settings/{group}", (HttpContext h, ServerState s, string group, JsonObject? body) =>
            s.Run(h, "settings.business", c =>
            {
                var e = s.PatchSettings(c.Tenant, group, body ?? new JsonObject(), h);
                return new { value = e.Value, version = e.Version };
            }));

        api.MapGet("warehouses", (HttpContext h, ServerState s) =>
            s.Run(h, null, c =>
            {
                // A branch of another business (a client that kept it across sign-ins) filters nothing.
                var branch = c.Tenant.Branches.FirstOrDefault(b => b.Id == Wire.Q(h, "branchId"));
                return c.Tenant.Warehouses.Where(w => branch is null || w.BranchId == branch.Id).ToList();
            }));

        api.MapGet("payment-methods", (HttpContext h, ServerState s) =>
            s.Run(h, null, c => c.Tenant.PaymentMethods));
    }
}
