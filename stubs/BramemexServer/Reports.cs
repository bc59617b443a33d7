// Part of the stand-in for the shop's cloud server: the dashboard and the reports (sales, VAT, stock value), worked out from what is held.
using System.Globalization;
using Bramemex.Core.Api;

namespace Bramemex.Server;

/// <summary>One sold line, or what a bill holds beyond its lines (round-off, an amount sold without items), with its VAT and cost.</summary>
public sealed record SaleFact(SaleRecord Sale, SaleLineRecord? Line, string? TaxId, decimal Qty, decimal Revenue, decimal Tax, decimal Cost)
{
    public string Day => Sale.IssuedAt[..10];
}

public static class Reports
{
    /// <summary>Finished bills issued within [from, to].</summary>
    public static IEnumerable<SaleRecord> Bills(Tenant t, string from, string to) =>
        t.Sales.Where(s => s.DocType == "invoice" && s.Status == "final" && Books.In(s.IssuedAt[..10], from, to));

    /// <summary>
    /// What the bills of [from, to] sold: revenue without VAT, the VAT, the cost. With
    /// <paramref name="net"/> only what was not returned since counts.
    /// </summary>
    public static List<SaleFact> Facts(Tenant t, string from, string to, bool net)
    {
        var facts = new List<SaleFact>();
        foreach (var s in Bills(t, from, to))
        {
            var taxes = Books.LineTaxes(t, s);
            var mine = s.Lines.Select((l, i) =>
            {
                var part = !net ? 1m : l.Qty == 0m ? 0m : l.Left / l.Qty;
                return new SaleFact(s, l, t.Variation(l.VariationId)?.P.Detail.TaxId, l.Qty * part,
                    (l.NetTotal - taxes[i]) * part, taxes[i] * part, Books.Cost(t, l, l.Qty * part));
            }).ToList();
            // Returns come off lines only, so this part is never returned.
            var tax = s.Tax - taxes.Sum();
            var revenue = s.Total - s.Lines.Sum(l => l.NetTotal) - tax;
            if (Math.Abs(revenue) >= 0.005m || Math.Abs(tax) >= 0.005m) mine.Add(new SaleFact(s, null, null, 0m, revenue, tax, 0m));
            facts.AddRange(mine);
        }
        return facts;
    }

    private static string Pct(decimal part, decimal whole) => (part / whole * 100m).ToString("0.#", CultureInfo.InvariantCulture);

    private static SalesReportRow Row(string key, string label, IEnumerable<(SaleFact F, decimal W)> xs)
    {
        var list = xs.ToList();
        decimal revenue = list.Sum(x => x.F.Revenue * x.W), cost = list.Sum(x => x.F.Cost * x.W);
        return new SalesReportRow
        {
            Key = key, Label = label, Invoices = list.Select(x => x.F.Sale.Id).Distinct().Count(),
            Qty = Wire.Qty(list.Sum(x => x.F.Qty * x.W)), Revenue = Wire.Money(revenue), Tax = Wire.Money(list.Sum(x => x.F.Tax * x.W)),
            Cost = Wire.Money(cost), Profit = Wire.Money(revenue - cost), Margin = revenue == 0m ? null : Pct(revenue - cost, revenue),
        };
    }

    /// <summary>A bill's payments as shares of it; what is still owed is "Due".</summary>
    private static List<(string Name, decimal W)> PaidBy(SaleRecord s)
    {
        var paid = s.Payments.Where(p => p.Status == "posted").Select(p => (Name: p.MethodName, Amount: Wire.D(p.Amount))).ToList();
        var due = Math.Max(0m, s.Total - paid.Sum(p => p.Amount));
        if (due > 0m || paid.Count == 0) paid.Add(("Due", Math.Max(due, 1m)));
        var all = paid.Sum(p => p.Amount);
        return paid.Select(p => (p.Name, p.Amount / all)).ToList();
    }

    public static SalesReportInfo Sales(ServerState st, Tenant t, string from, string to, string groupBy)
    {
        var facts = Facts(t, from, to, net: true);
        string Staff(string id) => st.Users.FirstOrDefault(u => u.Id == id)?.Name ?? "—";
        (string, string) Key(SaleFact f)
        {
            var product = f.Line is null ? null : t.Variation(f.Line.VariationId)?.P.Detail;
            return groupBy switch
            {
                "product" => f.Line is null ? ("", "Other (round-off, amounts without items)")
                    : (f.Line.VariationId, f.Line.ProductName + (string.IsNullOrEmpty(f.Line.VariationName) ? "" : " - " + f.Line.VariationName)),
                "category" => (product?.CategoryId ?? "", t.Categories.FirstOrDefault(c => c.Id == product?.CategoryId)?.Name ?? "No category"),
                "customer" => (f.Sale.CustomerId ?? "", f.Sale.CustomerName),
                "staff" => (f.Line?.StaffId ?? f.Sale.UserId, Staff(f.Line?.StaffId ?? f.Sale.UserId)),
                _ => (f.Day, f.Day),
            };
        }
        var weighted = groupBy == "payment_method"
            ? facts.SelectMany(f => PaidBy(f.Sale).Select(p => (Key: (p.Name, p.Name), F: f, p.W)))
            : facts.Select(f => (Key: Key(f), F: f, W: 1m));
        var rows = weighted.GroupBy(x => x.Key).Select(g => Row(g.Key.Item1, g.Key.Item2, g.Select(x => (x.F, x.W))));
        rows = groupBy == "day" ? rows.OrderBy(r => r.Key, StringComparer.Ordinal) : rows.OrderByDescending(r => Wire.D(r.Revenue));
        return new SalesReportInfo
        {
            From = from, To = to, GroupBy = groupBy, Rows = rows.ToList(),
            Totals = Row("", "Total", facts.Select(f => (f, 1m))),
        };
    }

    /// <summary>Σ purchases received within [from, to], as the books post them.</summary>
    private static decimal Purchases(Tenant t, string from, string to) =>
        t.Purchases.Where(p => p.ReceivedAt is not null && Books.In(p.ReceivedAt[..10], from, to)).Sum(p => p.Total);

    public static DashboardInfo Dashboard(Tenant t, string from, string to)
    {
        var books = new Books(t);
        var start = Day(from, "from");
        var days = Day(to, "to").DayNumber - start.DayNumber + 1;
        if (days is < 1 or > 400) throw WireError.Invalid("to", "Pick a period of 1 to 400 days.");
        string D(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string prevTo = D(start.AddDays(-1)), prevFrom = D(start.AddDays(-days));

        KpiValue Money(Func<string, string, decimal> f) => new() { Value = Wire.Money(f(from, to)), Previous = Wire.Money(f(prevFrom, prevTo)) };
        decimal Sold(string a, string b) => Bills(t, a, b).Sum(s => s.Total - s.Returned);
        int Count(string a, string b) => Bills(t, a, b).Count();
        decimal Pl(string a, string b, Func<ProfitLossInfo, string> pick) => Wire.D(pick(books.ProfitLoss(a, b)));

        var facts = Facts(t, from, to, net: true);
        var bills = Bills(t, from, to).ToList();
        return new DashboardInfo
        {
            From = from, To = to,
            Kpis = new DashboardKpis
            {
                Sales = Money(Sold),
                Invoices = new CountKpi { Value = Count(from, to), Previous = Count(prevFrom, prevTo) },
                AverageTicket = Money((a, b) => Count(a, b) == 0 ? 0m : Sold(a, b) / Count(a, b)),
                GrossProfit = Money((a, b) => Pl(a, b, p => p.GrossProfit)),
                NetProfit = Money((a, b) => Pl(a, b, p => p.NetProfit)),
                Expenses = Money((a, b) => Pl(a, b, p => p.TotalExpenses)),
                Purchases = Money((a, b) => Purchases(t, a, b)),
            },
            SalesByDay = Enumerable.Range(0, days).Select(i => D(start.AddDays(i))).Select(d => new DaySales
            {
                Date = d, Sales = Wire.Money(bills.Where(s => s.IssuedAt.StartsWith(d)).Sum(s => s.Total - s.Returned)),
                Profit = Wire.Money(facts.Where(f => f.Day == d).Sum(f => f.Revenue - f.Cost)), Invoices = bills.Count(s => s.IssuedAt.StartsWith(d)),
            }).ToList(),
            ByPaymentMethod = bills.SelectMany(s => s.Payments).Where(p => p.Status == "posted").GroupBy(p => p.MethodName)
                .Select(g => new NamedAmount { Name = g.Key, Amount = Wire.Money(g.Sum(p => Wire.D(p.Amount))) }).ToList(),
            TopProducts = facts.Where(f => f.Line is not null).GroupBy(f => f.Line!.VariationId)
                .Select(g => (Name: g.First().Line!.ProductName + (string.IsNullOrEmpty(g.First().Line!.VariationName) ? "" : " - " + g.First().Line!.VariationName),
                    Qty: g.Sum(f => f.Qty), Revenue: g.Sum(f => f.Revenue)))
                .OrderByDescending(x => x.Revenue).Take(10)
                .Select(x => new TopProduct { Name = x.Name, Qty = Wire.Qty(x.Qty), Revenue = Wire.Money(x.Revenue) }).ToList(),
            Receivable = Wire.Money(t.Contacts.Where(c => c.Type == "customer" && !c.IsDefault).Sum(c => Math.Max(0m, Wire.D(c.Balance)))),
            Payable = Wire.Money(t.Contacts.Where(c => c.Type == "supplier").Sum(c => Math.Max(0m, -Wire.D(c.Balance)))),
            CashInHand = Wire.Money(books.Balance(books.Account(Books.Cash))),
            StockValue = Wire.Money(ServerState.StockRows(t, null).Sum(r => Wire.D(r.StockValue))),
            LowStockCount = ServerState.StockRows(t, null).Count(r => r.IsLow),
        };
    }

    private static DateOnly Day(string value, string path) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : throw WireError.Invalid(path, "Use a date like 2026-01-31.");

    /// <summary>
    /// Output VAT by rate on what was sold; returns as input. Purchases and expenses are input too,
    /// but the program sends them without VAT, so theirs is nil.
    /// </summary>
    public static TaxReportInfo Tax(Tenant t, string from, string to)
    {
        var output = Facts(t, from, to, net: false).GroupBy(f => f.TaxId ?? "").Select(g =>
        {
            var rate = t.Taxes.FirstOrDefault(x => x.Id == g.Key);
            return new TaxLine
            {
                Name = rate?.Name ?? "No VAT", RatePct = rate?.RatePct ?? "0", Taxable = Wire.Money(g.Sum(f => f.Revenue)), Tax = Wire.Money(g.Sum(f => f.Tax)),
            };
        }).OrderByDescending(l => Wire.D(l.RatePct)).ToList();
        var returns = t.SaleReturns.Where(r => Books.In(r.CreatedAt[..10], from, to))
            .Sum(r => t.Sales.FirstOrDefault(s => s.Id == r.SaleId) is { } s ? Books.Back(t, s, r).Tax : 0m);
        var input = new TaxInput { Purchases = Wire.Money(0m), Expenses = Wire.Money(0m), Returns = Wire.Money(returns) };
        decimal outputTotal = output.Sum(l => Wire.D(l.Tax)), inputTotal = returns;
        return new TaxReportInfo
        {
            From = from, To = to, Output = output, Input = input, OutputTotal = Wire.Money(outputTotal),
            InputTotal = Wire.Money(inputTotal), NetPayable = Wire.Money(outputTotal - inputTotal),
        };
    }

    /// <summary>Stock at cost and at selling price (without VAT) by category, brand or item; days of stock from the last 30 days' sales.</summary>
    public static StockValuationInfo StockValue(Tenant t, string groupBy, string? warehouseId)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var sold = Bills(t, today.AddDays(-29).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Wire.Today()).SelectMany(s => s.Lines)
            .GroupBy(l => l.VariationId).ToDictionary(g => g.Key, g => g.Sum(l => l.Left * l.Multiplier));
        var rows = ServerState.StockRows(t, warehouseId).Select(r =>
        {
            var (p, v) = t.Variation(r.VariationId)!.Value;
            var key = groupBy switch
            {
                "brand" => (p.Detail.BrandId ?? "", t.Brands.FirstOrDefault(b => b.Id == p.Detail.BrandId)?.Name ?? "No brand"),
                "item" => (r.VariationId, r.ProductName + (string.IsNullOrEmpty(r.VariationName) ? "" : " - " + r.VariationName)),
                _ => (p.Detail.CategoryId ?? "", r.CategoryName ?? "No category"),
            };
            var qty = Wire.D(r.Qty);
            return (Key: key, Qty: qty, Cost: Wire.D(r.StockValue), Retail: qty * Wire.D(v.SellPrice), Sold: sold.GetValueOrDefault(r.VariationId));
        }).ToList();
        StockValueRow Row(string key, string name, IReadOnlyCollection<(decimal Qty, decimal Cost, decimal Retail, decimal Sold)> xs)
        {
            decimal qty = xs.Sum(x => x.Qty), cost = xs.Sum(x => x.Cost), retail = xs.Sum(x => x.Retail), daily = xs.Sum(x => x.Sold) / 30m;
            return new StockValueRow
            {
                Key = key, Name = name, Items = xs.Count, Qty = Wire.Qty(qty), CostValue = Wire.Money(cost), RetailValue = Wire.Money(retail),
                PotentialProfit = Wire.Money(retail - cost), MarginPct = retail == 0m ? "0" : Pct(retail - cost, retail),
                DaysOfStock = daily > 0m ? (int)Math.Round(Math.Max(0m, qty) / daily) : null,
            };
        }
        var grouped = rows.GroupBy(r => r.Key).Select(g => Row(g.Key.Item1, g.Key.Item2, g.Select(x => (x.Qty, x.Cost, x.Retail, x.Sold)).ToList()))
            .OrderByDescending(r => Wire.D(r.CostValue)).ToList();
        var total = Row("", "Total", rows.Select(x => (x.Qty, x.Cost, x.Retail, x.Sold)).ToList());
        return new StockValuationInfo
        {
            Rows = grouped,
            Totals = new StockValueTotals { Qty = total.Qty, CostValue = total.CostValue, RetailValue = total.RetailValue, PotentialProfit = total.PotentialProfit },
        };
    }

}

public static class ReportsRoutes
{
    public static void MapReports(this RouteGroupBuilder api)
    {
        static string From(HttpContext h) => Wire.Q(h, "from") ?? Wire.Today();
        static string To(HttpContext h) => Wire.Q(h, "to") ?? Wire.Today();

        api.MapGet("dashboard", (HttpContext h, ServerState s) => s.Run(h, "dashboard.view", c => Reports.Dashboard(c.Tenant, From(h), To(h))));

        api.MapGet("reports/sales", (HttpContext h, ServerState s) => s.Run(h, "reports.view", c =>
        {
            var groupBy = Wire.Q(h, "groupBy") ?? "day";
            if (groupBy is not ("day" or "product" or "category" or "customer" or "staff" or "payment_method"))
                throw WireError.Invalid("groupBy", "Group by day, product, category, customer, staff or payment_method.");
            return Reports.Sales(s, c.Tenant, From(h), To(h), groupBy);
        }));

        api.MapGet("reports/tax", (HttpContext h, ServerState s) => s.Run(h, "reports.tax", c => Reports.Tax(c.Tenant, From(h), To(h))));

        api.MapGet("reports/stock-valuation", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            c.Need("reports.stock", "inventory.view");
            return Reports.StockValue(c.Tenant, Wire.Q(h, "groupBy") ?? "category", Wire.Q(h, "warehouseId"));
        }));
    }
}
