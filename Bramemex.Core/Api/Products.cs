using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bramemex.Core.Api;

/// <summary>
/// Full product detail, with variations.
/// </summary>
public sealed class ProductDetail
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Kept as the wire string; values other than the two named are not checked here.
    /// </summary>
    public string Type { get; set; } = "single"; // single | variable
    public string Name { get; set; } = "";
    public string? NameLocal { get; set; }
    public string Sku { get; set; } = "";
    public string? CategoryId { get; set; }
    public string? BrandId { get; set; }
    public string? TaxId { get; set; }
    public string UnitId { get; set; } = "";
    public bool ManageStock { get; set; }
    /// <summary>
    /// A decimal string, or null when no alert level is set.
    /// </summary>
    public string? AlertQty { get; set; }
    public List<ProductVariation> Variations { get; set; } = [];
    public bool IsActive { get; set; } = true;
    /// <summary>Echo it as If-Match when patching.</summary>
    public int Version { get; set; }
}

/// <summary>A product category, as a picker option.</summary>
public sealed class CategoryItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Set for a subcategory — its parent. Null for a top-level category.</summary>
    public string? ParentId { get; set; }
    /// <summary>
    /// The picker shows Name, so ToString has to stay the display text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class BrandItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

/// <summary>A tax rate, as a picker option.</summary>
public sealed class TaxRateItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A decimal string as the API sends it, not a number; parse it before doing arithmetic.
    /// </summary>
    public string RatePct { get; set; } = "0";
    public bool IsActive { get; set; } = true;
    public override string ToString() => Name;
}

/// <summary>
/// Endpoints for managing the catalog and stock from the desk: products, units, categories,
/// brands, tax rates, invoice layouts, stock levels and stock adjustments.
/// </summary>
public static class ManageApi
{
    /// <summary>
    /// Builds a query string from the pairs in order, skipping any pair whose value is null or
    /// empty, so an unset filter never reaches the URL. The first kept pair gets '?', each later
    /// one '&amp;'; values are escaped, keys are not. With no kept pairs it returns "", e.g. ("q",
    /// null), ("limit", "50") gives "?limit=50".
    /// </summary>
    private static string Query(params (string Key, string? Value)[] pairs)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (key, value) in pairs)
            if (!string.IsNullOrEmpty(value)) sb.Append(sb.Length == 0 ? '?' : '&').Append(key).Append('=').Append(Uri.EscapeDataString(value));
        return sb.ToString();
    }

    /// <summary>GET products, paged and searchable, all statuses.</summary>
    public static Task<Page<ProductListItem>> ProductsAsync(this ApiClient api, string? q, string? cursor, int limit = 50,
        CancellationToken ct = default)
        => api.GetAsync<Page<ProductListItem>>("products" + Query(("q", q), ("cursor", cursor), ("limit", limit.ToString()), ("status", "all")), ct);

    /// <summary>GET a product in full.</summary>
    public static Task<ProductDetail> ProductAsync(this ApiClient api, string id, CancellationToken ct = default)
        => api.GetAsync<ProductDetail>("products/" + Uri.EscapeDataString(id), ct);

    /// <summary>POST a new product.</summary>
    public static Task<ProductDetail> CreateProductAsync(this ApiClient api, object body, CancellationToken ct = default)
        => api.SendAsync<ProductDetail>(HttpMethod.Post, "products", body, auth: true, ct: ct, idempotencyKey: Guid.NewGuid().ToString());

    /// <summary>PATCH a product; <paramref name="version"/> is echoed as If-Match so a stale edit is refused, not overwritten.</summary>
    public static Task<ProductDetail> UpdateProductAsync(this ApiClient api, string id, object patch, int version,
        CancellationToken ct = default)
        => api.SendAsync<ProductDetail>(new HttpMethod("PATCH"), "products/" + Uri.EscapeDataString(id), patch,
            auth: true, ct: ct, ifMatch: "\"" + version + "\"");

    /// <summary>GET invoice-layouts — the saved receipt designs, for the sale print's layout picker.</summary>
    public static Task<List<InvoiceLayoutItem>> InvoiceLayoutsAsync(this ApiClient api, CancellationToken ct = default)
        => api.GetAsync<List<InvoiceLayoutItem>>("invoice-layouts", ct);

    /// <summary>GET units — the units of measure, for a Unit picker.</summary>
    public static Task<List<UnitItem>> UnitsAsync(this ApiClient api, CancellationToken ct = default)
        => api.GetAsync<List<UnitItem>>("units", ct);

    /// <summary>GET the category list → a flat picker list, each subcategory carrying its <see cref="CategoryItem.ParentId"/>.</summary>
    public static Task<List<CategoryItem>> CategoriesAsync(this ApiClient api, CancellationToken ct = default)
        => api.GetAsync<List<CategoryItem>>("categories", ct);

    /// <summary>GET the brand list → a flat picker list.</summary>
    public static Task<List<BrandItem>> BrandsAsync(this ApiClient api, CancellationToken ct = default)
        => api.GetAsync<List<BrandItem>>("brands", ct);

    /// <summary>POST a new brand by name.</summary>
    public static Task<BrandItem> CreateBrandAsync(this ApiClient api, string name, CancellationToken ct = default)
        => api.SendAsync<BrandItem>(HttpMethod.Post, "brands", new { Name = name }, auth: true, ct: ct, idempotencyKey: Guid.NewGuid().ToString());

    /// <summary>GET the tax-rate list → a flat picker list.</summary>
    public static Task<List<TaxRateItem>> TaxRatesAsync(this ApiClient api, CancellationToken ct = default)
        => api.GetAsync<List<TaxRateItem>>("taxes", ct);

    /// <summary>GET stock levels — one row per SKU, paged and filtered.</summary>
    public static Task<Page<StockLevelRow>> StockLevelsAsync(this ApiClient api, string? q, string? status,
        string? warehouseId, string? cursor, int limit = 50, CancellationToken ct = default)
        => api.GetAsync<Page<StockLevelRow>>("stock/levels" + Query(
            ("q", q), ("status", status), ("warehouseId", warehouseId), ("cursor", cursor), ("limit", limit.ToString())), ct);

    /// <summary>Whole-table stock totals — the summary's SKU/low/out counts and money values.</summary>
    public static Task<StockSummaryInfo> StockSummaryAsync(this ApiClient api, string? warehouseId, CancellationToken ct = default)
        => api.GetAsync<StockSummaryInfo>("stock/summary" + Query(("warehouseId", warehouseId)), ct);

    /// <summary>POST a manual stock adjustment (± per SKU).</summary>
    public static Task<DocCreated> AdjustStockAsync(this ApiClient api, StockAdjustmentInput input,
        CancellationToken ct = default)
        => api.SendAsync<DocCreated>(HttpMethod.Post, "stock-adjustments", input, auth: true,
            ct: ct, idempotencyKey: Guid.NewGuid().ToString());
}

/// <summary>One SKU's stock position: qty, value at average cost, sell price, and reorder state.</summary>
public sealed class StockLevelRow
{
    public string VariationId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? VariationName { get; set; }
    public string Sku { get; set; } = "";
    /// <summary>
    /// Quantities and money here are strings, so they keep the API's exact decimals; parse them
    /// before comparing or summing.
    /// </summary>
    public string Qty { get; set; } = "0";
    /// <summary>Unit of measure.</summary>
    public string? Unit { get; set; }
    public string AvgCost { get; set; } = "0";
    public string StockValue { get; set; } = "0";
    public string SellPrice { get; set; } = "0";
    /// <summary>Category name; null when uncategorized.</summary>
    public string? CategoryName { get; set; }
    public string? AlertQty { get; set; }
    /// <summary>
    /// Reorder state as reported by the API; it is not worked out from Qty and AlertQty here.
    /// </summary>
    public bool IsLow { get; set; }
}

/// <summary>Whole-table stock totals (decimal strings for quantities and values).</summary>
public sealed class StockSummaryInfo
{
    public int SkuCount { get; set; }
    public int LowCount { get; set; }
    public int OutCount { get; set; }
    public string TotalQty { get; set; } = "0";
    public string StockValue { get; set; } = "0";
    public string RetailValue { get; set; } = "0";
}

/// <summary>One changed line: a SKU and its signed delta — positive adds, negative takes away.</summary>
public sealed class StockAdjustmentLine
{
    public string VariationId { get; set; } = "";
    /// <summary>
    /// Signed decimal string, e.g. "-2" takes two away and "3" adds three.
    /// </summary>
    public string Qty { get; set; } = "0";
}

/// <summary>The stock adjustment body posted to the API.</summary>
public sealed class StockAdjustmentInput
{
    public string WarehouseId { get; set; } = "";
    /// <summary>count · damage · expired · correction · other — free text stays in Note.</summary>
    public string Reason { get; set; } = "correction";
    public string? Note { get; set; }
    public List<StockAdjustmentLine> Lines { get; set; } = [];
}
