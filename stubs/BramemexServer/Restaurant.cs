// Part of the stand-in for the shop's cloud server: the restaurant (floor plan, options, table orders, kitchen tickets, bills).
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Core.Pos;

namespace Bramemex.Server;

/// <summary>A kitchen station: where tickets for its categories go (no categories = everything else).</summary>
public sealed class KitchenStation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PrinterId { get; set; }
    public List<string> CategoryIds { get; set; } = new();
}

/// <summary>A restaurant order as held: Core's <see cref="RestaurantOrder"/> plus its prices.</summary>
public sealed class TableOrder
{
    public RestaurantOrder Order { get; set; } = new();
    /// <summary>Each line's unit price with its options, by line id.</summary>
    public Dictionary<string, decimal> UnitPrices { get; } = new();
    /// <summary>What each line's options add to one unit, by line id.</summary>
    public Dictionary<string, decimal> OptionPrices { get; } = new();
    /// <summary>A pre-bill was printed and nothing changed since: the table shows bill_printed.</summary>
    public bool BillPrinted { get; set; }

    public IEnumerable<RestaurantOrderLine> Live => Order.Lines.Where(l => l.Status != "cancelled");

    /// <summary>Subtotal and counts again after a change, and a new version.</summary>
    public void Changed(bool billStands = false)
    {
        Order.Subtotal = Wire.Money(Live.Sum(l => Wire.D(l.LineTotal)));
        Order.NewCount = Order.Lines.Count(l => l.Status == "new");
        Order.ReadyCount = Order.Lines.Count(l => l.Status == "ready");
        Order.Version++;
        BillPrinted = billStands && BillPrinted;
    }
}

public sealed partial class Tenant
{
    /// <summary>The floor plan; each table's status and order are filled in when it is read.</summary>
    public List<FloorWithTables> Floors { get; } = new();
    public List<ModifierSet> ModifierSets { get; } = new();
    public List<KitchenStation> Stations { get; } = new();
    public List<PrinterInfo> Printers { get; } = new();
    public List<TableOrder> TableOrders { get; } = new();

    public TableOrder TableOrder(string id) =>
        TableOrders.FirstOrDefault(o => o.Order.Id == id) ?? throw WireError.NotFound("Order " + id);

    public TableOrder? OpenOrderAt(string tableId) =>
        TableOrders.FirstOrDefault(o => o.Order.TableId == tableId && o.Order.Status == "open");

    /// <summary>The station a product's tickets go to: the one listing its category, else the catch-all.</summary>
    public KitchenStation? StationFor(string variationId)
    {
        var category = Variation(variationId)?.P.Detail.CategoryId;
        return Stations.FirstOrDefault(s => category is not null && s.CategoryIds.Contains(category))
               ?? Stations.FirstOrDefault(s => s.CategoryIds.Count == 0);
    }
}

public sealed partial class ServerState
{
    /// <summary>Bistro: one floor of four tables, burger extras, one kitchen with its printer on 127.0.0.1:9100.</summary>
    private void SeedRestaurant(Tenant t)
    {
        var printer = new PrinterInfo { Id = NewId("prn"), Name = "Kitchen printer", Host = "127.0.0.1", Port = 9100, Paper = "thermal_80" };
        t.Printers.Add(printer);
        t.Stations.Add(new KitchenStation { Id = NewId("st"), Name = "Kitchen", PrinterId = printer.Id });
        var floor = new FloorWithTables { Id = NewId("flr"), Name = "Ground floor" };
        foreach (var (name, seats) in new[] { ("1", 2), ("2", 4), ("3", 4), ("4", 6) })
            floor.Tables.Add(new PlanTable { Id = NewId("tbl"), Name = name, Seats = seats });
        t.Floors.Add(floor);
        t.ModifierSets.Add(new ModifierSet
        {
            Id = NewId("mset"), Name = "Burger extras", MinSelect = 0, MaxSelect = 2,
            ProductIds = [t.Products.First(p => p.Detail.Sku == "BURGER").Id],
            Options =
            [
                new ModifierOption { Id = NewId("opt"), Name = "Extra cheese", Price = "30.00" },
                new ModifierOption { Id = NewId("opt"), Name = "Bacon", Price = "50.00" },
                new ModifierOption { Id = NewId("opt"), Name = "No onion", Price = "0.00" },
            ],
        });
    }

    /// <summary>The order's bill, priced by the same cart as a sale: catalogue price plus each line's options.</summary>
    internal static CartResult BillTotals(Caller c, TableOrder o)
    {
        var t = c.Tenant;
        var cart = new PosCart(t.Bootstrap(), t.Pricing) { BranchId = c.Branch.Id };
        foreach (var l in o.Live)
        {
            var (p, v) = t.Variation(l.VariationId) ?? throw WireError.Invalid("lines", l.Name + " is no longer sold.");
            var item = t.Item(p, v);
            cart.Lines.Add(new PosCartLine(item) { Qty = Wire.D(l.Qty), UnitPrice = cart.PriceFor(item) + o.OptionPrices[l.Id] });
        }
        if (cart.Lines.Count == 0) throw WireError.Invalid("lines", "Add something to the order first.");
        try { return cart.Totals(); }
        catch (Exception ex) when (ex is CartException or ArgumentException) { throw WireError.Invalid("lines", ex.Message); }
    }

    /// <summary>New lines: options checked against the product's modifier sets, priced from the catalogue.</summary>
    internal void AddLines(Caller c, TableOrder o, List<OrderLineInput> lines)
    {
        var t = c.Tenant;
        var check = new Check().If(lines.Count == 0, "lines", "Add at least one item.");
        var found = lines.Select((l, i) =>
        {
            var pv = t.Variation(l.VariationId);
            check.If(pv is null, $"lines[{i}].variationId", "Unknown item.").Number(l.Qty, $"lines[{i}].qty", positive: true);
            if (pv is not { } x) return (Item: (PosItem?)null, Options: new List<ModifierOption>());
            var sets = t.ModifierSets.Where(s => s.ProductIds.Contains(x.P.Id)).ToList();
            var picked = (l.ModifierOptionIds ?? []).Select(id => (Id: id, Set: sets.FirstOrDefault(s => s.Options.Any(op => op.Id == id && op.IsActive)))).ToList();
            check.If(picked.Any(p => p.Set is null), $"lines[{i}].modifierOptionIds", "That option is not offered for " + x.P.Detail.Name + ".");
            foreach (var s in sets)
            {
                var n = picked.Count(p => p.Set == s);
                check.If(n < s.MinSelect || (s.MaxSelect is { } max && n > max), $"lines[{i}].modifierOptionIds",
                    $"Choose {(s.MaxSelect == 1 ? "one" : s.MinSelect + (s.MaxSelect is { } m ? "–" + m : "+"))} from {s.Name}.");
            }
            return (Item: t.Item(x.P, x.V), Options: picked.Where(p => p.Set is not null).Select(p => p.Set!.Options.First(op => op.Id == p.Id)).ToList());
        }).ToList();
        check.ThrowIfAny();

        var cart = new PosCart(t.Bootstrap(), t.Pricing) { BranchId = c.Branch.Id };
        foreach (var (l, (item, options)) in lines.Zip(found))
        {
            var line = new RestaurantOrderLine
            {
                Id = NewId("ol"), VariationId = item!.VariationId, Name = item.Name, Qty = Wire.Qty(Wire.D(l.Qty)), Note = l.Note,
                Modifiers = options.Select(op => new OrderLineModifier { Name = op.Name, Price = op.Price }).ToList(),
            };
            o.OptionPrices[line.Id] = options.Sum(op => Wire.D(op.Price));
            o.UnitPrices[line.Id] = cart.PriceFor(item) + o.OptionPrices[line.Id];
            line.LineTotal = Wire.Money(Wire.D(l.Qty) * o.UnitPrices[line.Id]);
            o.Order.Lines.Add(line);
        }
        o.Changed();
    }

    /// <summary>New lines become sent; one ticket per kitchen station that gets any.</summary>
    internal List<Kot> Send(Caller c, TableOrder o)
    {
        var t = c.Tenant;
        var fresh = o.Order.Lines.Where(l => l.Status == "new").ToList();
        var tickets = fresh.GroupBy(l => t.StationFor(l.VariationId)).Select(g => new Kot
        {
            Id = NewId("kot"), Number = t.Number("KOT"), Kind = "new", OrderId = o.Order.Id, OrderNumber = o.Order.Number,
            OrderType = o.Order.OrderType, TableName = o.Order.TableName, StationId = g.Key?.Id, StationName = g.Key?.Name,
            PrinterId = g.Key?.PrinterId, WaiterName = c.User.Name, CreatedAt = Wire.Now(),
            Lines = g.Select(l => new KotLine { OrderLineId = l.Id, Name = l.Name, Qty = l.Qty, Modifiers = l.Modifiers.Select(m => m.Name).ToList(), Note = l.Note }).ToList(),
        }).ToList();
        foreach (var l in fresh) l.Status = "sent";
        if (fresh.Count > 0) o.Changed(billStands: true);
        return tickets;
    }
}

public static class RestaurantRoutes
{
    private sealed record OpenBody(string? OrderType, string? TableId, int? Guests);
    private sealed record LinesBody(List<OrderLineInput>? Lines);
    private sealed record QtyBody(string? Qty);
    private sealed record ReasonBody(string? Reason);
    private sealed record SettleBody(string? ExpectedTotal, List<SalePaymentInput>? Payments);

    /// <summary>An order that can still change.</summary>
    private static TableOrder Open(Caller c, string id)
    {
        var o = c.Tenant.TableOrder(id);
        if (o.Order.Status != "open") throw WireError.Conflict("This order is already " + o.Order.Status + ".");
        return o;
    }

    private static RestaurantOrderLine Line(TableOrder o, string lineId) =>
        o.Order.Lines.FirstOrDefault(l => l.Id == lineId) ?? throw WireError.NotFound("Order line " + lineId);

    public static void MapRestaurant(this RouteGroupBuilder api)
    {
        api.MapGet("restaurant/floor-plan", (HttpContext h, ServerState s) => s.Run(h, "restaurant.view", c =>
        {
            foreach (var table in c.Tenant.Floors.SelectMany(f => f.Tables))
            {
                var o = c.Tenant.OpenOrderAt(table.Id);
                table.Status = o is null ? "free" : o.BillPrinted ? "bill_printed" : "occupied";
                table.CurrentOrderId = o?.Order.Id;
                table.Order = o?.Order;
            }
            return new FloorPlan { Floors = c.Tenant.Floors };
        }));

        api.MapGet("restaurant/menu", (HttpContext h, ServerState s) => s.Run(h, "restaurant.view", c =>
            new RestaurantMenu { ModifierSets = c.Tenant.ModifierSets }));

        api.MapGet("printers", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.Printers));

        api.MapGet("restaurant/orders", (HttpContext h, ServerState s) => s.Run(h, "restaurant.view", c =>
        {
            var status = Wire.Q(h, "status");
            return c.Tenant.TableOrders.Where(o => status is null || o.Order.Status == status).Select(o => o.Order).ToList();
        }));

        api.MapGet("restaurant/orders/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, "restaurant.view", c =>
            c.Tenant.TableOrder(id).Order));

        // A dine-in table with an open order gets that order back; otherwise a new one.
        api.MapPost("restaurant/orders", (HttpContext h, ServerState s, OpenBody? body) => s.Run(h, "restaurant.orders", c =>
        {
            var t = c.Tenant;
            var type = body?.OrderType;
            var dineIn = type == "dine_in";
            var table = dineIn ? t.Floors.SelectMany(f => f.Tables).FirstOrDefault(x => x.Id == body!.TableId) : null;
            new Check().If(type is not ("dine_in" or "takeaway" or "delivery"), "orderType", "orderType is dine_in, takeaway or delivery.")
                .If(dineIn && table is null, "tableId", "Pick a table.").ThrowIfAny();
            if (table is not null && t.OpenOrderAt(table.Id) is { } open) return open.Order;
            var o = new TableOrder
            {
                Order = new RestaurantOrder
                {
                    Id = s.NewId("ord"), Number = t.Number("ORD"), OrderType = type!, TableId = table?.Id, TableName = table?.Name,
                    Guests = Math.Max(1, body!.Guests ?? 1), Subtotal = Wire.Money(0), Version = 1,
                },
            };
            t.TableOrders.Add(o);
            return o.Order;
        }));

        api.MapPost("restaurant/orders/{id}/lines", (HttpContext h, ServerState s, string id, LinesBody? body) => s.Run(h, "restaurant.orders", c =>
        {
            var o = Open(c, id);
            s.AddLines(c, o, body?.Lines ?? []);
            return o.Order;
        }));

        // Only a line the kitchen has not seen changes quantity; a sent one is cancelled instead.
        api.MapPatch("restaurant/orders/{id}/lines/{lineId}", (HttpContext h, ServerState s, string id, string lineId, QtyBody? body) => s.Run(h, "restaurant.orders", c =>
        {
            var o = Open(c, id);
            var line = Line(o, lineId);
            new Check().Number(body?.Qty, "qty", positive: true).ThrowIfAny();
            if (line.Status != "new") throw WireError.Conflict(line.Name + " was already sent to the kitchen; cancel it instead.");
            var qty = Wire.D(body!.Qty);
            line.Qty = Wire.Qty(qty);
            line.LineTotal = Wire.Money(qty * o.UnitPrices[line.Id]);
            o.Changed();
            return o.Order;
        }));

        // An unsent line just goes; a sent one needs a reason and the right to void it.
        api.MapPost("restaurant/orders/{id}/lines/{lineId}/cancel", (HttpContext h, ServerState s, string id, string lineId, ReasonBody? body) => s.Run(h, "restaurant.orders", c =>
        {
            var o = Open(c, id);
            var line = Line(o, lineId);
            if (line.Status == "cancelled") return o.Order;
            if (line.Status != "new")
            {
                if (!c.Can("restaurant.void_item")) throw WireError.Forbidden("restaurant.void_item");
                new Check().Need(body?.Reason, "reason", "Say why the sent item is cancelled.").ThrowIfAny();
            }
            line.Status = "cancelled";
            line.Note = string.IsNullOrWhiteSpace(body?.Reason) ? line.Note : body.Reason.Trim();
            o.Changed();
            return o.Order;
        }));

        api.MapPost("restaurant/orders/{id}/send", (HttpContext h, ServerState s, string id) => s.Run(h, "restaurant.orders", c =>
        {
            var o = Open(c, id);
            var tickets = s.Send(c, o);
            return new SendResult { Order = o.Order, Tickets = tickets };
        }));

        api.MapPost("restaurant/orders/{id}/pre-bill", (HttpContext h, ServerState s, string id) => s.Run(h, "restaurant.bill", c =>
        {
            var o = Open(c, id);
            var totals = ServerState.BillTotals(c, o);
            o.BillPrinted = true;
            var bill = new BillPreview
            {
                Subtotal = Wire.Money(Wire.D(totals.Subtotal)), ServiceCharge = Wire.Money(Wire.D(totals.ServiceCharge)),
                Tax = Wire.Money(Wire.D(totals.TaxTotal)), Total = Wire.Money(Wire.D(totals.Total)),
            };
            return new PreBill { Bills = [bill], GrandTotal = bill.Total };
        }));

        // Paid in full with the bill's total: a sale through the same path as POST sales, the table freed.
        api.MapPost("restaurant/orders/{id}/settle", (HttpContext h, ServerState s, string id, SettleBody? body) => s.Run(h, "restaurant.bill", c =>
        {
            var t = c.Tenant;
            var o = Open(c, id);
            var payments = body?.Payments ?? [];
            var check = new Check().Number(body?.ExpectedTotal, "expectedTotal").If(payments.Count == 0, "payments", "Choose how the customer paid.");
            check.ThrowIfAny();
            if (Math.Abs(payments.Sum(p => Wire.D(p.Amount)) - Wire.D(body!.ExpectedTotal)) > 0.005m)
                throw WireError.Invalid("payments", "Take the whole bill: " + Wire.Money(Wire.D(body.ExpectedTotal)) + ".");
            var lines = o.Live.ToList();
            var warehouse = t.Warehouses.FirstOrDefault(w => w.BranchId == c.Branch.Id && w.IsDefault) ?? t.Warehouses[0];
            var sale = s.CreateSale(c, new SaleCreate
            {
                Channel = "pos", WarehouseId = warehouse.Id, ExpectedTotal = body.ExpectedTotal, Payments = payments,
                Lines = lines.Select(l => new SaleLineInput { VariationId = l.VariationId, Qty = l.Qty }).ToList(),
            }, addOns: lines.Select(l => o.OptionPrices[l.Id]).ToList());
            o.Order.Status = "paid";
            o.Order.SaleIds.Add(sale.Id);
            o.Changed();
            return new SettleResult { Order = o.Order, SaleIds = o.Order.SaleIds.ToList() };
        }));
    }
}
