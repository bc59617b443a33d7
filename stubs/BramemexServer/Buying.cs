// Part of the stand-in for the shop's cloud server: purchases from suppliers, expense categories and expenses.
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Server;

/// <summary>A purchase (supplier bill) as held.</summary>
public sealed class PurchaseRecord
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string WarehouseId { get; set; } = "";
    /// <summary>The supplier's bill number.</summary>
    public string? RefNo { get; set; }
    /// <summary>received | ordered.</summary>
    public string Status { get; set; } = "received";
    public string CreatedAt { get; set; } = "";
    public string? ReceivedAt { get; set; }
    public List<PurchaseLineRecord> Lines { get; } = new();
    /// <summary>Paid with the purchase itself.</summary>
    public List<PrintPayment> Payments { get; } = new();
    public decimal Total { get; set; }
    /// <summary>With the purchase and later against it (payments/contact).</summary>
    public decimal Paid { get; set; }

    public decimal Due => Total - Paid;
}

public sealed class PurchaseLineRecord
{
    public string VariationId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public List<string> Serials { get; } = new();
}

/// <summary>An expense as held.</summary>
public sealed class ExpenseRecord
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? Note { get; set; }
    public List<(string CategoryId, string? Description, decimal Amount)> Items { get; } = new();
    public List<PrintPayment> Payments { get; } = new();
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public string Status { get; set; } = "final";
}

public sealed partial class Tenant
{
    public List<PurchaseRecord> Purchases { get; } = new();
    public List<ExpenseCategoryItem> ExpenseCategories { get; } = new();
    public List<ExpenseRecord> Expenses { get; } = new();

    /// <summary>
    /// Money paid out now for a purchase or an expense, checked. It is back-office money: the till's
    /// drawer is not touched. Returns what was paid, as printed payments.
    /// </summary>
    public List<PrintPayment> PayNow(List<SalePaymentInput> payments, decimal total)
    {
        var check = new Check();
        var methods = payments.Select((p, i) =>
        {
            check.Number(p.Amount, $"payments[{i}].amount");
            var m = PaymentMethods.FirstOrDefault(x => x.Id == p.MethodId);
            check.If(m is null && Wire.D(p.Amount) > 0, $"payments[{i}].methodId", "Pick a payment method this business has.");
            return m;
        }).ToList();
        check.If(payments.Sum(p => Wire.D(p.Amount)) > total + 0.005m, "payments", "The payments come to more than the total.").ThrowIfAny();
        return payments.Zip(methods).Where(x => Wire.D(x.First.Amount) > 0)
            .Select(x => new PrintPayment { MethodName = x.Second!.Name, Amount = Wire.Money(Wire.D(x.First.Amount)), Reference = x.First.Reference, Status = "posted" }).ToList();
    }

    /// <summary>Goods in: stock up in the purchase's warehouse, and each line's unit cost (before VAT) the item's new cost price.</summary>
    public void Receive(PurchaseRecord p)
    {
        foreach (var l in p.Lines)
        {
            MoveStock(p.WarehouseId, l.VariationId, l.Qty);
            var (product, v) = Variation(l.VariationId)!.Value;
            Cost(product, v, l.UnitCost, includesTax: false);
            Touch(product.Id);
        }
        p.Status = "received";
        p.ReceivedAt = Wire.Now();
    }
}

public sealed partial class ServerState
{
    internal sealed record PurchaseLineBody(string? VariationId, string? Qty, string? UnitCost, List<string>? Serials);
    internal sealed record PurchaseBody(string? ContactId, string? WarehouseId, string? RefNo, string? Status, List<PurchaseLineBody>? Lines, List<SalePaymentInput>? Payments);
    internal sealed record ExpenseItemBody(string? CategoryId, string? Description, string? Amount);
    internal sealed record ExpenseBody(string? Description, List<ExpenseItemBody>? Items, List<SalePaymentInput>? Payments);

    internal static DocCreated Created(string id, string number, decimal total, decimal paid) =>
        new() { Id = id, Number = number, Total = Wire.Money(total), DueTotal = Wire.Money(total - paid) };

    /// <summary>The shop's supplier and two expense categories.</summary>
    private void SeedBuying(Tenant t)
    {
        var supplier = new ContactItem
        {
            Id = NewId("con"), Type = "supplier", Code = t.Number("S"), Name = "Dhaka Traders", BusinessName = "Dhaka Traders",
            Phone = "01911000001", Balance = "0.00", Version = 1,
        };
        t.Contacts.Add(supplier);
        t.Touch(supplier.Id);
        t.ExpenseCategories.AddRange([new ExpenseCategoryItem { Id = NewId("ecat"), Name = "Rent" }, new ExpenseCategoryItem { Id = NewId("ecat"), Name = "Utilities" }]);
    }

    /// <summary>
    /// A supplier bill priced with Core's PurchaseEngine: paid now or not, stock in when
    /// received, the rest owed to the supplier (their balance goes down).
    /// </summary>
    internal DocCreated CreatePurchase(Caller c, PurchaseBody body)
    {
        var t = c.Tenant;
        var supplier = t.Contacts.FirstOrDefault(x => x.Id == body.ContactId && x.Type == "supplier");
        var lines = body.Lines ?? [];
        var check = new Check().If(supplier is null, "contactId", "Choose the supplier.")
            .If(t.Warehouses.All(w => w.Id != body.WarehouseId), "warehouseId", "Pick the warehouse the goods go to.")
            .If(body.Status is not ("received" or "ordered"), "status", "status is received or ordered.")
            .If(lines.Count == 0, "lines", "Add at least one item.");
        foreach (var (l, i) in lines.Select((l, i) => (l, i)))
        {
            var pv = t.Variation(l.VariationId);
            check.If(pv is null, $"lines[{i}].variationId", "Unknown item.").Number(l.Qty, $"lines[{i}].qty", positive: true).Number(l.UnitCost, $"lines[{i}].unitCost");
            if (pv is { } x && x.P.TrackSerial)
                check.If((l.Serials ?? []).Distinct().Count() != Wire.D(l.Qty), $"lines[{i}].serials", $"{x.P.Detail.Name}: enter {Wire.D(l.Qty):0.##} IMEI / serial numbers, one for each unit.");
        }
        check.ThrowIfAny();

        var priced = PurchaseEngine.Calculate(new PurchaseInput
        {
            Lines = lines.Select(l => new PurchaseLineInput { Qty = l.Qty!, UnitCost = l.UnitCost! }).ToList(),
        });
        var p = new PurchaseRecord
        {
            Id = NewId("pur"), SupplierId = supplier!.Id, SupplierName = supplier.Name, WarehouseId = body.WarehouseId!,
            RefNo = string.IsNullOrWhiteSpace(body.RefNo) ? null : body.RefNo.Trim(), CreatedAt = Wire.Now(),
            Total = Dec.Round(Wire.D(priced.Total), 2),
        };
        foreach (var (l, r) in lines.Zip(priced.Lines))
        {
            var (product, variation) = t.Variation(l.VariationId)!.Value;
            var line = new PurchaseLineRecord
            {
                VariationId = variation.Id, ProductName = t.Item(product, variation).Name,
                Qty = Wire.D(l.Qty), UnitCost = Wire.D(r.NetUnitCost), LineTotal = Wire.D(r.LineTotal),
            };
            line.Serials.AddRange((l.Serials ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            p.Lines.Add(line);
        }
        var payments = body.Payments ?? [];
        if (payments.Any(x => Wire.D(x.Amount) > 0) && !c.Can("purchases.payments") && !c.Can("payments.create"))
            throw WireError.Forbidden("purchases.payments");
        p.Payments.AddRange(t.PayNow(payments, p.Total));
        p.Paid = p.Payments.Sum(x => Wire.D(x.Amount));
        p.Number = t.Number("PUR");
        if (body.Status == "received") t.Receive(p);
        else p.Status = "ordered";
        t.Purchases.Add(p);
        t.AddToBalance(supplier.Id, -p.Due);
        return Created(p.Id, p.Number, p.Total, p.Paid);
    }

    /// <summary>An expense: items by category, paid now or left due.</summary>
    internal DocCreated CreateExpense(Caller c, ExpenseBody body)
    {
        var t = c.Tenant;
        var items = body.Items ?? [];
        var check = new Check().If(items.Count == 0, "items", "Enter the amount.");
        foreach (var (it, i) in items.Select((it, i) => (it, i)))
            check.If(t.ExpenseCategories.All(x => x.Id != it.CategoryId), $"items[{i}].categoryId", "Choose a category, or type a new one.")
                 .Number(it.Amount, $"items[{i}].amount", positive: true);
        check.ThrowIfAny();
        var e = new ExpenseRecord
        {
            Id = NewId("exp"), CreatedAt = Wire.Now(), Note = string.IsNullOrWhiteSpace(body.Description) ? null : body.Description.Trim(),
            Total = Dec.Round(items.Sum(it => Wire.D(it.Amount)), 2),
        };
        e.Items.AddRange(items.Select(it => (it.CategoryId!, it.Description, Wire.D(it.Amount))));
        e.Payments.AddRange(t.PayNow(body.Payments ?? [], e.Total));
        e.Paid = e.Payments.Sum(x => Wire.D(x.Amount));
        e.Number = t.Number("EXP");
        t.Expenses.Add(e);
        return Created(e.Id, e.Number, e.Total, e.Paid);
    }
}

public static class BuyingRoutes
{
    private sealed record StatusBody(string? Status);
    private sealed record NameBody(string? Name);

    public static void MapBuying(this RouteGroupBuilder api)
    {
        api.MapGet("purchases", (HttpContext h, ServerState s) => s.Run(h, "purchases.view", c =>
        {
            var q = Wire.Q(h, "q");
            var dueOnly = Wire.Q(h, "paymentStatus") == "due";
            var rows = c.Tenant.Purchases.AsEnumerable().Reverse()
                .Where(p => (!dueOnly || p.Due > 0.005m) && (Wire.Has(p.Number, q) || Wire.Has(p.SupplierName, q) || Wire.Has(p.RefNo, q)))
                .Select(p => new PurchaseRow
                {
                    Id = p.Id, Number = p.Number, SupplierName = p.SupplierName, Date = p.CreatedAt[..10], Status = p.Status,
                    PaymentStatus = p.Due <= 0.005m ? "paid" : p.Paid > 0 ? "partial" : "due",
                    Total = Wire.Money(p.Total), DueTotal = Wire.Money(p.Due), ItemCount = p.Lines.Count,
                });
            return Wire.Paged(rows, h);
        }));

        api.MapPost("purchases", (HttpContext h, ServerState s, ServerState.PurchaseBody? body) => s.Run(h, "purchases.create", c =>
            s.CreatePurchase(c, body ?? new ServerState.PurchaseBody(null, null, null, null, null, null))));

        // Ordered → received: the goods come in.
        api.MapPost("purchases/{id}/status", (HttpContext h, ServerState s, string id, StatusBody? body) => s.Run(h, "purchases.update_status", c =>
        {
            var p = c.Tenant.Purchases.FirstOrDefault(x => x.Id == id) ?? throw WireError.NotFound("Purchase " + id);
            new Check().If(body?.Status != "received", "status", "A purchase can only be marked received.").ThrowIfAny();
            if (p.Status != "ordered") throw WireError.Conflict(p.Number + " was already received.");
            c.Tenant.Receive(p);
            return ServerState.Created(p.Id, p.Number, p.Total, p.Paid);
        }));

        api.MapGet("expense-categories", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.ExpenseCategories));

        // The same name again gives the category already there.
        api.MapPost("expense-categories", (HttpContext h, ServerState s, NameBody? body) => s.Run(h, "expenses.create", c =>
        {
            new Check().Need(body?.Name, "name", "Type the new category's name.").ThrowIfAny();
            var name = body!.Name!.Trim();
            var cat = c.Tenant.ExpenseCategories.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (cat is null) c.Tenant.ExpenseCategories.Add(cat = new ExpenseCategoryItem { Id = s.NewId("ecat"), Name = name });
            return cat;
        }));

        api.MapGet("expenses", (HttpContext h, ServerState s) => s.Run(h, "expenses.view", c =>
            Wire.Paged(c.Tenant.Expenses.AsEnumerable().Reverse().Select(e => new ExpenseRow
            {
                Id = e.Id, Number = e.Number, Date = e.CreatedAt[..10], Note = e.Note, Total = Wire.Money(e.Total),
                DueTotal = Wire.Money(e.Total - e.Paid), Status = e.Status,
                CategoryNames = e.Items.Select(i => c.Tenant.ExpenseCategories.First(x => x.Id == i.CategoryId).Name).Distinct().ToList(),
            }), h)));

        api.MapPost("expenses", (HttpContext h, ServerState s, ServerState.ExpenseBody? body) => s.Run(h, "expenses.create", c =>
            s.CreateExpense(c, body ?? new ServerState.ExpenseBody(null, null, null))));
    }
}
