/*
 * Wraps the purchase and expense endpoints as extension methods on ApiClient; each one builds a
 * relative URL and passes it to GetAsync or SendAsync. The two list calls read 50 rows at a time
 * and continue from a cursor. Each create passes a newly generated GUID string as the last
 * SendAsync argument.
 */
using System.Text.Json.Serialization;

namespace Bramemex.Core.Api;

// ── Buying / expenses API client ────────────────────────────
public static class BuyingApi
{
    /// <summary>
    /// A blank or whitespace q, a false dueOnly and a null cursor each drop their parameter. q is
    /// trimmed and escaped, so q " tea " with dueOnly true and no cursor gives
    /// purchases?limit=50&amp;q=tea&amp;paymentStatus=due.
    /// </summary>
    public static Task<Page<PurchaseRow>> PurchasesAsync(this ApiClient api, string q, bool dueOnly, string? cursor, CancellationToken ct = default) =>
        api.GetAsync<Page<PurchaseRow>>($"purchases?limit=50{(string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim()))}{(dueOnly ? "&paymentStatus=due" : "")}{(cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor))}", ct);

    /// <summary>
    /// The status goes inside a body object, and unlike the creates, no GUID is passed.
    /// </summary>
    public static Task<DocCreated> SetPurchaseStatusAsync(this ApiClient api, string id, string status, CancellationToken ct = default) =>
        api.SendAsync<DocCreated>(HttpMethod.Post, $"purchases/{Uri.EscapeDataString(id)}/status", new { status }, true, ct);

    public static Task<DocCreated> CreatePurchaseAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<DocCreated>(HttpMethod.Post, "purchases", body, true, ct, Guid.NewGuid().ToString());

    public static Task<List<ExpenseCategoryItem>> ExpenseCategoriesAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<List<ExpenseCategoryItem>>("expense-categories", ct);

    public static Task<ExpenseCategoryItem> CreateExpenseCategoryAsync(this ApiClient api, string name, CancellationToken ct = default) =>
        api.SendAsync<ExpenseCategoryItem>(HttpMethod.Post, "expense-categories", new { name }, true, ct, Guid.NewGuid().ToString());

    public static Task<Page<ExpenseRow>> ExpensesAsync(this ApiClient api, string? cursor, CancellationToken ct = default) =>
        api.GetAsync<Page<ExpenseRow>>($"expenses?limit=50{(cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor))}", ct);

    public static Task<DocCreated> CreateExpenseAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<DocCreated>(HttpMethod.Post, "expenses", body, true, ct, Guid.NewGuid().ToString());
}
