using System.Text.Json;

namespace Bramemex.Core.Api;

/// <summary>Compact product row for the products list.</summary>
public sealed class ProductListItem
{
    public string Id { get; set; } = "";
    /// <summary>"single" | "variable".</summary>
    public string Type { get; set; } = "single";
    public string Name { get; set; } = "";
    public string? NameLocal { get; set; }
    public string Sku { get; set; } = "";
    public string UnitId { get; set; } = "";
    public string? CategoryId { get; set; }
    public string? BrandId { get; set; }
    public string? TaxId { get; set; }
    /// <summary>Selling price range across active variations (inc tax).</summary>
    public string MinPriceIncTax { get; set; } = "0";
    /// <summary>
    /// Prices are decimal strings, matching the other financial fields.
    /// </summary>
    public string MaxPriceIncTax { get; set; } = "0";
    public bool ManageStock { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Counts variations, so a "single" product is expected to show one.
    /// </summary>
    public int VariationCount { get; set; }
}

/// <summary>A variation as sent to products/create, products/update and products/bulk.</summary>
public sealed class ProductVariation
{
    /// <summary>
    /// Id is sent with each variation so an update can match it against the existing one.
    /// </summary>
    public string Id { get; set; } = "";
    public string Sku { get; set; } = "";
    public string? Name { get; set; }
    public List<string> Barcodes { get; set; } = new();
    public Dictionary<string, string> Attributes { get; set; } = new();
    public string PurchasePrice { get; set; } = "0";
    public string PurchasePriceIncTax { get; set; } = "0";
    /// <summary>
    /// Both exclusive and inclusive prices are held, but ToInput sends only the inclusive ones,
    /// flagged by priceIncludesTax.
    /// </summary>
    public string SellPrice { get; set; } = "0";
    public string SellPriceIncTax { get; set; } = "0";
    /// <summary>Floor for discount prompts; financial fields are decimal strings.</summary>
    public string? MinSellPrice { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>products/create and update input.</summary>
    public Dictionary<string, object?> ToInput(string? sellPriceIncTax = null, string? purchasePriceIncTax = null, IEnumerable<string>? barcodes = null, bool? isActive = null) => new()
    {
        ["id"] = Id,
        ["sku"] = Sku,
        ["barcodes"] = (barcodes ?? Barcodes).ToArray(),
        ["attributes"] = Attributes,
        ["sellPrice"] = sellPriceIncTax ?? SellPriceIncTax,
        ["purchasePrice"] = purchasePriceIncTax ?? PurchasePriceIncTax,
        ["priceIncludesTax"] = true,
        ["minSellPrice"] = MinSellPrice,
        ["imageUrl"] = ImageUrl,
        ["groupPrices"] = GroupPrices,
        ["isActive"] = isActive ?? IsActive,
    };

    /// <summary>Opaque pass-through so saves don't clobber configured group prices.</summary>
    public List<JsonElement> GroupPrices { get; set; } = new();
}
