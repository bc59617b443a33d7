// Part of the stand-in for the shop's cloud server: registered tills, their number blocks, and offline sync.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bramemex.Core.Api;
using Bramemex.Core.Offline;

namespace Bramemex.Server;

/// <summary>A registered PC.</summary>
public sealed class DeviceRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Trusted { get; set; }
    public string? BranchId { get; set; }
    public string? WarehouseId { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>Offline receipt numbers of this PC start with it, e.g. "D1-".</summary>
    public string Prefix { get; set; } = "";
    public long NextNumber { get; set; } = 1;
    /// <summary>The last device.status payload it pushed.</summary>
    public JsonElement? LastStatus { get; set; }

    public Device ToDto() => new() { Id = Id, Name = Name, Trusted = Trusted };
}

public sealed partial class Tenant
{
    public List<DeviceRecord> Devices { get; } = new();
    /// <summary>Customers and suppliers (the Contacts area adds its routes over this list).</summary>
    public List<ContactItem> Contacts { get; } = new();
    /// <summary>Sync revision of each changed record (product id or contact id); the cursor is the highest.</summary>
    public Dictionary<string, long> Revs { get; } = new();
    public long Cursor { get; private set; }
    /// <summary>Pushed commands already handled, by command id, with the answer given.</summary>
    public Dictionary<string, SyncCommandResult> Pushed { get; } = new();

    /// <summary>Marks a product or contact changed, so the next sync/pull sends it.</summary>
    public void Touch(string id) => Revs[id] = ++Cursor;

    public ContactItem Contact(string id) =>
        Contacts.FirstOrDefault(c => c.Id == id) ?? throw WireError.NotFound("Contact " + id);

    public ContactItem WalkIn => Contacts.First(c => c.IsDefault);
}

public sealed partial class ServerState
{
    internal sealed record DeviceBody(string? Name, string? Type, string? BranchId, string? WarehouseId, string? AppVersion);
    internal sealed record TrustBody(bool? Trusted);
    internal sealed record BlockBody(int? Count);
    internal sealed record PushBody(List<PushCommand>? Commands);
    internal sealed record PushCommand(string? Id, string? Type, string? CreatedAt, string? ActorUserId, JsonElement Payload);

    /// <summary>PBKDF2 iterations of the roster's PIN verifiers.</summary>
    public int PinIterations { get; set; } = 10_000;

    internal static DeviceRecord DeviceOf(Caller c, string id) =>
        c.Tenant.Devices.FirstOrDefault(d => d.Id == id) ?? throw WireError.NotFound("Device " + id);

    internal object Snapshot(Caller c, HttpContext h)
    {
        var entity = Wire.Q(h, "entity") ?? "items";
        var from = int.TryParse(Wire.Q(h, "after"), out var a) ? a : 0;
        var limit = Wire.Limit(h, 1000);
        var snap = new SyncSnapshot { Cursor = c.Tenant.Cursor };
        int total;
        if (entity == "customers")
        {
            var all = c.Tenant.Contacts.Where(x => x.Type == "customer").ToList();
            snap.Customers = all.Skip(from).Take(limit).ToList();
            total = all.Count;
        }
        else if (entity == "items")
        {
            var all = c.Tenant.Items().ToList();
            snap.Items = all.Skip(from).Take(limit).ToList();
            total = all.Count;
        }
        else throw WireError.Invalid("entity", "entity is items or customers.");
        snap.Next = from + limit < total ? (from + limit).ToString() : null;
        return snap;
    }

    internal object Pull(Caller c, HttpContext h)
    {
        var t = c.Tenant;
        long.TryParse(Wire.Q(h, "cursor"), out var cursor);
        var changed = t.Revs.Where(r => r.Value > cursor).OrderBy(r => r.Value).ToList();
        var page = changed.Take(Wire.Limit(h, 500)).ToList();
        var pull = new SyncPull { NextCursor = page.Count > 0 ? page[^1].Value : Math.Max(cursor, 0), HasMore = page.Count < changed.Count };
        foreach (var (id, _) in page)
        {
            if (t.Products.FirstOrDefault(p => p.Id == id) is { } p)
            {
                if (!p.Detail.IsActive) { pull.Deleted.Products.Add(p.Id); continue; }
                pull.Items.AddRange(p.Detail.Variations.Where(v => v.IsActive).Select(v => t.Item(p, v)));
            }
            else if (t.Contacts.FirstOrDefault(x => x.Id == id) is { } contact)
            {
                if (contact.IsActive) pull.Contacts.Add(contact);
                else pull.Deleted.Contacts.Add(contact.Id);
            }
        }
        return pull;
    }

    /// <summary>Staff who may sell here and have a PIN, with PBKDF2-SHA256 verifiers of it.</summary>
    internal PosRoster Roster(Caller c)
    {
        var now = DateTimeOffset.UtcNow;
        var roster = new PosRoster
        {
            DeviceId = c.DeviceId ?? "",
            BranchId = c.Branch.Id,
            IssuedAt = Wire.Stamp(now),
            ExpiresAt = Wire.Stamp(now.AddDays(7)),
            MaxPinAttempts = 5,
        };
        foreach (var m in c.Tenant.Members.Values)
        {
            var u = Users.First(x => x.Id == m.UserId);
            if (string.IsNullOrEmpty(u.Pin) || !(m.IsOwner || m.Permissions.Contains("pos.access"))) continue;
            var salt = RandomNumberGenerator.GetBytes(16);
            roster.Users.Add(new PosRosterUser
            {
                Id = u.Id,
                Name = u.Name,
                IsOwner = m.IsOwner,
                Permissions = MeFor(c.Tenant, u).Permissions,
                Pin = new OfflinePinVerifier
                {
                    Salt = Convert.ToBase64String(salt),
                    Iterations = PinIterations,
                    Hash = Convert.ToBase64String(PinVerifier.Pbkdf2Sha256(Encoding.UTF8.GetBytes(u.Pin), salt, PinIterations, 32)),
                },
            });
        }
        return roster;
    }

    /// <summary>Applies queued till commands in order, each once: applied, duplicate or rejected.</summary>
    internal SyncPushResponse Push(Caller c, PushBody body)
    {
        var res = new SyncPushResponse();
        foreach (var cmd in body.Commands ?? [])
        {
            var id = cmd.Id ?? "";
            if (c.Tenant.Pushed.TryGetValue(id, out var done) && id.Length > 0)
            {
                res.Results.Add(new SyncCommandResult { Id = id, Status = "duplicate", EntityId = done.EntityId, Number = done.Number });
                continue;
            }
            SyncCommandResult r;
            try
            {
                r = cmd.Type switch
                {
                    "sale.create" => PushSale(c, cmd.Payload.Deserialize<OfflineSale>(Wire.Json)!, cmd),
                    "customer.create" => PushCustomer(c, cmd.Payload),
                    "device.status" => PushStatus(c, cmd.Payload),
                    _ => throw new WireError(422, "UNKNOWN_COMMAND", "Unknown command type " + cmd.Type + "."),
                };
            }
            catch (WireError e)
            {
                r = new SyncCommandResult { Status = "rejected", Code = e.Code, Message = e.Errors is { Count: > 0 } ? e.Errors[0].Message : e.Message };
            }
            catch (JsonException e)
            {
                r = new SyncCommandResult { Status = "rejected", Code = "BAD_PAYLOAD", Message = e.Message };
            }
            r.Id = id;
            // Only what took effect is remembered; a rejected command may come back corrected.
            if (id.Length > 0 && r.Status != "rejected") c.Tenant.Pushed[id] = r;
            res.Results.Add(r);
        }
        return res;
    }

    private SyncCommandResult PushCustomer(Caller c, JsonElement payload)
    {
        string? Str(string name) => payload.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var id = Str("contactId");
        new Check().Need(id, "contactId").Need(Str("firstName"), "firstName", "Enter the customer's name.").ThrowIfAny();
        if (c.Tenant.Contacts.Any(x => x.Id == id)) return new SyncCommandResult { Status = "duplicate", EntityId = id };
        var contact = new ContactItem
        {
            Id = id!,
            Type = "customer",
            Code = c.Tenant.Number("C"),
            Name = Str("firstName")!,
            FirstName = Str("firstName"),
            Phone = Str("phone") ?? "",
            TaxNumber = Str("taxNumber"),
            Address = payload.TryGetProperty("address", out var a) && a.ValueKind == JsonValueKind.Object ? a.Deserialize<ContactAddress>(Wire.Json) : null,
            Balance = Wire.Money(0),
            Version = 1,
        };
        c.Tenant.Contacts.Add(contact);
        c.Tenant.Touch(contact.Id);
        return new SyncCommandResult { Status = "applied", EntityId = contact.Id };
    }

    private static SyncCommandResult PushStatus(Caller c, JsonElement payload)
    {
        if (c.DeviceId is { } d && c.Tenant.Devices.FirstOrDefault(x => x.Id == d) is { } device) device.LastStatus = payload.Clone();
        return new SyncCommandResult { Status = "applied" };
    }
}

public static class DeviceRoutes
{
    public static void MapDevices(this RouteGroupBuilder api)
    {
        api.MapPost("devices", (HttpContext h, ServerState s, ServerState.DeviceBody? body) => s.Run(h, "settings.devices", c =>
        {
            new Check().Need(body?.Name, "name", "Enter a name for this PC.").ThrowIfAny();
            var d = new DeviceRecord
            {
                Id = s.NewId("dev"),
                Name = body!.Name!,
                BranchId = body.BranchId ?? c.Branch.Id,
                WarehouseId = body.WarehouseId,
                AppVersion = body.AppVersion,
                Prefix = "D" + (c.Tenant.Devices.Count + 1) + "-",
            };
            c.Tenant.Devices.Add(d);
            return d.ToDto();
        }));

        api.MapPatch("devices/{id}", (HttpContext h, ServerState s, string id, ServerState.TrustBody? body) => s.Run(h, "settings.devices", c =>
        {
            var d = ServerState.DeviceOf(c, id);
            if (body?.Trusted is { } trusted) d.Trusted = trusted;
            return d.ToDto();
        }));

        api.MapPost("devices/{id}/number-blocks", (HttpContext h, ServerState s, string id, ServerState.BlockBody? body) => s.Run(h, null, c =>
        {
            var d = ServerState.DeviceOf(c, id);
            var count = Math.Clamp(body?.Count ?? 100, 1, 10_000);
            var block = new NumberBlock { Id = s.NewId("blk"), SchemeId = "offline", Prefix = d.Prefix, From = d.NextNumber, To = d.NextNumber + count - 1, Digits = 6 };
            d.NextNumber += count;
            return block;
        }));

        api.MapGet("sync/snapshot", (HttpContext h, ServerState s) => s.Run(h, null, c => s.Snapshot(c, h)));
        api.MapGet("sync/pull", (HttpContext h, ServerState s) => s.Run(h, null, c => s.Pull(c, h)));
        api.MapGet("sync/pos-roster", (HttpContext h, ServerState s) => s.Run(h, null, c => s.Roster(c)));
        api.MapPost("sync/push", (HttpContext h, ServerState s, ServerState.PushBody? body) => s.Run(h, null, c => s.Push(c, body ?? new ServerState.PushBody(null))));

        api.MapGet("sync/stock", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            var wh = Wire.Q(h, "warehouseId") ?? c.Tenant.Warehouses[0].Id;
            var p = c.Tenant.Products.FirstOrDefault(x => x.Id == Wire.Q(h, "productId")) ?? throw WireError.NotFound("Product");
            return new TillStock { Levels = p.Detail.Variations.Select(v => new TillStockLevel { VariationId = v.Id, Qty = Wire.Qty(c.Tenant.StockOf(wh, v.Id)) }).ToList() };
        }));
    }
}
