/*
 * Extension methods on ApiClient that build relative request paths for payments, cheques, ledger
 * accounts and accounting statements, then pass them to GetAsync or SendAsync with the caller's
 * cancellation token. Each method makes one request and returns the task for the deserialized
 * model without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bramemex.Core.Api;

/// <summary>Payments + posted-ledger read + account dropdown — over /api/v1.</summary>
public static class MoneyApi
{
    /// <summary>
    /// Optional filters are appended only when non-null; for example, direction "out", a null
    /// cursor and the default limit give payments?limit=50&amp;from=F&amp;to=T&amp;direction=out.
    /// Only the cursor is escaped, so from, to and direction must already be URL-safe.
    /// </summary>
    public static Task<Page<PaymentItem>> PaymentsAsync(this ApiClient api,
        string? direction, string from, string to, string? cursor,
        int limit = 50, CancellationToken ct = default)
        => api.GetAsync<Page<PaymentItem>>(
            $"payments?limit={limit}&from={from}&to={to}"
            + (direction is null ? "" : $"&direction={direction}")
            + (cursor is null ? "" : $"&cursor={Uri.EscapeDataString(cursor)}"), ct);

    /// <summary>
    /// Posts an anonymous object holding only the reason; the id is escaped because it forms a path
    /// segment.
    /// </summary>
    public static Task<PaymentItem> VoidPaymentAsync(this ApiClient api, string id,
        string reason, CancellationToken ct = default)
        => api.SendAsync<PaymentItem>(HttpMethod.Post, $"payments/{Uri.EscapeDataString(id)}/void",
            new { reason }, true, ct);

    public static Task<List<LedgerAccount>> LedgerAccountsAsync(this ApiClient api,
        CancellationToken ct = default)
        => api.GetAsync<List<LedgerAccount>>("accounts", ct);

    public static Task<AccountLedgerInfo> AccountLedgerAsync(this ApiClient api,
        string accountId, string from, string to, CancellationToken ct = default)
        => api.GetAsync<AccountLedgerInfo>(
            $"accounting/ledger?accountId={Uri.EscapeDataString(accountId)}&from={from}&to={to}", ct);

    /// <summary>
    /// Returns a plain list capped at 200 rows with no cursor, unlike PaymentsAsync.
    /// </summary>
    public static Task<List<ChequeItem>> ChequesAsync(this ApiClient api, string? status,
        CancellationToken ct = default)
        => api.GetAsync<List<ChequeItem>>(
            $"cheques?limit=200{(status is null ? "" : $"&status={status}")}", ct);

    /// <summary>
    /// A fresh GUID string is generated on every call and passed as SendAsync's last argument, so
    /// two calls never share that value.
    /// </summary>
    public static Task<ChequeItem> ChequeActionAsync(this ApiClient api, string paymentId,
        object action, CancellationToken ct = default)
        => api.SendAsync<ChequeItem>(HttpMethod.Post,
            $"cheques/{Uri.EscapeDataString(paymentId)}/actions", action, true, ct, Guid.NewGuid().ToString());

    public static Task<ProfitLossInfo> ProfitLossAsync(this ApiClient api,
        string from, string to, CancellationToken ct = default)
        => api.GetAsync<ProfitLossInfo>($"accounting/profit-loss?from={from}&to={to}", ct);

    /// <summary>
    /// The as-of date is sent as the to parameter, and no from is sent.
    /// </summary>
    public static Task<BalanceSheetInfo> BalanceSheetAsync(this ApiClient api,
        string asOf, CancellationToken ct = default)
        => api.GetAsync<BalanceSheetInfo>($"accounting/balance-sheet?to={asOf}", ct);
}
