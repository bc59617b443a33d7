// Part of the stand-in for the shop's cloud server: sales, orders for later, returns and receipts.
using System.Globalization;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Core.Pos;

namespace Bramemex.Server;

/// <summary>A sale or sales order as held.</summary>
public sealed class SaleRecord
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>invoice | sales_order.</summary>
    public string DocType { get; set; } = "invoice";
    /// <summary>final | ordered | cancelled.</summary>
    public string Status { get; set; } = "final";
    public string Channel { get; set; } = "pos";
    public string? CustomerId { get; set; }
    public string CustomerName { get; set; } = "Walk-in";
    public bool IsWalkIn { get; set; } = true;
    public string WarehouseId { get; set; } = "";
    public string BranchId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string IssuedAt { get; set; } = "";
    /// <summary>yyyy-MM-dd: when an order is to be ready, or when a credit remainder falls due.</summary>
    public string? DueDate { get; set; }
    public string? Note { get; set; }
    public List<SaleLineRecord> Lines { get; } = new();
    public List<PrintPayment> Payments { get; } = new();
    public List<PrintTax> TaxBreakdown { get; set; } = new();
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal RoundOff { get; set; }
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Returned { get; set; }

    /// <summary>What the customer still owes on it (negative = the shop owes them).</summary>
    public decimal Due => Total - Returned - Paid;
}

public sealed class SaleLineRecord
{
    public string Id { get; set; } = "";
    public string VariationId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? VariationName { get; set; }
    public string UnitName { get; set; } = "";
    /// <summary>Base units in one of the line's units (a box of 12 → 12).</summary>
    public decimal Multiplier { get; set; } = 1m;
    public bool ManageStock { get; set; }
    /// <summary>Sold, in the line's unit.</summary>
    public decimal Qty { get; set; }
    public decimal ReturnedQty { get; set; }
    public decimal UnitPriceIncTax { get; set; }
    public decimal DiscountPerUnit { get; set; }
    /// <summary>Before the order discount.</summary>
    public decimal LineTotal { get; set; }
    /// <summary>After this line's share of the order discount: what the buyer paid for it.</summary>
    public decimal NetTotal { get; set; }
    public string? StaffId { get; set; }
    public List<string> Serials { get; } = new();
    public List<string> ReturnedSerials { get; } = new();

    public decimal Left => Qty - ReturnedQty;

    /// <summary>The unit (when not the base one) and the serials still out, e.g. "Box · IMEI/SN: a, b".</summary>
    public string? Note(bool subUnit)
    {
        var serials = Serials.Except(ReturnedSerials).ToList();
        var parts = new[] { subUnit ? UnitName : null, serials.Count > 0 ? "IMEI/SN: " + string.Join(", ", serials) : null }
            .Where(p => !string.IsNullOrEmpty(p)).ToList();
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }
}

public sealed partial class Tenant
{
    public List<SaleRecord> Sales { get; } = new();
    /// <summary>Customers' advance wallets, by contact id (the Contacts area tops them up).</summary>
    public Dictionary<string, decimal> Wallets { get; } = new();
    public List<SaleReturnRecord> SaleReturns { get; } = new();

    public SaleRecord Sale(string id) => Sales.FirstOrDefault(s => s.Id == id) ?? throw WireError.NotFound("Sale " + id);

    /// <summary>Moves a customer's balance (positive = they owe more) and lets the tills know.</summary>
    public void AddToBalance(string? contactId, decimal delta)
    {
        if (contactId is null || delta == 0m || Contacts.FirstOrDefault(c => c.Id == contactId) is not { IsDefault: false } c) return;
        c.Balance = Wire.Money(Wire.D(c.Balance) + delta);
        Touch(c.Id);
    }

    /// <summary>
    /// Records payments on a sale: wallet-coded methods draw the customer's wallet down; each
    /// amount goes into the caller's open drawer.
    /// </summary>
    public void TakePayments(Caller c, SaleRecord sale, IEnumerable<SalePaymentInput> payments)
    {
        foreach (var (p, i) in payments.Select((p, i) => (p, i)))
        {
            var amount = Wire.D(p.Amount);
            if (amount == 0m) continue;
            if (amount < 0m) throw WireError.Invalid($"payments[{i}].amount", "A payment must not be negative.");
            var m = Method(p.MethodId);
            if (m.Code == "wallet")
            {
                if (sale.CustomerId is null || Wallets.GetValueOrDefault(sale.CustomerId) < amount)
                    throw WireError.Invalid($"payments[{i}].amount", "The customer's wallet holds less than that.");
                Wallets[sale.CustomerId] -= amount;
            }
            sale.Payments.Add(new PrintPayment { MethodName = m.Name, Amount = Wire.Money(amount), Reference = p.Reference, Status = "posted" });
            sale.Paid += amount;
            OpenRegister(c)?.Receive(m.Id, amount);
        }
        if (sale.Paid > sale.Total + 0.01m) throw WireError.Invalid("payments", "The payments come to more than the total.");
    }

    public void MoveSaleStock(SaleRecord sale, decimal sign)
    {
        foreach (var l in sale.Lines.Where(l => l.ManageStock))
            MoveStock(sale.WarehouseId, l.VariationId, sign * l.Qty * l.Multiplier);
    }
}

/// <summary>A sale return as held.</summary>
public sealed class SaleReturnRecord
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string SaleId { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public decimal Value { get; set; }
    public decimal Refund { get; set; }
    /// <summary>The serials that came back (serials area).</summary>
    public List<string> Serials { get; } = new();
    public string? MethodId { get; set; }
    /// <summary>What came back: sale line id and qty in the line's unit.</summary>
    public List<(string LineId, decimal Qty)> Lines { get; } = new();
}

public sealed partial class ServerState
{
    /// <summary>
    /// Makes a sale from the till's input: lines priced from the catalogue with Core's PosCart
    /// and CartEngine (the client never sends unit prices), a generated number (or the offline
    /// device number), stock moved, payments taken, any remainder put on the customer.
    /// <paramref name="addOns"/>: per line, an amount added to its catalogue unit price (a restaurant line's options).
    /// </summary>
    public SaleRecord CreateSale(Caller c, SaleCreate input, string? number = null, string? saleId = null, bool offline = false, IReadOnlyList<decimal>? addOns = null)
    {
        var t = c.Tenant;
        var settings = t.Bootstrap();
        var check = new Check().Need(input.WarehouseId, "warehouseId", "Pick the warehouse to sell from.")
            .If(input.Lines.Count == 0, "lines", "Add at least one item.")
            .If(input.DocType is not ("invoice" or "sales_order"), "docType", "docType is invoice or sales_order.");
        check.If(!string.IsNullOrEmpty(input.WarehouseId) && t.Warehouses.All(w => w.Id != input.WarehouseId), "warehouseId", "Unknown warehouse.");
        var customer = input.CustomerId is null ? null : t.Contacts.FirstOrDefault(x => x.Id == input.CustomerId);
        check.If(input.CustomerId is not null && customer is null, "customerId", "Unknown customer.");
        var found = input.Lines.Select((l, i) =>
        {
            var v = t.Variation(l.VariationId);
            check.If(v is null, $"lines[{i}].variationId", "Unknown item.").Number(l.Qty, $"lines[{i}].qty", positive: true);
            return v;
        }).ToList();
        check.ThrowIfAny();

        var named = customer is { IsDefault: false } ? customer : null;
        var cart = new PosCart(settings, t.Pricing) { BranchId = c.Branch.Id };
        if (named is not null) cart.Customer = named;
        var sale = new SaleRecord
        {
            Id = saleId ?? NewId("sale"),
            DocType = input.DocType,
            Channel = string.IsNullOrEmpty(input.Channel) ? "pos" : input.Channel,
            CustomerId = named?.Id,
            CustomerName = named?.Name ?? "Walk-in",
            IsWalkIn = named is null,
            WarehouseId = input.WarehouseId,
            BranchId = c.Branch.Id,
            UserId = c.User.Id,
            IssuedAt = Wire.Now(),
        };
        var cartLines = new List<PosCartLine>();
        for (var i = 0; i < input.Lines.Count; i++)
        {
            var (p, v) = found[i]!.Value;
            var l = input.Lines[i];
            var item = t.Item(p, v);
            var unit = l.UnitId is { } u && u != item.UnitId ? t.Units.FirstOrDefault(x => x.Id == u && item.SubUnitIds.Contains(u)) : null;
            if (l.UnitId is { } uid && uid != item.UnitId && unit is null) throw WireError.Invalid($"lines[{i}].unitId", "This item is not sold in that unit.");
            var line = new PosCartLine(item) { Qty = Wire.D(l.Qty), Unit = unit, UnitPrice = cart.PriceFor(item, unit) + (addOns?[i] ?? 0m), Staff = l.StaffId is null ? null : new ServiceStaffOption { Id = l.StaffId } };
            line.DiscountPct = l.Discount is null ? 0m
                : l.Discount.Type == "percent" ? Wire.D(l.Discount.Value)
                : line.UnitPrice > 0 ? Math.Min(100m, Wire.D(l.Discount.Value) / line.UnitPrice * 100m) : 0m;
            if (l.Serials is { } serials) line.Serials.AddRange(serials.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            cart.Lines.Add(line);
            cartLines.Add(line);
        }
        if (input.Discount is { } d && Wire.D(d.Value) > 0)
        {
            cart.OrderDiscount = Wire.D(d.Value);
            cart.OrderDiscountIsPercent = d.Type == "percent";
        }

        CartResult totals;
        try { totals = cart.Totals(); }
        catch (Exception ex) when (ex is CartException or ArgumentException) { throw WireError.Invalid("lines", ex.Message); }

        foreach (var cl in cartLines)
        {
            var r = totals.Lines.First(x => x.Id == cl.Key);
            var lineTotal = Wire.D(r.LineTotal);
            var rec = new SaleLineRecord
            {
                Id = NewId("sl"),
                VariationId = cl.Item.VariationId,
                ProductName = cl.Item.ProductName ?? cl.Item.Name,
                VariationName = cl.Item.VariantName,
                UnitName = cl.Unit?.Name ?? t.Units.FirstOrDefault(x => x.Id == cl.Item.UnitId)?.Name ?? "",
                Multiplier = cl.Unit is null ? 1m : Wire.D(cl.Unit.BaseMultiplier ?? "1"),
                ManageStock = cl.Item.ManageStock,
                Qty = cl.Qty,
                UnitPriceIncTax = Wire.D(r.UnitPriceIncTax),
                DiscountPerUnit = Wire.D(r.DiscountPerUnit),
                LineTotal = lineTotal,
                NetTotal = lineTotal - Wire.D(r.OrderDiscountShare),
                StaffId = cl.Staff?.Id,
            };
            rec.Serials.AddRange(cl.Serials);
            sale.Lines.Add(rec);
        }
        sale.Subtotal = Wire.D(totals.Subtotal);
        sale.Discount = Wire.D(totals.OrderDiscount);
        sale.Tax = Wire.D(totals.TaxTotal);
        sale.RoundOff = Wire.D(totals.RoundOff);
        sale.Total = Wire.D(totals.Total);
        sale.TaxBreakdown = totals.TaxBreakdown.Where(b => Wire.D(b.TaxAmount) != 0m).Select(b => new PrintTax
        {
            Name = (t.Taxes.FirstOrDefault(x => x.Id == b.TaxId)?.Name ?? "VAT " + Wire.D(b.RatePct).ToString("0.##", CultureInfo.InvariantCulture) + "%"),
            TaxAmount = Wire.Money(Wire.D(b.TaxAmount)),
        }).ToList();

        // Online, a total the till did not expect means the two disagree on a price: refuse. An
        // offline sale already happened, so it is kept as the server prices it.
        if (!offline && input.ExpectedTotal is { } expected && Wire.TryDec(expected, out var e) && Math.Abs(e - sale.Total) > 0.005m)
            throw WireError.Invalid("expectedTotal", $"The total is {Wire.Money(sale.Total)} now, not {Wire.Money(e)}. Check the prices and try again.");

        t.TakePayments(c, sale, input.Payments);
        if (sale.Due > 0.01m && named is null && settings.Sales.CreditSaleRequiresCustomer)
            throw WireError.Invalid("customerId", Wire.Money(sale.Due) + " is left unpaid. Choose the customer who owes it.");

        if (sale.DocType == "sales_order")
        {
            sale.Status = "ordered";
            sale.Number = number ?? t.Number("SO");
            sale.DueDate = Wire.Date(DateTimeOffset.UtcNow.AddDays(input.PayTermDays ?? 0));
        }
        else
        {
            sale.Number = number ?? t.Number("INV");
            if (sale.Due > 0.01m) sale.DueDate = Wire.Date(DateTimeOffset.UtcNow.AddDays(input.PayTermDays ?? 0));
            t.MoveSaleStock(sale, -1m);
            t.AddToBalance(sale.CustomerId, sale.Due);
        }
        t.Sales.Add(sale);
        return sale;
    }

    /// <summary>
    /// A queued offline sale from sync/push; the sale id makes a resend a duplicate. It keeps the
    /// cashier who made it (when a member here) and when it was made.
    /// </summary>
    internal SyncCommandResult PushSale(Caller c, OfflineSale sale, PushCommand cmd)
    {
        if (!string.IsNullOrEmpty(sale.SaleId) && c.Tenant.Sales.FirstOrDefault(s => s.Id == sale.SaleId) is { } done)
            return new SyncCommandResult { Status = "duplicate", EntityId = done.Id, Number = done.Number };
        var rec = CreateSale(c, sale, sale.Number, string.IsNullOrEmpty(sale.SaleId) ? null : sale.SaleId, offline: true);
        if (cmd.ActorUserId is { } actor && c.Tenant.Members.ContainsKey(actor)) rec.UserId = actor;
        if (DateTimeOffset.TryParse(cmd.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) rec.IssuedAt = Wire.Stamp(at);
        var r = new SyncCommandResult { Status = "applied", EntityId = rec.Id, Number = rec.Number };
        if (sale.ClientTotal is { } ct && Wire.TryDec(ct, out var total) && Math.Abs(total - rec.Total) > 0.005m) r.Flags.Add("TOTAL_MISMATCH");
        return r;
    }

    public static SaleDetail Detail(SaleRecord s) => new()
    {
        Id = s.Id,
        Number = s.Number,
        Subtotal = Wire.Money(s.Subtotal),
        DiscountAmount = Wire.Money(s.Discount),
        Total = Wire.Money(s.Total),
        PaidTotal = Wire.Money(s.Paid),
        ReturnedTotal = Wire.Money(s.Returned),
        CustomerId = s.CustomerId,
        CustomerName = s.CustomerName,
        DueDate = s.DueDate,
        // Qty is what was sold and ReturnedQty what came back (the client offers Qty − ReturnedQty);
        // LineTotal is the sold total, so LineTotal / Qty stays the unit value.
        Lines = s.Lines.Select(l => new SaleDetailLine
        {
            Id = l.Id,
            ProductName = l.ProductName,
            VariationName = l.VariationName,
            Note = l.Note(l.Multiplier != 1m),
            Qty = Wire.Qty(l.Qty),
            ReturnedQty = Wire.Qty(l.ReturnedQty),
            LineTotal = Wire.Money(l.LineTotal),
        }).ToList(),
    };

    public static SaleListItem Row(SaleRecord s) => new()
    {
        Id = s.Id,
        Number = s.Number,
        IssuedAt = s.IssuedAt,
        CustomerName = s.CustomerName,
        Total = Wire.Money(s.Total - s.Returned),
        Status = s.Status,
        PaymentStatus = s.Due <= 0.005m ? "paid" : s.Paid > 0 ? "partial" : "due",
        DueDate = s.DueDate,
    };

    /// <summary>The all-in print view of one sale.</summary>
    public static PrintableInvoice Printable(Tenant t, SaleRecord s)
    {
        var settings = t.Bootstrap();
        var general = settings.General;
        var branch = t.Branches.FirstOrDefault(b => b.Id == s.BranchId) ?? t.Branches[0];
        var customer = s.CustomerId is null ? null : t.Contacts.FirstOrDefault(c => c.Id == s.CustomerId);
        var layout = t.InvoiceLayouts.FirstOrDefault(l => l.IsDefault) ?? t.InvoiceLayouts.FirstOrDefault();
        var useTaxNumber = string.IsNullOrWhiteSpace(general.VatRegNo) && !string.IsNullOrWhiteSpace(settings.Tax.TaxNumber1);
        return new PrintableInvoice
        {
            Business = new PrintBusiness
            {
                Name = general.BusinessName,
                Address = general.Address ?? "",
                Phone = general.Phone ?? "",
                VatRegLabel = useTaxNumber ? settings.Tax.TaxNumber1Label ?? "BIN" : "BIN",
                VatRegNo = settings.Bin(),
                Currency = general.Currency,
            },
            Branch = new PrintBranch { Name = branch.Name, Address = branch.Address, Phone = branch.Phone },
            Customer = new PrintCustomer
            {
                Name = s.CustomerName,
                Phone = customer?.Phone,
                Address = customer?.Address?.Text(),
                TotalDue = Wire.Money(customer is { IsDefault: false } ? Wire.D(customer.Balance) : 0m),
            },
            Layout = new PrintLayout { Paper = settings.Printing.Paper, Config = layout?.Config ?? new PrintLayoutConfig() },
            Mushak63 = settings.IsMushak(),
            Turnover69 = settings.Vat.Registration == "turnover_tax",
            VatBuyer = string.IsNullOrWhiteSpace(customer?.TaxNumber) || customer.IsDefault ? null
                : new PrintVatBuyer { Name = customer.BusinessName ?? customer.Name, Bin = customer.TaxNumber },
            Sale = new PrintSale
            {
                Number = s.Number,
                DocType = s.DocType,
                IssuedAt = s.IssuedAt,
                CustomerName = s.CustomerName,
                IsWalkIn = s.IsWalkIn,
                Lines = s.Lines.Select(l => new PrintLine
                {
                    ProductName = l.ProductName,
                    VariationName = l.VariationName,
                    Qty = Wire.Qty(l.Qty),
                    UnitName = l.UnitName,
                    UnitPriceIncTax = Wire.Money(l.UnitPriceIncTax),
                    DiscountPerUnit = Wire.Money(l.DiscountPerUnit),
                    LineTotal = Wire.Money(l.LineTotal),
                    Note = l.Note(false),
                }).ToList(),
                Subtotal = Wire.Money(s.Subtotal),
                DiscountAmount = Wire.Money(s.Discount),
                TaxAmount = Wire.Money(s.Tax),
                TaxBreakdown = s.TaxBreakdown,
                RoundOff = Wire.Money(s.RoundOff),
                Total = Wire.Money(s.Total),
                PaidTotal = Wire.Money(s.Paid),
                DueTotal = Wire.Money(Math.Max(0m, s.Due)),
                Payments = s.Payments.ToList(),
                Notes = s.Note,
            },
        };
    }
}

public static class SalesRoutes
{
    private sealed record FulfilBody(List<SalePaymentInput>? Payments);
    private sealed record ReasonBody(string? Reason);
    private sealed record GaveBody(string? CustomerId, string? Amount, string? Note);
    private sealed record ReturnLineBody(string? SaleLineId, string? Qty, List<string>? Serials);
    private sealed record RefundBody(string? MethodId, string? Amount);
    private sealed record ReturnBody(string? SaleId, List<ReturnLineBody>? Lines, string? WarehouseId, RefundBody? Refund);

    public static void MapSales(this RouteGroupBuilder api)
    {
        api.MapPost("sales", (HttpContext h, ServerState s, SaleCreate? body) => s.Run(h, null, c =>
        {
            var sale = body ?? new SaleCreate { Lines = [] };
            var need = sale.DocType == "sales_order" ? "sales.orders" : "pos.access";
            if (!c.Can(need)) throw WireError.Forbidden(need);
            return ServerState.Detail(s.CreateSale(c, sale));
        }));

        api.MapGet("sales", (HttpContext h, ServerState s) => s.Run(h, "sales.view", c =>
        {
            string? docType = Wire.Q(h, "docType"), channel = Wire.Q(h, "channel"), q = Wire.Q(h, "q"), status = Wire.Q(h, "orderStatus");
            var rows = c.Tenant.Sales.AsEnumerable().Reverse().OrderByDescending(x => x.IssuedAt, StringComparer.Ordinal)
                .Where(x => (docType is null || x.DocType == docType) && (channel is null || x.Channel == channel)
                            && (status is null || x.Status == status) && (Wire.Has(x.Number, q) || Wire.Has(x.CustomerName, q)));
            return Wire.Paged(rows.Select(ServerState.Row), h);
        }));

        api.MapGet("sales/service-staff", (HttpContext h, ServerState s) => s.Run(h, null, c =>
            c.Tenant.Members.Values.Where(m => m.IsServiceStaff)
                .Select(m => new ServiceStaffOption { Id = m.UserId, Name = s.Users.First(u => u.Id == m.UserId).Name }).ToList()));

        api.MapGet("sales/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, "sales.view", c =>
            ServerState.Detail(c.Tenant.Sale(id))));

        api.MapGet("sales/{id}/print", (HttpContext h, ServerState s, string id) => s.Run(h, null, c =>
            ServerState.Printable(c.Tenant, c.Tenant.Sale(id))));

        // Hands an order over: payments now (wallet-coded ones draw the advance), stock out, an invoice number.
        api.MapPost("sales/{id}/fulfil", (HttpContext h, ServerState s, string id, FulfilBody? body) => s.Run(h, "sales.orders", c =>
        {
            var t = c.Tenant;
            var sale = t.Sale(id);
            if (sale.Status != "ordered") throw WireError.Conflict("This order was already handed over or cancelled.");
            t.TakePayments(c, sale, body?.Payments ?? []);
            sale.DocType = "invoice";
            sale.Status = "final";
            sale.Number = t.Number("INV");
            sale.IssuedAt = Wire.Now();
            if (sale.Due <= 0.01m) sale.DueDate = null;
            t.MoveSaleStock(sale, -1m);
            t.AddToBalance(sale.CustomerId, sale.Due);
            return ServerState.Detail(sale);
        }));

        api.MapPost("sales/{id}/cancel-order", (HttpContext h, ServerState s, string id, ReasonBody? body) => s.Run(h, "sales.orders", c =>
        {
            var sale = c.Tenant.Sale(id);
            if (sale.Status != "ordered") throw WireError.Conflict("Only an open order can be cancelled.");
            sale.Status = "cancelled";
            sale.Note = body?.Reason;
            return ServerState.Detail(sale);
        }));

        // Counter credit: an amount given to a known customer, as a sale with no lines.
        api.MapPost("sales/gave", (HttpContext h, ServerState s, GaveBody? body) => s.Run(h, "sales.create", c =>
        {
            var t = c.Tenant;
            new Check().Need(body?.CustomerId, "customerId", "Pick the customer.").Number(body?.Amount, "amount", positive: true).ThrowIfAny();
            var customer = t.Contact(body!.CustomerId!);
            if (customer.IsDefault) throw WireError.Invalid("customerId", "Pick a named customer.");
            var amount = Dec.Round(Wire.D(body.Amount), 2);
            var sale = new SaleRecord
            {
                Id = s.NewId("sale"), Number = t.Number("INV"), Channel = "counter", CustomerId = customer.Id, CustomerName = customer.Name,
                IsWalkIn = false, WarehouseId = t.Warehouses[0].Id, BranchId = c.Branch.Id, UserId = c.User.Id, IssuedAt = Wire.Now(),
                Note = body.Note ?? "Given on credit", Subtotal = amount, Total = amount, DueDate = Wire.Today(),
            };
            t.Sales.Add(sale);
            t.AddToBalance(customer.Id, amount);
            return ServerState.Detail(sale);
        }));

        api.MapGet("sale-returns/lookup", (HttpContext h, ServerState s) => s.Run(h, "sales.return", c =>
        {
            var number = Wire.Q(h, "number")?.Trim();
            var sale = c.Tenant.Sales.FirstOrDefault(x => x.DocType == "invoice" && string.Equals(x.Number, number, StringComparison.OrdinalIgnoreCase))
                       ?? throw WireError.NotFound("Bill " + number);
            return ServerState.Detail(sale);
        }));

        // Goods back: stock in, the lines' returned qty up, a refund paid out of the drawer.
        api.MapPost("sale-returns", (HttpContext h, ServerState s, ReturnBody? body) => s.Run(h, "sales.return", c =>
        {
            var t = c.Tenant;
            new Check().Need(body?.SaleId, "saleId", "Pick the bill.").If(body?.Lines is not { Count: > 0 }, "lines", "Pick what comes back.").ThrowIfAny();
            var sale = t.Sale(body!.SaleId!);
            if (sale.DocType != "invoice" || sale.Status != "final") throw WireError.Invalid("saleId", "Only a finished bill takes returns.");
            var check = new Check();
            var picked = body.Lines!.Select((l, i) =>
            {
                var line = sale.Lines.FirstOrDefault(x => x.Id == l.SaleLineId);
                check.If(line is null, $"lines[{i}].saleLineId", "That line is not on this bill.").Number(l.Qty, $"lines[{i}].qty", positive: true);
                if (line is not null && Wire.D(l.Qty) > line.Left) check.If(true, $"lines[{i}].qty", $"Only {Wire.Qty(line.Left)} of {line.ProductName} can still come back.");
                foreach (var serial in l.Serials ?? [])
                    check.If(line is not null && !line.Serials.Except(line.ReturnedSerials).Contains(serial), $"lines[{i}].serials", serial + " was not sold on this line.");
                return (Line: line, Qty: Wire.D(l.Qty), Serials: l.Serials ?? []);
            }).ToList();
            check.ThrowIfAny();
            // Worked out as the program shows it: the bill's amounts as sent, each line's total ÷ qty
            // × the share kept after the bill discount, × qty back, rounded once to cents.
            var subtotal = Dec.Round(sale.Subtotal, 2);
            var kept = subtotal > 0 ? 1m - Dec.Round(sale.Discount, 2) / subtotal : 1m;
            var value = Dec.Round(picked.Sum(p => p.Line!.Qty == 0 ? 0 : p.Qty * (Dec.Round(p.Line.LineTotal, 2) / p.Line.Qty * kept)), 2);
            var refund = body.Refund is { } r ? Wire.D(r.Amount) : 0m;
            var method = refund > 0 ? t.Method(body.Refund!.MethodId ?? "") : null;
            if (refund < 0 || refund > value + 0.01m * picked.Count) throw WireError.Invalid("refund.amount", $"Give back at most {Wire.Money(value)}.");
            var warehouse = body.WarehouseId is { } w && t.Warehouses.Any(x => x.Id == w) ? w : sale.WarehouseId;
            foreach (var (line, qty, serials) in picked)
            {
                line!.ReturnedQty += qty;
                line.ReturnedSerials.AddRange(serials);
                if (line.ManageStock) t.MoveStock(warehouse, line.VariationId, qty * line.Multiplier);
            }
            var dueBefore = sale.Due;
            sale.Returned += value;
            sale.Paid -= refund;
            t.AddToBalance(sale.CustomerId, sale.Due - dueBefore);
            if (method is not null) t.OpenRegister(c)?.PayOut(method.Id, refund);
            var ret = new SaleReturnRecord { Id = s.NewId("ret"), Number = t.Number("SR"), SaleId = sale.Id, CreatedAt = Wire.Now(), Value = value, Refund = refund, MethodId = method?.Id };
            ret.Serials.AddRange(picked.SelectMany(p => p.Serials));
            ret.Lines.AddRange(picked.Select(p => (p.Line!.Id, p.Qty)));
            t.SaleReturns.Add(ret);
            return new SaleReturnResult { Id = ret.Id, Number = ret.Number };
        }));
    }
}
