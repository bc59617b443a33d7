// Part of the stand-in for the shop's cloud server: money and accounting (payments, cheques, the chart of accounts, ledgers and statements).
using System.Text.Json.Serialization;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Server;

/// <summary>An account of the chart. Codes are fixed; mobile wallets get one account per method.</summary>
public sealed record Account(string Code, string Name, string Type, string? Parent = null, string? Key = null, bool Group = false)
{
    public string Id => "acc-" + Code;

    /// <summary>Assets and expenses grow with debits, the rest with credits.</summary>
    public bool DebitSide => Type is "asset" or "expense";

    public LedgerAccount ToDto(decimal balance) => new()
    {
        Id = Id, Code = Code, Name = Name, Type = Type, ParentId = Parent is null ? null : "acc-" + Parent,
        IsGroup = Group, SystemKey = Key, Balance = Wire.Money(balance),
    };
}

/// <summary>One side of a journal entry: a debit (positive) or a credit (negative) on an account.</summary>
public sealed record Posting(string Stamp, string? Number, string? Contact, string Memo, string Account, decimal Amount)
{
    public string Date => Stamp[..10];
}

/// <summary>
/// A movement of money as the payments list shows it, read off the document it belongs to.
/// <c>Other</c> is the account on the far side (receivable, advances, payable, an expense);
/// <c>Undo</c> puts the document back as if the money never moved (a void, a bounced cheque).
/// </summary>
public sealed record MoneyMove(string Id, string Number, string Direction, PaymentMethod Method, decimal Amount, string At,
    string? Contact, string? Reference, string Purpose, string Other, Action<string> Undo);

/// <summary>What became of a payment after it was made: voided, or (a cheque) deposited, cleared, bounced.</summary>
public sealed class PaymentState
{
    public string? VoidedAt { get; set; }
    public string? VoidReason { get; set; }
    /// <summary>Cheques: pending | deposited | cleared | bounced.</summary>
    public string Cheque { get; set; } = "pending";
    public string? DepositAccount { get; set; }
    public string? ClearedAt { get; set; }
    public string? BounceReason { get; set; }
    public int Version { get; set; } = 1;
}

/// <summary>A stock adjustment as made (the catalogue area records it).</summary>
public sealed record AdjustmentRecord(string Number, string At, string Reason, decimal Value, string? Note = null);

public sealed partial class Tenant
{
    /// <summary>The day this business started in the stand-in; opening balances are dated then.</summary>
    public string OpenedAt { get; } = Wire.Today() + "T00:00:00.000Z";
    /// <summary>Voids and cheque progress by payment id (the payments themselves live in their documents).</summary>
    public Dictionary<string, PaymentState> PaymentStates { get; } = new();
    public List<AdjustmentRecord> Adjustments { get; } = new();

    /// <summary>The chart of accounts: fixed accounts, one per mobile-wallet payment method and one per expense category.</summary>
    public List<Account> Chart()
    {
        var chart = new List<Account>
        {
            new("1000", "Assets", "asset", Group: true),
            new("1100", "Cash in hand", "asset", "1000", "CASH"),
            new("1200", "Bank accounts", "asset", "1000", "BANK", true),
            new("1210", "Main bank account", "asset", "1200"),
            new("1300", "Mobile wallets", "asset", "1000", "MFS_WALLET", true),
            new("1400", "Cheques in hand", "asset", "1000", "CHEQUES_IN_HAND"),
            new("1500", "Accounts receivable", "asset", "1000", "RECEIVABLE"),
            new("1600", "Stock", "asset", "1000", "STOCK"),
            new("2000", "Liabilities", "liability", Group: true),
            new("2100", "Accounts payable", "liability", "2000", "PAYABLE"),
            new("2200", "Customer advances", "liability", "2000", "CUSTOMER_ADVANCES"),
            new("2300", "VAT payable", "liability", "2000", "VAT_PAYABLE"),
            new("2400", "Cheques issued", "liability", "2000", "CHEQUES_ISSUED"),
            new("3000", "Equity", "equity", Group: true),
            new("3100", "Owner's capital", "equity", "3000", "CAPITAL"),
            new("4000", "Income", "income", Group: true),
            new("4100", "Sales", "income", "4000", "SALES"),
            new("4200", "Sales returns", "income", "4000", "SALES_RETURNS"),
            new("5000", "Cost of sales", "expense", Group: true),
            new("5100", "Cost of goods sold", "expense", "5000", "COGS"),
            new("6000", "Expenses", "expense", Group: true),
            new("6100", "Stock adjustments", "expense", "6000"),
            new("6200", "Cash short and over", "expense", "6000"),
        };
        chart.AddRange(PaymentMethods.Where(m => m.Type == "mfs").Select((m, i) => new Account(MfsCode(i), m.Name, "asset", "1300")));
        chart.AddRange(ExpenseCategories.Select((x, i) => new Account(ExpenseCode(i), x.Name, "expense", "6000")));
        return chart.OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
    }

    private static string MfsCode(int i) => "13" + (i + 1).ToString("00");

    /// <summary>The expense account of a category: one per category, under Expenses.</summary>
    public string ExpenseCode(int i) => "63" + (i + 1).ToString("00");

    /// <summary>Where a payment method's money sits: cash, bank, its own wallet account, advances (customer wallet), cheques.</summary>
    public string MoneyAccount(PaymentMethod m, string direction) => m switch
    {
        { Code: "wallet" } => Books.Advances,
        { Type: "cash" } => Books.Cash,
        { Type: "mfs" } => MfsCode(Math.Max(0, PaymentMethods.Where(x => x.Type == "mfs").ToList().FindIndex(x => x.Id == m.Id))),
        { Type: "cheque" } => direction == "in" ? Books.ChequesIn : Books.ChequesOut,
        _ => Books.Bank,
    };

    /// <summary>A payment method by the name a document kept, or a cash stand-in for one since removed.</summary>
    public PaymentMethod MethodNamed(string name) =>
        PaymentMethods.FirstOrDefault(m => m.Name == name) ?? new PaymentMethod { Name = name, Type = "cash" };
}

/// <summary>
/// The books, worked out when asked: every document the stand-in holds is read into journal
/// postings (one method per kind of document), then every payment into its money account.
/// </summary>
public sealed class Books
{
    public const string Cash = "1100", Bank = "1210", ChequesIn = "1400", Receivable = "1500", Stock = "1600", Payable = "2100",
        Advances = "2200", Vat = "2300", ChequesOut = "2400", Capital = "3100", SalesIncome = "4100", SalesReturns = "4200",
        Cogs = "5100", StockAdjust = "6100", CashOverShort = "6200";

    private readonly Tenant _t;
    public List<Account> Chart { get; }
    /// <summary>Both sides of every entry, oldest first.</summary>
    public List<Posting> Postings { get; private set; } = new();
    public List<MoneyMove> Moves { get; } = new();

    public Books(Tenant t)
    {
        _t = t;
        Chart = t.Chart();
        SaleEntries();
        ReturnEntries();
        AdjustmentEntries();
        RegisterEntries();
        PurchaseEntries();
        ExpenseEntries();
        ContactPaymentEntries();
        WalletTopUpEntries();
        PaymentEntries();
        OpeningStock();
        Postings = Postings.OrderBy(p => p.Stamp, StringComparer.Ordinal).ToList();
    }

    /// <summary>A balanced entry: debit <paramref name="dr"/>, credit <paramref name="cr"/> (swapped when negative).</summary>
    private void Post(string stamp, string? number, string? contact, string memo, string dr, string cr, decimal amount)
    {
        amount = Dec.Round(amount, 2);
        if (amount == 0m) return;
        if (amount < 0m) (dr, cr, amount) = (cr, dr, -amount);
        Postings.Add(new Posting(stamp, number, contact, memo, dr, amount));
        Postings.Add(new Posting(stamp, number, contact, memo, cr, -amount));
    }

    /// <summary>A sale's VAT spread over its lines by each line's own rate (the sale keeps only the total).</summary>
    public static decimal[] LineTaxes(Tenant t, SaleRecord s) => Dec.Allocate(s.Tax, s.Lines.Select(l =>
    {
        var rate = t.TaxRate(t.Variation(l.VariationId)?.P.Detail.TaxId);
        return l.NetTotal * rate / (100m + rate);
    }).ToList(), 2);

    /// <summary>The VAT and the cost (at today's cost price) of what a return brought back.</summary>
    public static (decimal Tax, decimal Cost) Back(Tenant t, SaleRecord s, SaleReturnRecord r)
    {
        var taxes = LineTaxes(t, s);
        var back = r.Lines.Select(x => s.Lines.FindIndex(l => l.Id == x.LineId) is var i and >= 0 && s.Lines[i].Qty != 0m
            ? (Tax: taxes[i] * x.Qty / s.Lines[i].Qty, Cost: Cost(t, s.Lines[i], x.Qty)) : (Tax: 0m, Cost: 0m)).ToList();
        return (Dec.Round(back.Sum(x => x.Tax), 2), back.Sum(x => x.Cost));
    }

    /// <summary>What <paramref name="qty"/> of a sold line cost, at today's cost price; nothing for items not kept in stock.</summary>
    public static decimal Cost(Tenant t, SaleLineRecord l, decimal qty) =>
        l.ManageStock ? qty * l.Multiplier * Wire.D(t.Variation(l.VariationId)?.V.PurchasePrice) : 0m;

    /// <summary>Sales: a finished bill is income, VAT and goods out at cost; an open order's payments are advances.</summary>
    private void SaleEntries()
    {
        foreach (var s in _t.Sales)
        {
            var who = s.IsWalkIn ? null : s.CustomerName;
            var final = s.DocType == "invoice" && s.Status == "final";
            if (final)
            {
                Post(s.IssuedAt, s.Number, who, "Sale", Receivable, SalesIncome, s.Total - s.Tax);
                Post(s.IssuedAt, s.Number, who, "VAT on sale", Receivable, Vat, s.Tax);
                Post(s.IssuedAt, s.Number, who, "Goods sold, at cost", Cogs, Stock, s.Lines.Sum(l => Cost(_t, l, l.Qty)));
            }
            foreach (var (p, i) in s.Payments.Select((p, i) => (p, i)))
            {
                var amount = Wire.D(p.Amount);
                Moves.Add(new MoneyMove($"{s.Id}-{i + 1}", $"{s.Number}/{i + 1}", "in", _t.MethodNamed(p.MethodName), amount, s.IssuedAt, who,
                    p.Reference, "sale", final ? Receivable : Advances, status =>
                    {
                        p.Status = status;
                        s.Paid -= amount;
                        if (final) _t.AddToBalance(s.CustomerId, amount);
                    }));
            }
        }
    }

    /// <summary>Returns: income and VAT back, goods back into stock at cost, the refund paid out.</summary>
    private void ReturnEntries()
    {
        foreach (var r in _t.SaleReturns)
        {
            if (_t.Sales.FirstOrDefault(x => x.Id == r.SaleId) is not { } s) continue;
            var who = s.IsWalkIn ? null : s.CustomerName;
            var (tax, cost) = Back(_t, s, r);
            Post(r.CreatedAt, r.Number, who, "Goods returned", SalesReturns, Receivable, r.Value - tax);
            Post(r.CreatedAt, r.Number, who, "VAT on returned goods", Vat, Receivable, tax);
            Post(r.CreatedAt, r.Number, who, "Returned goods, at cost", Stock, Cogs, cost);
            if (r.Refund <= 0m) continue;
            var method = _t.PaymentMethods.FirstOrDefault(m => m.Id == r.MethodId) ?? _t.PaymentMethods.First(m => m.Type == "cash");
            Moves.Add(new MoneyMove(r.Id + "-r", r.Number, "out", method, r.Refund, r.CreatedAt, who, null, "refund", Receivable, _ =>
            {
                s.Paid += r.Refund;
                _t.AddToBalance(s.CustomerId, -r.Refund);
            }));
        }
    }

    /// <summary>Stock adjustments: stock found is a gain, stock lost an expense.</summary>
    private void AdjustmentEntries()
    {
        foreach (var a in _t.Adjustments)
            Post(a.At, a.Number, null, "Stock adjustment: " + a.Reason.Replace('_', ' '), Stock, StockAdjust, a.Value);
    }

    /// <summary>Registers: cash counted over or short at close.</summary>
    private void RegisterEntries()
    {
        foreach (var r in _t.Registers.Where(r => r.Status == "closed" && r.ClosedAt is not null))
            Post(r.ClosedAt!, null, r.UserName, "Drawer counted over / short at close", Cash, CashOverShort, Wire.D(_t.Session(r).CashDifference));
    }

    /// <summary>Purchases: goods into stock at cost once received, owed to the supplier; what was paid with it paid out.</summary>
    private void PurchaseEntries()
    {
        foreach (var p in _t.Purchases)
        {
            if (p.ReceivedAt is not null) Post(p.ReceivedAt, p.Number, p.SupplierName, "Goods bought", Stock, Payable, p.Total);
            foreach (var (pay, i) in p.Payments.Select((x, i) => (x, i)))
            {
                var amount = Wire.D(pay.Amount);
                Moves.Add(new MoneyMove($"{p.Id}-{i + 1}", $"{p.Number}/{i + 1}", "out", _t.MethodNamed(pay.MethodName), amount, p.CreatedAt, p.SupplierName,
                    pay.Reference, "purchase", Payable, status =>
                    {
                        pay.Status = status;
                        p.Paid -= amount;
                        _t.AddToBalance(p.SupplierId, -amount);
                    }));
            }
        }
    }

    /// <summary>Expenses: each item on its category's account, the unpaid part owed; what was paid with it paid out.</summary>
    private void ExpenseEntries()
    {
        foreach (var e in _t.Expenses)
        {
            foreach (var (category, text, amount) in e.Items)
            {
                var i = _t.ExpenseCategories.FindIndex(x => x.Id == category);
                Post(e.CreatedAt, e.Number, null, text ?? e.Note ?? _t.ExpenseCategories[i].Name, _t.ExpenseCode(i), Payable, amount);
            }
            foreach (var (pay, i) in e.Payments.Select((x, i) => (x, i)))
            {
                var amount = Wire.D(pay.Amount);
                Moves.Add(new MoneyMove($"{e.Id}-{i + 1}", $"{e.Number}/{i + 1}", "out", _t.MethodNamed(pay.MethodName), amount, e.CreatedAt, null,
                    pay.Reference, "expense", Payable, status =>
                    {
                        pay.Status = status;
                        e.Paid -= amount;
                    }));
            }
        }
    }

    /// <summary>Receipts from customers (off what they owe) and payments to suppliers (off what is owed them).</summary>
    private void ContactPaymentEntries()
    {
        foreach (var r in _t.ContactPayments.Where(x => x.Purpose != "advance"))
        {
            var into = r.Direction == "in";
            Moves.Add(new MoneyMove(r.Id, r.Number, r.Direction, Method(r), r.Amount, r.At, Name(r.ContactId), r.Reference, r.Purpose,
                into ? Receivable : Payable, _ =>
                {
                    if (Method(r).Code == "wallet") _t.Wallets[r.ContactId] = _t.Wallets.GetValueOrDefault(r.ContactId) + r.Amount;
                    foreach (var (doc, settled) in r.Settled)
                    {
                        if (_t.Sales.FirstOrDefault(x => x.Id == doc) is { } s) s.Paid -= settled;
                        if (_t.Purchases.FirstOrDefault(x => x.Id == doc) is { } p) p.Paid -= settled;
                    }
                    _t.AddToBalance(r.ContactId, into ? r.Amount : -r.Amount);
                }));
        }
    }

    /// <summary>Wallet top-ups: money in, held for the customer as an advance.</summary>
    private void WalletTopUpEntries()
    {
        foreach (var r in _t.ContactPayments.Where(x => x.Purpose == "advance"))
            Moves.Add(new MoneyMove(r.Id, r.Number, "in", Method(r), r.Amount, r.At, Name(r.ContactId), r.Reference, "advance", Advances,
                _ => _t.Wallets[r.ContactId] = _t.Wallets.GetValueOrDefault(r.ContactId) - r.Amount));
    }

    private PaymentMethod Method(ContactPaymentRecord r) => _t.PaymentMethods.FirstOrDefault(m => m.Id == r.MethodId) ?? _t.MethodNamed(r.MethodName);

    private string? Name(string contactId) => _t.Contacts.FirstOrDefault(c => c.Id == contactId)?.Name;

    /// <summary>Every payment into (or out of) its money account; then its void, or its cheque clearing or bouncing.</summary>
    private void PaymentEntries()
    {
        foreach (var m in Moves)
        {
            var money = _t.MoneyAccount(m.Method, m.Direction);
            var amount = m.Direction == "in" ? m.Amount : -m.Amount;
            Post(m.At, m.Number, m.Contact, (m.Direction == "in" ? "Received by " : "Paid by ") + m.Method.Name, money, m.Other, amount);
            if (!_t.PaymentStates.TryGetValue(m.Id, out var st)) continue;
            if (st.ClearedAt is not null)
                Post(st.ClearedAt, m.Number, m.Contact, "Cheque cleared", Code(st.DepositAccount) ?? Bank, money, amount);
            if (st.VoidedAt is not null)
                Post(st.VoidedAt, m.Number, m.Contact, (st.Cheque == "bounced" ? "Cheque bounced: " : "Voided: ") + st.VoidReason, money, m.Other, -amount);
        }
    }

    /// <summary>
    /// The part of the stock's value at cost that no document explains (the stock the business
    /// started with, cost prices changed since), as owner's capital on the opening day.
    /// </summary>
    private void OpeningStock()
    {
        var value = ServerState.StockRows(_t, null).Sum(r => Wire.D(r.StockValue));
        Post(_t.OpenedAt, null, null, "Opening stock", Stock, Capital, value - Postings.Where(p => p.Account == Stock).Sum(p => p.Amount));
    }

    public static string? Code(string? accountId) => accountId is { Length: > 4 } ? accountId[4..] : null;

    public Account Account(string code) => Chart.First(a => a.Code == code);

    /// <summary>An account's balance over postings dated within [from, to] (either end open), on its own side.</summary>
    public decimal Balance(Account a, string? from = null, string? to = null) =>
        Postings.Where(p => p.Account == a.Code && In(p.Date, from, to)).Sum(p => p.Amount) * (a.DebitSide ? 1 : -1);

    public static bool In(string date, string? from, string? to) =>
        (from is null || string.CompareOrdinal(date, from) >= 0) && (to is null || string.CompareOrdinal(date, to[..Math.Min(10, to.Length)]) <= 0);

    public PaymentItem Item(MoneyMove m)
    {
        var st = _t.PaymentStates.GetValueOrDefault(m.Id);
        return new PaymentItem
        {
            Id = m.Id, Number = m.Number, Direction = m.Direction, MethodId = m.Method.Id, MethodName = m.Method.Name,
            Amount = Wire.Money(m.Amount), PaidAt = m.At, BusinessDate = m.At[..10], ContactName = m.Contact, Reference = m.Reference,
            Note = st?.VoidReason, Purpose = m.Purpose, Status = st?.VoidedAt is null ? "posted" : "void",
        };
    }

    public ChequeItem Cheque(MoneyMove m)
    {
        var st = _t.PaymentStates.GetValueOrDefault(m.Id) ?? new PaymentState();
        var deposit = Chart.FirstOrDefault(a => a.Code == Code(st.DepositAccount));
        return new ChequeItem
        {
            PaymentId = m.Id, PaymentNumber = m.Number, Direction = m.Direction, Amount = Wire.Money(m.Amount), ReceivedOn = m.At[..10],
            ContactName = m.Contact, ChequeNo = m.Reference, Status = st.Cheque, DepositAccountId = deposit?.Id, DepositAccountName = deposit?.Name,
            ClearedOn = st.ClearedAt?[..10], BounceReason = st.BounceReason, Version = st.Version,
        };
    }

    public ProfitLossInfo ProfitLoss(string from, string to)
    {
        List<NamedAmount> Lines(Func<Account, bool> which) => Chart.Where(a => !a.Group && which(a))
            .Select(a => (a.Name, Amount: Balance(a, from, to))).Where(x => x.Amount != 0m)
            .Select(x => new NamedAmount { Name = x.Name, Amount = Wire.Money(x.Amount) }).ToList();
        var income = Lines(a => a.Type == "income");
        var cost = Lines(a => a.Parent == "5000");
        var expenses = Lines(a => a.Type == "expense" && a.Parent != "5000");
        decimal Sum(List<NamedAmount> l) => l.Sum(x => Wire.D(x.Amount));
        var gross = Sum(income) - Sum(cost);
        return new ProfitLossInfo
        {
            From = from, To = to, Income = income, CostOfSales = cost, Expenses = expenses,
            TotalIncome = Wire.Money(Sum(income)), TotalCostOfSales = Wire.Money(Sum(cost)), TotalExpenses = Wire.Money(Sum(expenses)),
            GrossProfit = Wire.Money(gross), NetProfit = Wire.Money(gross - Sum(expenses)),
        };
    }

    /// <summary>Balances on <paramref name="to"/>; profit not closed into equity is counted in total equity.</summary>
    public BalanceSheetInfo BalanceSheet(string to)
    {
        List<NamedAmount> Lines(string type) => Chart.Where(a => !a.Group && a.Type == type)
            .Select(a => (a.Name, Amount: Balance(a, null, to))).Where(x => x.Amount != 0m)
            .Select(x => new NamedAmount { Name = x.Name, Amount = Wire.Money(x.Amount) }).ToList();
        decimal Sum(List<NamedAmount> l) => l.Sum(x => Wire.D(x.Amount));
        var profit = Chart.Where(a => !a.Group && a.Type == "income").Sum(a => Balance(a, null, to))
                   - Chart.Where(a => !a.Group && a.Type == "expense").Sum(a => Balance(a, null, to));
        List<NamedAmount> assets = Lines("asset"), liabilities = Lines("liability"), equity = Lines("equity");
        var totalEquity = Sum(equity) + profit;
        return new BalanceSheetInfo
        {
            AsOf = to, Assets = assets, Liabilities = liabilities, Equity = equity, TotalAssets = Wire.Money(Sum(assets)),
            TotalLiabilities = Wire.Money(Sum(liabilities)), TotalEquity = Wire.Money(totalEquity), CurrentProfit = Wire.Money(profit),
            Balanced = Math.Abs(Sum(assets) - Sum(liabilities) - totalEquity) < 0.005m,
        };
    }
}

public sealed partial class ServerState
{
    /// <summary>What the office areas (money, staff, HR) start with; the last step of the seed.</summary>
    private void SeedOffice(Tenant t)
    {
        t.PaymentMethods.Add(new PaymentMethod { Id = NewId("pm"), Name = "Cheque", Type = "cheque" });
        SeedStaff(t);
        SeedHr(t);
    }
}

/// <summary>Permission checks where any one of several grants will do.</summary>
public static class Grants
{
    public static void Need(this Caller c, params string[] any)
    {
        if (!any.Any(c.Can)) throw WireError.Forbidden(any[0]);
    }
}

public static class MoneyRoutes
{
    private sealed record VoidBody(string? Reason);
    private sealed record ChequeBody(string? Action, [property: JsonPropertyName("deposit_account_id")] string? DepositAccountId, string? Reason);

    private static string From(HttpContext h) => Wire.Q(h, "from") ?? "0001-01-01";

    private static string To(HttpContext h) => Wire.Q(h, "to") ?? Wire.Today();

    public static void MapMoney(this RouteGroupBuilder api)
    {
        api.MapGet("payments", (HttpContext h, ServerState s) => s.Run(h, "payments.view", c =>
        {
            var books = new Books(c.Tenant);
            var direction = Wire.Q(h, "direction");
            var rows = books.Moves.Where(m => Books.In(m.At[..10], From(h), To(h)) && (direction is null || m.Direction == direction))
                .OrderByDescending(m => m.At, StringComparer.Ordinal).Select(books.Item);
            return Wire.Paged(rows, h);
        }));

        // The document behind it goes back to unpaid; the books reverse it on the day of the void.
        api.MapPost("payments/{id}/void", (HttpContext h, ServerState s, string id, VoidBody? body) => s.Run(h, "payments.delete", c =>
        {
            new Check().Need(body?.Reason, "reason", "Say why it is being voided.").ThrowIfAny();
            var books = new Books(c.Tenant);
            var m = books.Moves.FirstOrDefault(x => x.Id == id) ?? throw WireError.NotFound("Payment " + id);
            var st = c.Tenant.PaymentStates.TryGetValue(id, out var found) ? found : c.Tenant.PaymentStates[id] = new PaymentState();
            if (st.VoidedAt is not null) throw WireError.Conflict("This payment is already void.");
            if (m.Method.Type == "cheque" && st.Cheque != "pending")
                throw WireError.Conflict(st.Cheque == "deposited" ? "This cheque is at the bank; mark it bounced instead." : "This cheque is already " + st.Cheque + ".");
            st.VoidedAt = Wire.Now();
            st.VoidReason = body!.Reason!.Trim();
            st.Version++;
            m.Undo("void");
            return books.Item(m);
        }));

        api.MapGet("accounts", (HttpContext h, ServerState s) => s.Run(h, "accounting.view", c =>
        {
            var books = new Books(c.Tenant);
            return books.Chart.Select(a => a.ToDto(books.Balance(a))).ToList();
        }));

        api.MapGet("accounting/ledger", (HttpContext h, ServerState s) => s.Run(h, "accounting.view", c =>
        {
            var books = new Books(c.Tenant);
            var a = books.Chart.FirstOrDefault(x => x.Id == Wire.Q(h, "accountId")) ?? throw WireError.NotFound("Account");
            string from = From(h), to = To(h);
            var sign = a.DebitSide ? 1 : -1;
            var opening = books.Postings.Where(p => p.Account == a.Code && string.CompareOrdinal(p.Date, from) < 0).Sum(p => p.Amount) * sign;
            var running = opening;
            var rows = books.Postings.Where(p => p.Account == a.Code && Books.In(p.Date, from, to)).Select(p =>
            {
                running += p.Amount * sign;
                return new AccountLedgerRow
                {
                    Date = p.Date, Number = p.Number, ContactName = p.Contact, Memo = p.Memo, Debit = Wire.Money(Math.Max(0m, p.Amount)),
                    Credit = Wire.Money(Math.Max(0m, -p.Amount)), Balance = Wire.Money(running),
                };
            }).ToList();
            return new AccountLedgerInfo
            {
                Account = a.ToDto(books.Balance(a)), OpeningBalance = Wire.Money(opening), ClosingBalance = Wire.Money(running), Rows = rows,
                TotalDebit = Wire.Money(rows.Sum(r => Wire.D(r.Debit))), TotalCredit = Wire.Money(rows.Sum(r => Wire.D(r.Credit))),
            };
        }));

        api.MapGet("accounting/profit-loss", (HttpContext h, ServerState s) => s.Run(h, "accounting.view", c =>
            new Books(c.Tenant).ProfitLoss(From(h), To(h))));

        api.MapGet("accounting/balance-sheet", (HttpContext h, ServerState s) => s.Run(h, "accounting.view", c =>
            new Books(c.Tenant).BalanceSheet(To(h))));

        // Every cheque payment not voided; "status" narrows to one state.
        api.MapGet("cheques", (HttpContext h, ServerState s) => s.Run(h, "accounting.view", c =>
        {
            var books = new Books(c.Tenant);
            var status = Wire.Q(h, "status");
            return books.Moves.Where(m => m.Method.Type == "cheque" && c.Tenant.PaymentStates.GetValueOrDefault(m.Id) is not { VoidedAt: not null, Cheque: not "bounced" })
                .Select(books.Cheque).Where(x => status is null || x.Status == status).Take(Wire.Limit(h, 200)).ToList();
        }));

        // deposit (into a bank or wallet account) → clear (money in that account) | bounce (the amount is due again).
        api.MapPost("cheques/{id}/actions", (HttpContext h, ServerState s, string id, ChequeBody? body) => s.Run(h, "accounting.journals.create", c =>
        {
            var t = c.Tenant;
            var books = new Books(t);
            var m = books.Moves.FirstOrDefault(x => x.Id == id && x.Method.Type == "cheque") ?? throw WireError.NotFound("Cheque " + id);
            var st = t.PaymentStates.TryGetValue(id, out var found) ? found : t.PaymentStates[id] = new PaymentState();
            if (st.VoidedAt is not null || st.Cheque is "cleared" or "bounced") throw WireError.Conflict("This cheque is already " + (st.VoidedAt is null ? st.Cheque : "void") + ".");
            var account = books.Chart.FirstOrDefault(a => a.Id == body?.DepositAccountId);
            var check = new Check().If(body?.Action is not ("deposit" or "clear" or "bounce"), "action", "The action is deposit, clear or bounce.")
                .If(body?.DepositAccountId is not null && account is not { Group: false, Parent: "1200" or "1300" }, "deposit_account_id", "Pick a bank or wallet account.");
            if (body?.Action == "deposit") check.If(st.Cheque != "pending" || m.Direction != "in", "action", "Only a cheque received and not yet banked can be deposited.")
                .Need(body.DepositAccountId, "deposit_account_id", "Pick the bank or wallet account.");
            if (body?.Action == "bounce") check.Need(body.Reason, "reason", "Say why it bounced.");
            check.ThrowIfAny();
            if (account is not null) st.DepositAccount = account.Id;
            switch (body!.Action)
            {
                case "deposit": st.Cheque = "deposited"; break;
                case "clear": st.Cheque = "cleared"; st.ClearedAt = Wire.Now(); break;
                default:
                    st.Cheque = "bounced";
                    st.BounceReason = st.VoidReason = body.Reason!.Trim();
                    st.VoidedAt = Wire.Now();
                    m.Undo("bounced");
                    break;
            }
            st.Version++;
            return books.Cheque(m);
        }));
    }
}
