using System.Text.Json.Serialization;

namespace Bramemex.Core.Api;

/// <summary>A contact's address, parsed from the profile's address JSON (best-effort).</summary>
public sealed class ContactAddress
{
    public string? Line1 { get; set; }
    public string? Line2 { get; set; }
    public string? Area { get; set; }
    public string? City { get; set; }

    /// <summary>Joins the populated parts into one printable address.</summary>
    public string Text()
    {
        // Blank and whitespace parts are dropped, so Line1 "12 Main St" with only City "Pune"
        // gives "12 Main St, Pune".
        return string.Join(", ", new[] { Line1, Line2, Area, City }.Where(v => !string.IsNullOrWhiteSpace(v)));
    }
}

/// <summary>A contact's running statement (ledger) — same shape the web shows.</summary>
public sealed class ContactStatement
{
    /// <summary>
    /// Money fields stay decimal strings as the server sends them; parse them with invariant
    /// culture before doing arithmetic.
    /// </summary>
    public string OpeningBalance { get; set; } = "0";
    public string TotalDebit { get; set; } = "0";
    public string TotalCredit { get; set; } = "0";
    public string ClosingBalance { get; set; } = "0";
    public List<LedgerLine> Entries { get; set; } = new();
}

/// <summary>Server-computed outstanding totals across the business.</summary>
public sealed class DueTotals
{
    public string Receivable { get; set; } = "0";
    public string Payable { get; set; } = "0";
    public int CustomersWithDue { get; set; }
    public int SuppliersWithDue { get; set; }
}

/// <summary>Result of recording a contact payment.</summary>
public sealed class PaymentResult
{
    public string Id { get; set; } = "";
    /// <summary>Serial number, e.g. "PAY/2026/000001" — what the printed slip shows.</summary>
    public string? Number { get; set; }
    public string Amount { get; set; } = "0";
}

/// <summary>One past event on a tracked item.</summary>
public sealed class SerialEvent
{
    public string Kind { get; set; } = "";
    public string DocNumber { get; set; } = "";
    public string? ContactName { get; set; }
    public string At { get; set; } = "";
    public bool Conflict { get; set; }
}

/// <summary>A tracked item and its full history.</summary>
public sealed class SerialRecord
{
    public string Serial { get; set; } = "";
    /// <summary>in_stock | sold | returned | scrapped.</summary>
    public string Status { get; set; } = "in_stock";
    public string ProductName { get; set; } = "";
    public List<SerialEvent> Events { get; set; } = new();
    /// <summary>Computed; null when out of warranty or not sold.</summary>
    public string? WarrantyUntil { get; set; }
}

/// <summary>The richest sale detail the API returns; used to pick lines for a return.</summary>
public sealed class SaleDetail
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Subtotal { get; set; } = "0";
    public string DiscountAmount { get; set; } = "0";
    public string Total { get; set; } = "0";
    public string PaidTotal { get; set; } = "0";
    public string ReturnedTotal { get; set; } = "0";
    public List<SaleDetailLine> Lines { get; set; } = new();
    public string? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>YYYY-MM-DD when the remainder is due; null on paid-up sales.</summary>
    public string? DueDate { get; set; }
}

/// <summary>
/// Qty is what was sold, before any returns, so a line with 5 sold and 2 returned shows Qty 5 and
/// ReturnedQty 2 (3 can still come back); LineTotal is the total of all Qty.
/// </summary>
public sealed class SaleDetailLine
{
    public string Id { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? VariationName { get; set; }
    public string? Note { get; set; }
    /// <summary>Quantity sold; earlier returns are in ReturnedQty.</summary>
    public string Qty { get; set; } = "0";
    public string ReturnedQty { get; set; } = "0";
    public string LineTotal { get; set; } = "0";
}

public sealed class WalletInfo
{
    public string Balance { get; set; } = "0";
}

public sealed class SaleReturnResult
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
}

/// <summary>
/// A null VisitLimit means the package sets no visit cap.
/// </summary>
public sealed class PackageInfo
{
    public string CustomerName { get; set; } = "";
    public string PlanName { get; set; } = "";
    /// <summary>Package valid-until date, YYYY-MM-DD.</summary>
    public string EndDate { get; set; } = "";
    public int VisitsUsed { get; set; }
    public int? VisitLimit { get; set; }
}

public sealed class CheckinResult
{
    public bool Ok { get; set; }
    /// <summary>Machine reason when not Ok: not_found | expired | frozen | cancelled | visits_used | not_started.</summary>
    public string? Reason { get; set; }
    /// <summary>Present on a successful check-in — the package and what's left on it.</summary>
    public PackageInfo? Membership { get; set; }
}

/// <summary>
/// When send is false the counts only preview what a send would do.
/// </summary>
public sealed class RemindAllResult
{
    public bool SmsReady { get; set; }
    /// <summary>Debtors we could not send to — no phone on file.</summary>
    public int NoPhone { get; set; }
    /// <summary>Debtors where any reminder already went out within the quiet window.</summary>
    public int Recent { get; set; }
    public int Sent { get; set; }
    public int Failed { get; set; }
    public int Remaining { get; set; }
    public string TotalDue { get; set; } = "0";
    public List<RemindAllTarget> Targets { get; set; } = new();
}

public sealed class DueReminder
{
    public string Message { get; set; } = "";
    public bool Sent { get; set; }
    public string? WhatsappUrl { get; set; }
}

/// <summary>Sales-order status, the contacts index (customers + suppliers) and contact profiles.</summary>
public static class ContactsApi
{
    /// <summary>Bookings for later — the future-dated orders.</summary>
    public static Task<Page<SaleListItem>> OrdersForLaterAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<Page<SaleListItem>>("sales?docType=sales_order&orderStatus=ordered&limit=200", ct);

    /// <summary>The contact's advance wallet — the running balance on account.</summary>
    public static Task<WalletInfo> WalletAsync(this ApiClient api, string contactId, CancellationToken ct = default) =>
        api.GetAsync<WalletInfo>($"contacts/{Uri.EscapeDataString(contactId)}/wallet", ct);

    /// <summary>Takes an advance cash-in against the contact's wallet.</summary>
    public static Task<WalletInfo> TopUpWalletAsync(this ApiClient api, string contactId, string amount, string methodId, string? note, string idempotencyKey, CancellationToken ct = default) =>
        api.SendAsync<WalletInfo>(HttpMethod.Post, $"contacts/{Uri.EscapeDataString(contactId)}/wallet/top-up", new { amount, methodId, note }, true, ct, idempotencyKey);

    /// <summary>Hands an ordered sale out, with the payments collected now.</summary>
    public static Task<SaleDetail> HandOverOrderAsync(this ApiClient api, string id, IEnumerable<SalePaymentInput> payments, CancellationToken ct = default) =>
        api.SendAsync<SaleDetail>(HttpMethod.Post, $"sales/{Uri.EscapeDataString(id)}/fulfil", new { payments }, true, ct, $"deliver-{id}");

    /// <summary>
    /// No idempotency key is sent here, unlike hand-over, so a repeated call reaches the server as
    /// a separate request.
    /// </summary>
    public static Task<SaleDetail> CancelOrderAsync(this ApiClient api, string id, string? reason, CancellationToken ct = default) =>
        api.SendAsync<SaleDetail>(HttpMethod.Post, $"sales/{Uri.EscapeDataString(id)}/cancel-order", new { reason }, true, ct);

    /// <summary>Loads a sale with its lines and return history — used to pick bill lines for a return.</summary>
    public static Task<SaleDetail> SaleDetailAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.GetAsync<SaleDetail>($"sales/{Uri.EscapeDataString(id)}", ct);

    /// <summary>
    /// Each call gets a new idempotency key; the caller must not call again after an ambiguous
    /// failure expecting deduplication.
    /// </summary>
    public static Task<SaleReturnResult> CreateReturnAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<SaleReturnResult>(HttpMethod.Post, "sale-returns", body, true, ct, Guid.NewGuid().ToString());

    /// <summary>Marks one visit used on a member's package, by the code on the card.</summary>
    public static Task<CheckinResult> UsePackageAsync(this ApiClient api, string code, CancellationToken ct = default) =>
        api.SendAsync<CheckinResult>(HttpMethod.Post, "memberships/checkin", new { code }, true, ct);

    /// <summary>Searches tracked items by full or partial serial.</summary>
    public static Task<List<SerialRecord>> SerialsAsync(this ApiClient api, string q, CancellationToken ct = default) =>
        api.GetAsync<List<SerialRecord>>($"serials?q={Uri.EscapeDataString(q)}", ct);

    /// <summary>Sends (or, with <paramref name="send"/> false, counts) one reminder per debtor.</summary>
    public static Task<RemindAllResult> RemindAllAsync(this ApiClient api, bool send, CancellationToken ct = default) =>
        api.SendAsync<RemindAllResult>(HttpMethod.Post, "contacts/remind-all", new { send }, true, ct);

    /// <summary>Finds a bill by its exact number — the return flow's fallback when the bill is not in the list.</summary>
    public static Task<SaleDetail> FindBillForReturnAsync(this ApiClient api, string number, CancellationToken ct = default) =>
        api.GetAsync<SaleDetail>($"sale-returns/lookup?number={Uri.EscapeDataString(number)}", ct);

    /// <summary>Counter-credit sale: an amount given on credit to a known customer.</summary>
    public static Task<SaleDetail> GaveOnCreditAsync(this ApiClient api, string customerId, string amount, string? note, string key, CancellationToken ct = default) =>
        api.SendAsync<SaleDetail>(HttpMethod.Post, "sales/gave", new { customerId, amount, note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() }, true, ct, key);

    /// <summary>
    /// Sends an empty JSON object as the body rather than no body.
    /// </summary>
    public static Task<DueReminder> RemindAsync(this ApiClient api, string contactId, CancellationToken ct = default) =>
        api.SendAsync<DueReminder>(HttpMethod.Post, $"contacts/{Uri.EscapeDataString(contactId)}/remind", new { }, true, ct);

    /// <summary>
    /// The due filter follows the contact type: "supplier" asks for payable, any other type for
    /// receivable. Type is put into the URL unescaped, so it must be a plain token.
    /// </summary>
    public static Task<Page<ContactItem>> ContactsAsync(this ApiClient api, string type, string? q, bool dueOnly, string? cursor, int limit = 50, CancellationToken ct = default)
    {
        var url = $"contacts?type={type}&limit={limit}&sort=name"
                  + (string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim()))
                  + (dueOnly ? "&due=" + (type == "supplier" ? "payable" : "receivable") : "")
                  + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        return api.GetAsync<Page<ContactItem>>(url, ct);
    }

    /// <summary>One contact, fresh — the profile page shows balances that change as money lands.</summary>
    public static Task<ContactItem> ContactAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.GetAsync<ContactItem>($"contacts/{Uri.EscapeDataString(id)}", ct);

    public static Task<ContactItem> CreateContactAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<ContactItem>(HttpMethod.Post, "contacts", body, true, ct, Guid.NewGuid().ToString());

    /// <summary>
    /// Sends the version as a quoted If-Match value, e.g. version 7 becomes "7", so the update
    /// applies only if the contact is still at that version.
    /// </summary>
    public static Task<ContactItem> UpdateContactAsync(this ApiClient api, string id, object patch, int version, CancellationToken ct = default) =>
        api.SendAsync<ContactItem>(new HttpMethod("PATCH"), $"contacts/{Uri.EscapeDataString(id)}", patch, true, ct, null, ifMatch: $"\"{version}\"");

    public static Task<ContactStatement> StatementAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.GetAsync<ContactStatement>($"contacts/{Uri.EscapeDataString(id)}/ledger", ct);

    /// <summary>Total receivable / payable across the business.</summary>
    public static Task<DueTotals> DueTotalsAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<DueTotals>("contacts/due-summary", ct);

    /// <summary>Records money in (receipt against an invoice) or out (payment against a bill).</summary>
    public static Task<PaymentResult> ContactPaymentAsync(this ApiClient api, string direction, string contactId, string methodId, string amount, string? reference, string? note, CancellationToken ct = default) =>
        api.SendAsync<PaymentResult>(HttpMethod.Post, "payments/contact",
            new { direction, contactId, methodId, amount, reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(), note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() },
            true, ct, Guid.NewGuid().ToString());
}
