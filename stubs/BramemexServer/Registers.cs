// Part of the stand-in for the shop's cloud server: cash-drawer sessions and their expected cash.
using Bramemex.Core.Api;

namespace Bramemex.Server;

/// <summary>One drawer session: what came in and went out per payment method.</summary>
public sealed class RegisterRecord
{
    public string Id { get; set; } = "";
    /// <summary>The till it belongs to: the device id, or "user:&lt;id&gt;" for an unregistered PC.</summary>
    public string Key { get; set; } = "";
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string BranchId { get; set; } = "";
    public string Status { get; set; } = "open";
    public string OpenedAt { get; set; } = "";
    public string? ClosedAt { get; set; }
    public string? ClosingNote { get; set; }
    public decimal OpeningCash { get; set; }
    /// <summary>By payment method id.</summary>
    public Dictionary<string, decimal> Received { get; } = new();
    public Dictionary<string, decimal> PaidOut { get; } = new();
    public Dictionary<string, decimal> Counted { get; } = new();
    public List<RegisterMovement> Movements { get; } = new();

    public void Receive(string methodId, decimal amount) => Received[methodId] = Received.GetValueOrDefault(methodId) + amount;

    public void PayOut(string methodId, decimal amount) => PaidOut[methodId] = PaidOut.GetValueOrDefault(methodId) + amount;
}

public sealed partial class Tenant
{
    public List<RegisterRecord> Registers { get; } = new();

    /// <summary>The open drawer of the caller's till, or null.</summary>
    public RegisterRecord? OpenRegister(Caller c) =>
        Registers.FirstOrDefault(r => r.Status == "open" && r.Key == RegisterKey(c));

    public static string RegisterKey(Caller c) => c.DeviceId ?? "user:" + c.User.Id;

    /// <summary>
    /// The session as the client reads it: per method expected = (cash: opening) + received −
    /// paid out; on a closed one, counted and difference too.
    /// </summary>
    public RegisterSession Session(RegisterRecord r)
    {
        var methods = PaymentMethods.Where(m => m.Type == "cash" || r.Received.ContainsKey(m.Id) || r.PaidOut.ContainsKey(m.Id) || r.Counted.ContainsKey(m.Id));
        var totals = methods.Select(m =>
        {
            var expected = (m.Type == "cash" ? r.OpeningCash : 0m) + r.Received.GetValueOrDefault(m.Id) - r.PaidOut.GetValueOrDefault(m.Id);
            decimal? counted = r.Counted.TryGetValue(m.Id, out var n) ? n : r.Status == "closed" ? 0m : null;
            return new RegisterMethodTotal
            {
                MethodId = m.Id,
                MethodName = m.Name,
                MethodType = m.Type,
                Received = Wire.Money(r.Received.GetValueOrDefault(m.Id)),
                PaidOut = Wire.Money(r.PaidOut.GetValueOrDefault(m.Id)),
                Expected = Wire.Money(expected),
                Counted = counted is { } k ? Wire.Money(k) : null,
                Difference = counted is { } d ? Wire.Money(d - expected) : null,
            };
        }).ToList();
        var cash = totals.FirstOrDefault(t => t.MethodType == "cash");
        return new RegisterSession
        {
            Id = r.Id,
            Status = r.Status,
            OpeningCash = Wire.Money(r.OpeningCash),
            OpenedAt = r.OpenedAt,
            ExpectedCash = cash?.Expected ?? Wire.Money(r.OpeningCash),
            Totals = totals,
            Movements = r.Movements.ToList(),
            CountedCash = cash?.Counted,
            CashDifference = cash?.Difference,
            ClosedAt = r.ClosedAt,
            ClosingNote = r.ClosingNote,
            UserName = r.UserName,
        };
    }
}

public static class RegisterRoutes
{
    private sealed record OpenBody(string? OpeningCash);
    private sealed record CountedLine(string? Method, string? Amount);
    private sealed record CloseBody(List<CountedLine>? Counted, string? Note);

    public static void MapRegisters(this RouteGroupBuilder api)
    {
        api.MapGet("registers/current", (HttpContext h, ServerState s) => s.Run(h, null, c =>
            c.Tenant.OpenRegister(c) is { } r ? c.Tenant.Session(r) : throw WireError.NotFound("Open register")));

        api.MapPost("registers/open", (HttpContext h, ServerState s, OpenBody? body) => s.Run(h, "pos.access", c =>
        {
            new Check().Number(body?.OpeningCash, "openingCash").ThrowIfAny();
            if (c.Tenant.OpenRegister(c) is not null) throw WireError.Conflict("This till's register is already open.");
            var r = new RegisterRecord
            {
                Id = s.NewId("reg"),
                Key = Tenant.RegisterKey(c),
                UserId = c.User.Id,
                UserName = c.User.Name,
                BranchId = c.Branch.Id,
                OpenedAt = Wire.Now(),
                OpeningCash = Wire.D(body!.OpeningCash),
            };
            c.Tenant.Registers.Add(r);
            return c.Tenant.Session(r);
        }));

        api.MapPost("registers/current/close", (HttpContext h, ServerState s, CloseBody? body) => s.Run(h, "pos.access", c =>
        {
            var r = c.Tenant.OpenRegister(c) ?? throw WireError.NotFound("Open register");
            var check = new Check().If(body?.Counted is null, "counted", "Count the drawer first.");
            var lines = body?.Counted ?? [];
            for (var i = 0; i < lines.Count; i++)
            {
                check.Need(lines[i].Method, $"counted[{i}].method", "Pick the payment method.").Number(lines[i].Amount, $"counted[{i}].amount");
                check.If(lines[i].Method is { } m && c.Tenant.PaymentMethods.All(x => x.Id != m), $"counted[{i}].method", "Unknown payment method.");
            }
            check.ThrowIfAny();
            foreach (var l in lines) r.Counted[l.Method!] = Wire.D(l.Amount);
            r.Status = "closed";
            r.ClosedAt = Wire.Now();
            r.ClosingNote = string.IsNullOrWhiteSpace(body!.Note) ? null : body.Note.Trim();
            return c.Tenant.Session(r);
        }));

        api.MapGet("registers", (HttpContext h, ServerState s) => s.Run(h, "pos.view_register", c =>
            Wire.Paged(c.Tenant.Registers.OrderByDescending(r => r.OpenedAt).Select(c.Tenant.Session), h, 30)));

        api.MapGet("registers/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, "pos.view_register", c =>
            c.Tenant.Session(c.Tenant.Registers.FirstOrDefault(r => r.Id == id) ?? throw WireError.NotFound("Register"))));
    }
}
