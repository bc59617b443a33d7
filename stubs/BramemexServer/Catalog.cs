// Part of the stand-in for the shop's cloud server: the catalogue (products, units, categories, taxes) and stock.
using Bramemex.Core.Api;
using Bramemex.Core.Pos;

namespace Bramemex.Server;

/// <summary>A product as held: Core's <see cref="ProductDetail"/> plus what the till item needs besides.</summary>
public sealed class Product
{
    public ProductDetail Detail { get; set; } = new();
    /// <summary>inclusive | exclusive: whether the sell price carries the tax.</summary>
    public string TaxType { get; set; } = "inclusive";
    /// <summary>Units this product may also be sold in (e.g. a box of 12).</summary>
    public List<string> SubUnitIds { get; set; } = new();
    public bool TrackSerial { get; set; }

    public string Id => Detail.Id;
}

public sealed partial class Tenant
{
    public List<Product> Products { get; } = new();
    public List<UnitItem> Units { get; } = new();
    public List<CategoryItem> Categories { get; } = new();
    public List<BrandItem> Brands { get; } = new();
    public List<TaxRateItem> Taxes { get; } = new();
    public List<InvoiceLayoutItem> InvoiceLayouts { get; } = new();
    /// <summary>Discount rules, promotions and price lists the till prices with.</summary>
    public PricingRules Pricing { get; set; } = new();
    /// <summary>On-hand quantity in base units, by "warehouseId|variationId".</summary>
    public Dictionary<string, decimal> Stock { get; } = new();

    public decimal StockOf(string warehouseId, string variationId) => Stock.GetValueOrDefault(warehouseId + "|" + variationId);

    public void MoveStock(string warehouseId, string variationId, decimal delta) =>
        Stock[warehouseId + "|" + variationId] = StockOf(warehouseId, variationId) + delta;

    public decimal TaxRate(string? taxId) => Wire.D(Taxes.FirstOrDefault(t => t.Id == taxId)?.RatePct);

    /// <summary>The product and variation behind a variation id, or null.</summary>
    public (Product P, ProductVariation V)? Variation(string? variationId)
    {
        foreach (var p in Products)
            foreach (var v in p.Detail.Variations)
                if (v.Id == variationId) return (p, v);
        return null;
    }

    /// <summary>One sellable line as the till caches it.</summary>
    public PosItem Item(Product p, ProductVariation v)
    {
        var d = p.Detail;
        var variable = d.Type == "variable";
        return new PosItem
        {
            VariationId = v.Id,
            ProductId = d.Id,
            Type = d.Type,
            Name = variable && !string.IsNullOrEmpty(v.Name) ? d.Name + " - " + v.Name : d.Name,
            Sku = v.Sku,
            Barcodes = v.Barcodes.ToList(),
            SellPrice = v.SellPrice,
            SellPriceIncTax = v.SellPriceIncTax,
            TaxRatePct = Wire.Qty(TaxRate(d.TaxId)),
            TaxType = p.TaxType,
            UnitId = d.UnitId,
            SubUnitIds = p.SubUnitIds.ToList(),
            ProductName = d.Name,
            VariantName = variable ? v.Name : null,
            VariantOrder = d.Variations.IndexOf(v),
            Attributes = new Dictionary<string, string>(v.Attributes),
            NameLocal = d.NameLocal,
            ManageStock = d.ManageStock,
            TrackSerial = p.TrackSerial,
            CategoryId = d.CategoryId,
            BrandId = d.BrandId,
            TaxId = d.TaxId,
            ImageUrl = v.ImageUrl,
        };
    }

    /// <summary>Every active variation of every active product, as till items.</summary>
    public IEnumerable<PosItem> Items() =>
        Products.Where(p => p.Detail.IsActive)
            .SelectMany(p => p.Detail.Variations.Where(v => v.IsActive).Select(v => Item(p, v)));

    /// <summary>Fills the pre-tax and tax-inclusive sell and purchase prices from the one given.</summary>
    public void Price(Product p, ProductVariation v, string sell, string purchase, bool includesTax)
    {
        var factor = 1m + TaxRate(p.Detail.TaxId) / 100m;
        decimal s = Wire.D(sell), b = Wire.D(purchase);
        v.SellPriceIncTax = Wire.Money(includesTax ? s : s * factor);
        v.SellPrice = Wire.Money(includesTax ? s / factor : s);
        v.PurchasePriceIncTax = Wire.Money(includesTax ? b : b * factor);
        v.PurchasePrice = Wire.Money(includesTax ? b / factor : b);
    }
}

public static class CatalogRoutes
{
    public static void MapCatalog(this RouteGroupBuilder api)
    {
        api.MapGet("units", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.Units));
        api.MapGet("categories", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.Categories));

        api.MapGet("pricing/active", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            c.Tenant.Pricing.Timezone = c.Tenant.Group<GeneralSettings>("general").Timezone;
            return c.Tenant.Pricing;
        }));

        api.MapGet("products/search", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            var q = Wire.Q(h, "q")?.Trim();
            if (q is null) return new List<PosItem>();
            var sellable = c.Tenant.Items().Where(i => i.Type != "ingredient").ToList();
            var exact = sellable.Where(i => i.Barcodes.Contains(q) || string.Equals(i.Sku, q, StringComparison.OrdinalIgnoreCase));
            var partial = sellable.Where(i => Wire.Has(i.Name, q) || Wire.Has(i.Sku, q) || Wire.Has(i.NameLocal, q));
            return exact.Concat(partial).DistinctBy(i => i.VariationId).Take(Wire.Limit(h, 24)).ToList();
        }));

        api.MapGet("products/barcode/{code}", (HttpContext h, ServerState s, string code) => s.Run(h, null, c =>
            c.Tenant.Items().FirstOrDefault(i => i.Barcodes.Contains(code) || string.Equals(i.Sku, code, StringComparison.OrdinalIgnoreCase))
            ?? throw WireError.NotFound("Barcode " + code)));
    }
}
