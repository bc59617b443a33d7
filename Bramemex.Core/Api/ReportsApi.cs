/*
 * Extension methods on ApiClient that read tax, stock valuation, sales, dashboard and
 * register-session data. Each one issues a single GET on a relative path and returns the
 * deserialized model.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bramemex.Core.Api;

/// <summary>Reports + dashboard + registers read — over /api/v1.</summary>
public static class ReportsApi
{
    public static Task<TaxReportInfo> TaxReportAsync(this ApiClient api,
        string from, string to, CancellationToken ct = default)
        => api.GetAsync<TaxReportInfo>($"reports/tax?from={from}&to={to}", ct);

    /// <summary>
    /// warehouseId is optional and escaped when present; groupBy is inserted as given.
    /// </summary>
    public static Task<StockValuationInfo> StockValuationAsync(this ApiClient api,
        string groupBy, string? warehouseId, CancellationToken ct = default)
        => api.GetAsync<StockValuationInfo>(
            $"reports/stock-valuation?groupBy={groupBy}"
            + (warehouseId is null ? "" : $"&warehouseId={Uri.EscapeDataString(warehouseId)}"), ct);

    /// <summary>
    /// Register sessions come back a page at a time; pass null for the first page and a cursor for
    /// later ones.
    /// </summary>
    public static Task<Page<RegisterSession>> RegistersAsync(this ApiClient api,
        string? cursor, int limit = 30, CancellationToken ct = default)
        => api.GetAsync<Page<RegisterSession>>(
            $"registers?limit={limit}"
            + (cursor is null ? "" : $"&cursor={Uri.EscapeDataString(cursor)}"), ct);

    public static Task<RegisterSession> RegisterAsync(this ApiClient api,
        string id, CancellationToken ct = default)
        => api.GetAsync<RegisterSession>($"registers/{Uri.EscapeDataString(id)}", ct);

    public static Task<DashboardInfo> DashboardAsync(this ApiClient api,
        string from, string to, CancellationToken ct = default)
        => api.GetAsync<DashboardInfo>($"dashboard?from={from}&to={to}", ct);

    /// <summary>
    /// from, to and groupBy go into the query unescaped, so they must already be URL-safe.
    /// </summary>
    public static Task<SalesReportInfo> SalesReportAsync(this ApiClient api,
        string from, string to, string groupBy, CancellationToken ct = default)
        => api.GetAsync<SalesReportInfo>($"reports/sales?from={from}&to={to}&groupBy={groupBy}", ct);
}
