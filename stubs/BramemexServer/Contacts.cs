// Part of the stand-in for the shop's cloud server: customers and suppliers, their statements, payments, wallets, reminders; memberships; serials.
using System.Text.Json.Nodes;
using Bramemex.Core.Api;
using Bramemex.Core.Pos;

namespace Bramemex.Server;

/// <summary>Money a contact paid or was paid outside a document: a receipt, a supplier payment or a wallet advance.</summary>
public sealed class ContactPaymentRecord
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string ContactId { get; set; } = "";
    /// <summary>in | out.</summary>
    public string Direction { get; set; } = "in";
    /// <summary>receipt | payment | advance (an advance goes to the wallet, not the balance).</summary>
    public string Purpose { get; set; } = "receipt";
    public string MethodId { get; set; } = "";
    public string MethodName { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    public string At { get; set; } = "";
    /// <summary>What it settled of each bill, by sale or purchase id (a void takes it back).</summary>
    public Dictionary<string, decimal> Settled { get; } = new();
}

/// <summary>A prepaid package on a card code.</summary>
public sealed class MembershipRecord
{
    public string Code { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string PlanName { get; set; } = "";
    /// <summary>yyyy-MM-dd, both days included.</summary>
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public int? VisitLimit { get; set; }
    public int VisitsUsed { get; set; }
    /// <summary>active | frozen | cancelled.</summary>
    public string Status { get; set; } = "active";
}

/// <summary>A due reminder that went out by SMS.</summary>
public sealed record SentSms(string ContactId, string Phone, string Text, string At);

public sealed partial class Tenant
{
    public List<ContactPaymentRecord> ContactPayments { get; } = new();
    public List<MembershipRecord> Memberships { get; } = new();
    /// <summary>When each contact was last reminded of their due, by contact id.</summary>
    public Dictionary<string, DateTimeOffset> LastReminded { get; } = new();
    public List<SentSms> SmsOutbox { get; } = new();
}

public sealed partial class ServerState
{
    /// <summary>Whether remind-all can send SMS; false makes the till offer WhatsApp one by one.</summary>
    public bool SmsReady { get; set; } = true;
    /// <summary>How many reminders one remind-all send gets out.</summary>
    public int SmsBatch { get; set; } = 20;
    /// <summary>Numbers the SMS gateway turns down: remind-all counts them as failed.</summary>
    public HashSet<string> SmsRefused { get; } = new();

    internal sealed record NewContact(string? Type, string? Kind, string? FirstName, string? BusinessName, string? Phone, string? Email, string? Notes);
    internal sealed record ContactPaymentBody(string? Direction, string? ContactId, string? MethodId, string? Amount, string? Reference, string? Note);
    internal sealed record TopUpBody(string? Amount, string? MethodId, string? Note);

    /// <summary>Rina's packages: one good, one ended, one with every visit used.</summary>
    private void SeedMemberships(Tenant t)
    {
        var rina = t.Contacts.First(c => c.Name == "Rina Akter").Id;
        string Day(int days) => Wire.Date(DateTimeOffset.UtcNow.AddDays(days));
        t.Memberships.AddRange(
        [
            new MembershipRecord { Code = "GYM-1001", CustomerId = rina, PlanName = "Gym monthly", StartDate = Day(-10), EndDate = Day(20), VisitLimit = 12, VisitsUsed = 3 },
            new MembershipRecord { Code = "GYM-1002", CustomerId = rina, PlanName = "Gym monthly", StartDate = Day(-40), EndDate = Day(-10), VisitLimit = 12, VisitsUsed = 5 },
            new MembershipRecord { Code = "GYM-1003", CustomerId = rina, PlanName = "Swim 10 visits", StartDate = Day(-20), EndDate = Day(40), VisitLimit = 10, VisitsUsed = 10 },
        ]);
    }

    internal static string Perm(string type, string action) => (type == "supplier" ? "contacts.suppliers." : "contacts.customers.") + action;

    private static void Need(Caller c, params string[] any)
    {
        if (!any.Any(c.Can)) throw WireError.Forbidden(any[0]);
    }

    internal static ContactItem CreateContact(ServerState s, Caller c, NewContact body)
    {
        var t = c.Tenant;
        new Check().If(body.Type is not ("customer" or "supplier"), "type", "type is customer or supplier.")
            .If(string.IsNullOrWhiteSpace(body.FirstName) && string.IsNullOrWhiteSpace(body.BusinessName), "firstName", "Enter a name or a business name.").ThrowIfAny();
        Need(c, Perm(body.Type!, "create"));
        string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        var contact = new ContactItem
        {
            Id = s.NewId("con"), Type = body.Type!, Code = t.Number(body.Type == "supplier" ? "S" : "C"), FirstName = Clean(body.FirstName),
            BusinessName = Clean(body.BusinessName), Phone = Clean(body.Phone), Email = Clean(body.Email), Notes = Clean(body.Notes),
            Balance = Wire.Money(0), Version = 1,
        };
        contact.Name = contact.FirstName ?? contact.BusinessName!;
        t.Contacts.Add(contact);
        t.Touch(contact.Id);
        return contact;
    }

    /// <summary>A PATCH: only the keys sent, a null clears; the display name follows.</summary>
    internal static ContactItem UpdateContact(Caller c, ContactItem contact, JsonObject body)
    {
        string? Value(string key, string? current) => Patch.Has(body, key) ? (string.IsNullOrWhiteSpace(Patch.Str(body, key)) ? null : Patch.Str(body, key)!.Trim()) : current;
        var first = Value("firstName", contact.FirstName);
        var business = Value("businessName", contact.BusinessName);
        new Check().If(first is null && business is null, "firstName", "Enter a name or a business name.").ThrowIfAny();
        contact.FirstName = first;
        contact.BusinessName = business;
        contact.Phone = Value("phone", contact.Phone);
        contact.Email = Value("email", contact.Email);
        contact.Notes = Value("notes", contact.Notes);
        contact.Name = first ?? business!;
        contact.Version++;
        c.Tenant.Touch(contact.Id);
        return contact;
    }

    /// <summary>
    /// The statement, oldest first, from what is held: sales (and their payments and returns),
    /// purchases (and what was paid with them), and payments made apart. Debits raise the balance
    /// (they owe more), credits lower it; the closing balance is the contact's balance.
    /// </summary>
    internal static ContactStatement Statement(Tenant t, ContactItem c)
    {
        var rows = new List<(string At, LedgerLine Line)>();
        void Add(string at, string type, string? number, string? text, decimal debit, decimal credit) => rows.Add((at, new LedgerLine
        {
            Date = at[..10], DocType = type, DocNumber = number, Description = text, Debit = Wire.Money(debit), Credit = Wire.Money(credit),
        }));
        string Methods(IEnumerable<PrintPayment> ps) => string.Join(", ", ps.Select(p => p.MethodName).Distinct());
        foreach (var s in t.Sales.Where(x => x.CustomerId == c.Id && x.Status == "final"))
        {
            Add(s.IssuedAt, "sale", s.Number, s.Note, s.Total, 0m);
            if (s.Payments.Sum(p => Wire.D(p.Amount)) is > 0m and var paid) Add(s.IssuedAt, "payment_in", s.Number, Methods(s.Payments), 0m, paid);
            foreach (var r in t.SaleReturns.Where(r => r.SaleId == s.Id))
            {
                Add(r.CreatedAt, "sale_return", r.Number, "Return from " + s.Number, 0m, r.Value);
                if (r.Refund > 0) Add(r.CreatedAt, "payment_out", r.Number, "Refund", r.Refund, 0m);
            }
        }
        foreach (var p in t.Purchases.Where(x => x.SupplierId == c.Id))
        {
            Add(p.CreatedAt, "purchase", p.Number, p.RefNo, 0m, p.Total);
            if (p.Payments.Sum(x => Wire.D(x.Amount)) is > 0m and var paid) Add(p.CreatedAt, "payment_out", p.Number, Methods(p.Payments), paid, 0m);
        }
        foreach (var m in t.ContactPayments.Where(x => x.ContactId == c.Id && x.Purpose != "advance"))
            Add(m.At, m.Direction == "in" ? "payment_in" : "payment_out", m.Number, m.Note ?? m.MethodName, m.Direction == "out" ? m.Amount : 0m, m.Direction == "in" ? m.Amount : 0m);

        var balance = 0m;
        var entries = rows.OrderBy(r => r.At, StringComparer.Ordinal).Select(r =>
        {
            balance += Wire.D(r.Line.Debit) - Wire.D(r.Line.Credit);
            r.Line.Balance = Wire.Money(balance);
            return r.Line;
        }).ToList();
        return new ContactStatement
        {
            OpeningBalance = Wire.Money(0), TotalDebit = Wire.Money(entries.Sum(e => Wire.D(e.Debit))),
            TotalCredit = Wire.Money(entries.Sum(e => Wire.D(e.Credit))), ClosingBalance = Wire.Money(balance), Entries = entries,
        };
    }

    /// <summary>
    /// Money in from a contact (lowers what they owe) or out to one (raises it); it settles their
    /// oldest open bills first. Money in lands in the caller's open drawer; a wallet-coded method
    /// draws the customer's wallet instead.
    /// </summary>
    internal PaymentResult ContactPayment(Caller c, ContactPaymentBody body)
    {
        var t = c.Tenant;
        new Check().If(body.Direction is not ("in" or "out"), "direction", "direction is in or out.").Need(body.ContactId, "contactId", "Pick the contact.")
            .Need(body.MethodId, "methodId", "Choose how the money was paid.").Number(body.Amount, "amount", positive: true).ThrowIfAny();
        var contact = t.Contact(body.ContactId!);
        if (contact.IsDefault) throw WireError.Invalid("contactId", "Pick a named customer.");
        Need(c, "payments.create", body.Direction == "in" ? "sales.payments" : "purchases.payments");
        var m = t.Method(body.MethodId!);
        var amount = Wire.D(body.Amount);
        var into = body.Direction == "in";
        if (m.Code == "wallet")
        {
            if (!into || t.Wallets.GetValueOrDefault(contact.Id) < amount) throw WireError.Invalid("amount", "The customer's wallet holds less than that.");
            t.Wallets[contact.Id] -= amount;
        }
        else if (into) t.OpenRegister(c)?.Receive(m.Id, amount);

        var rec = new ContactPaymentRecord
        {
            Id = NewId("pay"), Number = t.Number("PAY"), ContactId = contact.Id, Direction = body.Direction!, Purpose = into ? "receipt" : "payment",
            MethodId = m.Id, MethodName = m.Name, Amount = amount, Reference = body.Reference, Note = body.Note, At = Wire.Now(),
        };
        var left = amount;
        var bills = into
            ? t.Sales.Where(x => x.CustomerId == contact.Id && x.Status == "final" && x.Due > 0).Select(x => (x.Id, Due: x.Due, Pay: (Action<decimal>)(v => x.Paid += v)))
            : t.Purchases.Where(x => x.SupplierId == contact.Id && x.Due > 0).Select(x => (x.Id, Due: x.Due, Pay: (Action<decimal>)(v => x.Paid += v)));
        foreach (var (id, due, pay) in bills.ToList())
        {
            if (left <= 0) break;
            pay(Math.Min(due, left));
            rec.Settled[id] = Math.Min(due, left);
            left -= Math.Min(due, left);
        }
        t.AddToBalance(contact.Id, into ? -amount : amount);
        t.ContactPayments.Add(rec);
        return new PaymentResult { Id = rec.Id, Number = rec.Number, Amount = Wire.Money(amount) };
    }

    /// <summary>Customers who owe, as remind-all sees them: no phone, reminded in the last 3 days, or ready.</summary>
    internal RemindAllResult RemindAll(Tenant t, bool send)
    {
        var debtors = t.Contacts.Where(x => x.Type == "customer" && !x.IsDefault && x.IsActive && Wire.D(x.Balance) > 0)
            .OrderByDescending(x => Wire.D(x.Balance)).ToList();
        var noPhone = debtors.Count(x => !(x.Phone ?? "").Any(char.IsDigit));
        var recent = debtors.Count(x => (x.Phone ?? "").Any(char.IsDigit) && t.LastReminded.TryGetValue(x.Id, out var at) && at > DateTimeOffset.UtcNow.AddDays(-3));
        var ready = debtors.Where(x => (x.Phone ?? "").Any(char.IsDigit) && !(t.LastReminded.TryGetValue(x.Id, out var at) && at > DateTimeOffset.UtcNow.AddDays(-3))).ToList();
        var result = new RemindAllResult { SmsReady = SmsReady, NoPhone = noPhone, Recent = recent, Remaining = ready.Count };
        if (send)
        {
            if (!SmsReady) throw WireError.Conflict("SMS is not set up for this business.");
            ready = ready.Take(SmsBatch).ToList();
            foreach (var x in ready)
            {
                if (SmsRefused.Contains(x.Phone!)) result.Failed++;
                else t.SmsOutbox.Add(new SentSms(x.Id, x.Phone!, ReminderText(t, x), Wire.Now()));
                t.LastReminded[x.Id] = DateTimeOffset.UtcNow;
            }
            result.Sent = ready.Count - result.Failed;
            result.Remaining -= ready.Count;
        }
        result.TotalDue = Wire.Money(ready.Sum(x => Wire.D(x.Balance)));
        result.Targets = ready.Select(x => new RemindAllTarget { Id = x.Id, Name = x.Name, Phone = x.Phone, Balance = x.Balance }).ToList();
        return result;
    }

    internal static string ReminderText(Tenant t, ContactItem c) =>
        $"Dear {c.Name}, you owe {Wire.Money(Wire.D(c.Balance))} to {t.Group<GeneralSettings>("general").BusinessName}. Please pay at your next visit. Thank you.";

    /// <summary>One visit off a package, or the reason it cannot be used.</summary>
    internal static CheckinResult Checkin(Tenant t, string? code)
    {
        var m = t.Memberships.FirstOrDefault(x => string.Equals(x.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (m is null) return new CheckinResult { Reason = "not_found" };
        var today = Wire.Today();
        var reason = m.Status is "cancelled" or "frozen" ? m.Status
            : string.CompareOrdinal(m.StartDate, today) > 0 ? "not_started"
            : string.CompareOrdinal(m.EndDate, today) < 0 ? "expired"
            : m.VisitLimit is { } limit && m.VisitsUsed >= limit ? "visits_used" : null;
        if (reason is null) m.VisitsUsed++;
        return new CheckinResult
        {
            Ok = reason is null, Reason = reason,
            Membership = new PackageInfo { CustomerName = t.Contact(m.CustomerId).Name, PlanName = m.PlanName, EndDate = m.EndDate, VisitsUsed = m.VisitsUsed, VisitLimit = m.VisitLimit },
        };
    }

    /// <summary>
    /// Every serial matching <paramref name="q"/> with its history from what is held: bought
    /// (purchases received), sold (finished bills), returned (sale returns). A sale of a serial
    /// that was not in stock is marked as a conflict.
    /// </summary>
    internal static List<SerialRecord> Serials(Tenant t, string q)
    {
        var events = new List<(string Serial, string VariationId, SerialEvent E)>();
        foreach (var p in t.Purchases.Where(p => p.ReceivedAt is not null))
            foreach (var l in p.Lines)
                events.AddRange(l.Serials.Select(s => (s, l.VariationId, new SerialEvent { Kind = "received", DocNumber = p.Number, ContactName = p.SupplierName, At = p.ReceivedAt! })));
        foreach (var sale in t.Sales.Where(x => x.DocType == "invoice" && x.Status == "final"))
            foreach (var l in sale.Lines)
                events.AddRange(l.Serials.Select(s => (s, l.VariationId, new SerialEvent { Kind = "sold", DocNumber = sale.Number, ContactName = sale.IsWalkIn ? null : sale.CustomerName, At = sale.IssuedAt })));
        foreach (var r in t.SaleReturns)
            foreach (var s in r.Serials)
                events.Add((s, t.Sale(r.SaleId).Lines.First(l => l.Serials.Contains(s)).VariationId, new SerialEvent { Kind = "returned", DocNumber = r.Number, At = r.CreatedAt }));

        return events.Where(e => Wire.Has(e.Serial, q)).GroupBy(e => e.Serial, StringComparer.OrdinalIgnoreCase).Take(50).Select(g =>
        {
            var sold = false;
            var history = g.OrderBy(e => e.E.At, StringComparer.Ordinal).Select(e =>
            {
                e.E.Conflict = e.E.Kind == "sold" && sold;
                sold = e.E.Kind == "sold";
                return e.E;
            }).ToList();
            var item = t.Variation(g.First().VariationId) is { } pv ? t.Item(pv.P, pv.V).Name : "";
            return new SerialRecord { Serial = g.Key, Status = sold ? "sold" : "in_stock", ProductName = item, Events = history };
        }).ToList();
    }
}

public static class ContactRoutes
{
    private sealed record SendBody(bool? Send);
    private sealed record CodeBody(string? Code);

    public static void MapContacts(this RouteGroupBuilder api)
    {
        api.MapGet("contacts", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            var type = Wire.Q(h, "type") ?? "customer";
            if (!c.Can(ServerState.Perm(type, "view"))) throw WireError.Forbidden(ServerState.Perm(type, "view"));
            string? q = Wire.Q(h, "q"), due = Wire.Q(h, "due");
            var rows = c.Tenant.Contacts.Where(x => x.Type == type && !x.IsDefault && x.IsActive
                    && (Wire.Has(x.Name, q) || Wire.Has(x.Phone, q) || Wire.Has(x.Code, q) || Wire.Has(x.BusinessName, q))
                    && (due != "receivable" || Wire.D(x.Balance) > 0) && (due != "payable" || Wire.D(x.Balance) < 0))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
            return Wire.Paged(rows, h);
        }));

        api.MapGet("contacts/due-summary", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            var all = c.Tenant.Contacts.Where(x => !x.IsDefault && x.IsActive).ToList();
            var owe = all.Where(x => x.Type == "customer" && Wire.D(x.Balance) > 0).ToList();
            var owed = all.Where(x => x.Type == "supplier" && Wire.D(x.Balance) < 0).ToList();
            return new DueTotals
            {
                Receivable = Wire.Money(owe.Sum(x => Wire.D(x.Balance))), Payable = Wire.Money(-owed.Sum(x => Wire.D(x.Balance))),
                CustomersWithDue = owe.Count, SuppliersWithDue = owed.Count,
            };
        }));

        api.MapGet("contacts/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, null, c =>
        {
            var contact = c.Tenant.Contact(id);
            if (!c.Can(ServerState.Perm(contact.Type, "view"))) throw WireError.Forbidden(ServerState.Perm(contact.Type, "view"));
            return contact;
        }));

        api.MapPost("contacts", (HttpContext h, ServerState s, ServerState.NewContact? body) => s.Run(h, null, c =>
            ServerState.CreateContact(s, c, body ?? new ServerState.NewContact(null, null, null, null, null, null, null))));

        api.MapPatch("contacts/{id}", (HttpContext h, ServerState s, string id, JsonObject? body) => s.Run(h, null, c =>
        {
            var contact = c.Tenant.Contact(id);
            if (!c.Can(ServerState.Perm(contact.Type, "update"))) throw WireError.Forbidden(ServerState.Perm(contact.Type, "update"));
            Wire.CheckVersion(h, contact.Version);
            return ServerState.UpdateContact(c, contact, body ?? new JsonObject());
        }));

        api.MapGet("contacts/{id}/ledger", (HttpContext h, ServerState s, string id) => s.Run(h, "contacts.ledger", c =>
            ServerState.Statement(c.Tenant, c.Tenant.Contact(id))));

        api.MapGet("contacts/{id}/wallet", (HttpContext h, ServerState s, string id) => s.Run(h, null, c =>
            new WalletInfo { Balance = Wire.Money(c.Tenant.Wallets.GetValueOrDefault(c.Tenant.Contact(id).Id)) }));

        // An advance: into the customer's wallet and the caller's open drawer.
        api.MapPost("contacts/{id}/wallet/top-up", (HttpContext h, ServerState s, string id, ServerState.TopUpBody? body) => s.Run(h, null, c =>
        {
            var t = c.Tenant;
            if (!new[] { "pos.access", "sales.payments", "payments.create" }.Any(c.Can)) throw WireError.Forbidden("sales.payments");
            var contact = t.Contact(id);
            new Check().If(contact.Type != "customer" || contact.IsDefault, "contactId", "Pick a named customer.").Number(body?.Amount, "amount", positive: true)
                .Need(body?.MethodId, "methodId", "Choose how the money was paid.").ThrowIfAny();
            var m = t.Method(body!.MethodId!);
            if (m.Code == "wallet") throw WireError.Invalid("methodId", "Take the advance in cash or another method.");
            var amount = Wire.D(body.Amount);
            t.Wallets[contact.Id] = t.Wallets.GetValueOrDefault(contact.Id) + amount;
            t.OpenRegister(c)?.Receive(m.Id, amount);
            t.ContactPayments.Add(new ContactPaymentRecord
            {
                Id = s.NewId("pay"), Number = t.Number("PAY"), ContactId = contact.Id, Purpose = "advance", MethodId = m.Id, MethodName = m.Name,
                Amount = amount, Note = body.Note, At = Wire.Now(),
            });
            return new WalletInfo { Balance = Wire.Money(t.Wallets[contact.Id]) };
        }));

        // The reminder text and a WhatsApp link to send it by hand.
        api.MapPost("contacts/{id}/remind", (HttpContext h, ServerState s, string id) => s.Run(h, "contacts.customers.view", c =>
        {
            var contact = c.Tenant.Contact(id);
            if (contact.Type != "customer" || Wire.D(contact.Balance) <= 0) throw WireError.Invalid("contactId", contact.Name + " owes nothing.");
            var text = ServerState.ReminderText(c.Tenant, contact);
            c.Tenant.LastReminded[contact.Id] = DateTimeOffset.UtcNow;
            return new DueReminder { Message = text, WhatsappUrl = StatementText.WhatsappLink(contact.Phone, text) };
        }));

        api.MapPost("contacts/remind-all", (HttpContext h, ServerState s, SendBody? body) => s.Run(h, "contacts.customers.view", c =>
            s.RemindAll(c.Tenant, body?.Send == true)));

        api.MapPost("payments/contact", (HttpContext h, ServerState s, ServerState.ContactPaymentBody? body) => s.Run(h, null, c =>
            s.ContactPayment(c, body ?? new ServerState.ContactPaymentBody(null, null, null, null, null, null))));

        api.MapPost("memberships/checkin", (HttpContext h, ServerState s, CodeBody? body) => s.Run(h, "memberships.checkin", c =>
            ServerState.Checkin(c.Tenant, body?.Code)));

        api.MapGet("serials", (HttpContext h, ServerState s) => s.Run(h, null, c =>
            Wire.Q(h, "q") is { } q ? ServerState.Serials(c.Tenant, q.Trim()) : new List<SerialRecord>()));
    }
}
