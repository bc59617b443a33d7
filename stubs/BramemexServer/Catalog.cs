// Part of the stand-in for the shop's cloud server: the catalogue (products, units, categories, taxes) and stock.
using System.Text.Json;
using System.Text.Json.Nodes;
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
        var s = Wire.D(sell);
        v.SellPriceIncTax = Wire.Money(includesTax ? s : s * factor);
        v.SellPrice = Wire.Money(includesTax ? s / factor : s);
        Cost(p, v, Wire.D(purchase), includesTax);
    }

    /// <summary>Fills the pre-tax and tax-inclusive purchase (cost) prices from the one given.</summary>
    public void Cost(Product p, ProductVariation v, decimal cost, bool includesTax)
    {
        var factor = 1m + TaxRate(p.Detail.TaxId) / 100m;
        v.PurchasePriceIncTax = Wire.Money(includesTax ? cost : cost * factor);
        v.PurchasePrice = Wire.Money(includesTax ? cost / factor : cost);
    }
}

/// <summary>Reads of a PATCH body, where a present null means "clear".</summary>
internal static class Patch
{
    public static bool Has(JsonObject o, string key) => o.ContainsKey(key);

    public static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static bool? Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}

public sealed partial class ServerState
{
    internal sealed record NewVariation(string? Sku, string? Name, string? SellPriceIncTax, string? PurchasePriceIncTax, bool? IsActive,
        List<string>? Barcodes, Dictionary<string, string>? Attributes);

    internal sealed record NewProduct(string? Type, string? Name, string? NameLocal, string? UnitId, string? CategoryId, string? BrandId,
        string? TaxId, bool? ManageStock, string? AlertQty, List<NewVariation>? Variations);

    private static void CheckRefs(Tenant t, Check check, string? unitId, string? categoryId, string? brandId, string? taxId)
    {
        check.If(unitId is not null && t.Units.All(u => u.Id != unitId), "unitId", "Pick a unit this business has.")
             .If(categoryId is not null && t.Categories.All(x => x.Id != categoryId), "categoryId", "Unknown category.")
             .If(brandId is not null && t.Brands.All(x => x.Id != brandId), "brandId", "Unknown brand.")
             .If(taxId is not null && t.Taxes.All(x => x.Id != taxId), "taxId", "Unknown tax rate.");
    }

    private static void CheckBarcodes(Tenant t, Check check, IEnumerable<string> codes, string path, string? exceptProductId)
    {
        foreach (var code in codes)
            check.If(t.Products.Any(p => p.Id != exceptProductId && p.Detail.Variations.Any(v => v.Barcodes.Contains(code))), path, "Barcode " + code + " is on another product.");
    }

    internal ProductDetail CreateProduct(Tenant t, NewProduct body)
    {
        var check = new Check().Need(body.Name, "name", "Enter the product name.").Need(body.UnitId, "unitId", "Pick a unit.")
            .If(body.Variations is not { Count: > 0 }, "variations", "Enter the price.");
        CheckRefs(t, check, body.UnitId, body.CategoryId, body.BrandId, body.TaxId);
        foreach (var (v, i) in (body.Variations ?? []).Select((v, i) => (v, i)))
        {
            check.Number(v.SellPriceIncTax, $"variations[{i}].sellPriceIncTax");
            if (v.PurchasePriceIncTax is not null) check.Number(v.PurchasePriceIncTax, $"variations[{i}].purchasePriceIncTax");
            CheckBarcodes(t, check, v.Barcodes ?? [], $"variations[{i}].barcodes", null);
        }
        check.ThrowIfAny();
        var p = new Product
        {
            Detail = new ProductDetail
            {
                Id = NewId("prd"), Type = body.Type ?? "single", Name = body.Name!.Trim(), NameLocal = body.NameLocal, UnitId = body.UnitId!,
                CategoryId = body.CategoryId, BrandId = body.BrandId, TaxId = body.TaxId, ManageStock = body.ManageStock ?? true,
                AlertQty = body.AlertQty, Version = 1,
            },
        };
        p.Detail.Sku = t.Number("P");
        foreach (var (nv, i) in body.Variations!.Select((v, i) => (v, i)))
        {
            var v = new ProductVariation
            {
                Id = NewId("var"), Sku = string.IsNullOrWhiteSpace(nv.Sku) ? p.Detail.Sku + (i == 0 ? "" : "-" + (i + 1)) : nv.Sku, Name = nv.Name,
                Barcodes = nv.Barcodes?.Where(b => !string.IsNullOrWhiteSpace(b)).ToList() ?? [], Attributes = nv.Attributes ?? [], IsActive = nv.IsActive ?? true,
            };
            p.Detail.Variations.Add(v);
            t.Price(p, v, nv.SellPriceIncTax!, nv.PurchasePriceIncTax ?? "0", includesTax: true);
        }
        t.Products.Add(p);
        t.Touch(p.Id);
        Publish(t.Id, "catalog", new { productId = p.Id });
        return p.Detail;
    }

    /// <summary>A PATCH of a product: only the keys sent; variations matched by id, new ones added.</summary>
    internal ProductDetail UpdateProduct(Tenant t, Product p, JsonObject body)
    {
        var d = p.Detail;
        var check = new Check();
        if (Patch.Has(body, "name")) check.Need(Patch.Str(body, "name"), "name", "Enter the product name.");
        CheckRefs(t, check, Patch.Str(body, "unitId"), Patch.Str(body, "categoryId"), Patch.Str(body, "brandId"), Patch.Str(body, "taxId"));
        var variations = body["variations"] as JsonArray ?? [];
        foreach (var (node, i) in variations.Select((n, i) => (n as JsonObject ?? new JsonObject(), i)))
        {
            if (Patch.Has(node, "sellPrice")) check.Number(Patch.Str(node, "sellPrice"), $"variations[{i}].sellPrice");
            if (Patch.Has(node, "purchasePrice")) check.Number(Patch.Str(node, "purchasePrice"), $"variations[{i}].purchasePrice");
            CheckBarcodes(t, check, node["barcodes"]?.Deserialize<List<string>>(Wire.Json) ?? [], $"variations[{i}].barcodes", p.Id);
        }
        check.ThrowIfAny();

        if (Patch.Has(body, "name")) d.Name = Patch.Str(body, "name")!.Trim();
        if (Patch.Has(body, "nameLocal")) d.NameLocal = Patch.Str(body, "nameLocal");
        if (Patch.Str(body, "unitId") is { } unit) d.UnitId = unit;
        if (Patch.Has(body, "categoryId")) d.CategoryId = Patch.Str(body, "categoryId");
        if (Patch.Has(body, "brandId")) d.BrandId = Patch.Str(body, "brandId");
        if (Patch.Has(body, "taxId")) d.TaxId = Patch.Str(body, "taxId");
        if (Patch.Bool(body, "manageStock") is { } manage) d.ManageStock = manage;
        if (Patch.Bool(body, "isActive") is { } active) d.IsActive = active;
        if (Patch.Has(body, "alertQty")) d.AlertQty = Patch.Str(body, "alertQty");
        foreach (var node in variations.OfType<JsonObject>())
        {
            var id = Patch.Str(node, "id");
            var v = d.Variations.FirstOrDefault(x => x.Id == id);
            if (v is null)
            {
                v = new ProductVariation { Id = NewId("var"), Sku = d.Sku + "-" + (d.Variations.Count + 1) };
                d.Variations.Add(v);
            }
            if (!string.IsNullOrWhiteSpace(Patch.Str(node, "sku"))) v.Sku = Patch.Str(node, "sku")!;
            if (node["barcodes"] is JsonArray codes) v.Barcodes = codes.Deserialize<List<string>>(Wire.Json)!.Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
            if (node["attributes"] is JsonObject attrs) v.Attributes = attrs.Deserialize<Dictionary<string, string>>(Wire.Json)!;
            if (Patch.Has(node, "minSellPrice")) v.MinSellPrice = Patch.Str(node, "minSellPrice");
            if (Patch.Has(node, "imageUrl")) v.ImageUrl = Patch.Str(node, "imageUrl");
            if (node["groupPrices"] is JsonArray groups) v.GroupPrices = groups.Deserialize<List<JsonElement>>(Wire.Json)!;
            if (Patch.Bool(node, "isActive") is { } on) v.IsActive = on;
            t.Price(p, v, Patch.Str(node, "sellPrice") ?? (Patch.Bool(node, "priceIncludesTax") == false ? v.SellPrice : v.SellPriceIncTax),
                Patch.Str(node, "purchasePrice") ?? (Patch.Bool(node, "priceIncludesTax") == false ? v.PurchasePrice : v.PurchasePriceIncTax),
                Patch.Bool(node, "priceIncludesTax") ?? true);
        }
        d.Version++;
        t.Touch(p.Id);
        Publish(t.Id, "catalog", new { productId = p.Id });
        return d;
    }

    /// <summary>One row per stock-kept SKU: qty (in one warehouse or all), value at cost, low/out.</summary>
    internal static IEnumerable<StockLevelRow> StockRows(Tenant t, string? warehouseId) =>
        t.Products.Where(p => p.Detail.ManageStock && p.Detail.IsActive).SelectMany(p => p.Detail.Variations.Select(v =>
        {
            var qty = warehouseId is null ? t.Warehouses.Sum(w => t.StockOf(w.Id, v.Id)) : t.StockOf(warehouseId, v.Id);
            var cost = Wire.D(v.PurchasePrice);
            return new StockLevelRow
            {
                VariationId = v.Id, ProductId = p.Id, ProductName = p.Detail.Name, VariationName = v.Name, Sku = v.Sku,
                Qty = Wire.Qty(qty), Unit = t.Units.FirstOrDefault(u => u.Id == p.Detail.UnitId)?.ShortName,
                AvgCost = Wire.Money(cost), StockValue = Wire.Money(qty * cost), SellPrice = v.SellPriceIncTax,
                CategoryName = t.Categories.FirstOrDefault(x => x.Id == p.Detail.CategoryId)?.Name, AlertQty = p.Detail.AlertQty,
                IsLow = p.Detail.AlertQty is { } a && qty <= Wire.D(a),
            };
        }));

    internal DocCreated Adjust(Tenant t, StockAdjustmentInput input)
    {
        var check = new Check().Need(input.WarehouseId, "warehouseId", "Pick the warehouse.")
            .If(t.Warehouses.All(w => w.Id != input.WarehouseId), "warehouseId", "Unknown warehouse.")
            .If(input.Reason is not ("correction" or "found" or "damage" or "expiry" or "expired" or "theft" or "internal_use" or "sample" or "count" or "other"), "reason", "Pick a reason.")
            .If(input.Lines.Count == 0, "lines", "Add at least one item.");
        foreach (var (l, i) in input.Lines.Select((l, i) => (l, i)))
            check.If(t.Variation(l.VariationId) is null, $"lines[{i}].variationId", "Unknown item.")
                 .If(!Wire.TryDec(l.Qty, out var q) || q == 0, $"lines[{i}].qty", "Enter how many to add or take away.");
        check.ThrowIfAny();
        var value = 0m;
        foreach (var l in input.Lines)
        {
            t.MoveStock(input.WarehouseId, l.VariationId, Wire.D(l.Qty));
            value += Wire.D(l.Qty) * Wire.D(t.Variation(l.VariationId)!.Value.V.PurchasePrice);
        }
        var doc = new DocCreated { Id = NewId("adj"), Number = t.Number("ADJ"), Total = Wire.Money(value), DueTotal = Wire.Money(0) };
        t.Adjustments.Add(new AdjustmentRecord(doc.Number, Wire.Now(), input.Reason, value, input.Note));
        return doc;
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

        api.MapGet("products", (HttpContext h, ServerState s) => s.Run(h, "products.view", c =>
        {
            var q = Wire.Q(h, "q");
            var all = Wire.Q(h, "status") == "all";
            var rows = c.Tenant.Products.Where(p => (all || p.Detail.IsActive)
                    && (Wire.Has(p.Detail.Name, q) || Wire.Has(p.Detail.Sku, q) || p.Detail.Variations.Any(v => Wire.Has(v.Sku, q) || v.Barcodes.Contains(q!))))
                .OrderBy(p => p.Detail.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p =>
                {
                    var d = p.Detail;
                    var prices = d.Variations.Where(v => v.IsActive).Select(v => Wire.D(v.SellPriceIncTax)).DefaultIfEmpty(0m).ToList();
                    return new ProductListItem
                    {
                        Id = d.Id, Type = d.Type, Name = d.Name, NameLocal = d.NameLocal, Sku = d.Sku, UnitId = d.UnitId, CategoryId = d.CategoryId,
                        BrandId = d.BrandId, TaxId = d.TaxId, MinPriceIncTax = Wire.Money(prices.Min()), MaxPriceIncTax = Wire.Money(prices.Max()),
                        ManageStock = d.ManageStock, IsActive = d.IsActive, VariationCount = d.Variations.Count,
                    };
                });
            return Wire.Paged(rows, h);
        }));

        api.MapGet("products/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, "products.view", c =>
            (c.Tenant.Products.FirstOrDefault(p => p.Id == id) ?? throw WireError.NotFound("Product")).Detail));

        api.MapPost("products", (HttpContext h, ServerState s, ServerState.NewProduct? body) => s.Run(h, "products.create", c =>
            s.CreateProduct(c.Tenant, body ?? new ServerState.NewProduct(null, null, null, null, null, null, null, null, null, null))));

        api.MapPatch("products/{id}", (HttpContext h, ServerState s, string id, JsonObject? body) => s.Run(h, "products.update", c =>
        {
            var p = c.Tenant.Products.FirstOrDefault(x => x.Id == id) ?? throw WireError.NotFound("Product");
            Wire.CheckVersion(h, p.Detail.Version);
            return s.UpdateProduct(c.Tenant, p, body ?? new JsonObject());
        }));

        api.MapGet("invoice-layouts", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.InvoiceLayouts));
        api.MapGet("brands", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.Brands));
        api.MapGet("taxes", (HttpContext h, ServerState s) => s.Run(h, null, c => c.Tenant.Taxes));

        api.MapPost("brands", (HttpContext h, ServerState s, BrandItem? body) => s.Run(h, "products.create", c =>
        {
            new Check().Need(body?.Name, "name", "Enter the brand name.").ThrowIfAny();
            var brand = new BrandItem { Id = s.NewId("brand"), Name = body!.Name.Trim() };
            c.Tenant.Brands.Add(brand);
            return brand;
        }));

        api.MapGet("stock/levels", (HttpContext h, ServerState s) => s.Run(h, "inventory.view", c =>
        {
            string? q = Wire.Q(h, "q"), status = Wire.Q(h, "status");
            var rows = ServerState.StockRows(c.Tenant, Wire.Q(h, "warehouseId"))
                .Where(r => (Wire.Has(r.ProductName, q) || Wire.Has(r.Sku, q))
                            && (status != "out" || Wire.D(r.Qty) <= 0) && (status != "low" || (r.IsLow && Wire.D(r.Qty) > 0)));
            return Wire.Paged(rows, h);
        }));

        api.MapGet("stock/summary", (HttpContext h, ServerState s) => s.Run(h, "inventory.view", c =>
        {
            var rows = ServerState.StockRows(c.Tenant, Wire.Q(h, "warehouseId")).ToList();
            return new StockSummaryInfo
            {
                SkuCount = rows.Count,
                LowCount = rows.Count(r => r.IsLow && Wire.D(r.Qty) > 0),
                OutCount = rows.Count(r => Wire.D(r.Qty) <= 0),
                TotalQty = Wire.Qty(rows.Sum(r => Wire.D(r.Qty))),
                StockValue = Wire.Money(rows.Sum(r => Wire.D(r.StockValue))),
                RetailValue = Wire.Money(rows.Sum(r => Wire.D(r.Qty) * Wire.D(r.SellPrice))),
            };
        }));

        api.MapPost("stock-adjustments", (HttpContext h, ServerState s, StockAdjustmentInput? body) => s.Run(h, "inventory.adjust", c =>
            s.Adjust(c.Tenant, body ?? new StockAdjustmentInput { WarehouseId = "" })));
    }
}
