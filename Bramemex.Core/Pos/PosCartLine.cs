using System;
using System.Collections.Generic;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Core.Pos;

// One line in the sale-being-built.
//
// Mutable on purpose: a cart row is EDITED in place (the operator raises the qty,
// drops in a serial, swaps the unit) and the running total re-reads it.
public sealed class PosCartLine
{
    public PosCartLine(PosItem item)
    {
        Item = item;
        // Two lines of the SAME variation must NOT share a key. The variation id
        // alone is not unique; an appended nonce is.
        Key = item.VariationId + ":" + Guid.NewGuid().ToString("N");
    }

    public string Key { get; }
    public PosItem Item { get; }

    // The unit actually sold in — null = the variation's own base unit.
    public UnitItem? Unit { get; set; }

    // The service-staff attributed to this line — null = none.
    public ServiceStaffOption? Staff { get; set; }

    /// <summary>
    /// A new line starts at one unit.
    /// </summary>
    public decimal Qty { get; set; } = 1m;

    // The per-unit price, in the line's unit.
    public decimal UnitPrice { get; set; }

    // The row's discount percentage.
    public decimal DiscountPct { get; set; }

    public List<string> Serials { get; } = new();

    // Whether the shelf price already carries the tax.
    public bool PriceIncludesTax => Item.TaxType != "exclusive";

    // The shelf price: the tax-inclusive sell price unless the item's tax is exclusive.
    public decimal ShelfPrice => Dec.Parse(PriceIncludesTax ? Item.SellPriceIncTax : Item.SellPrice);
}

public sealed class CustomerGroupPricing
{
    public string Id { get; set; } = "";

    public string? AdjustmentPct { get; set; }

    public string? PriceGroupId { get; set; }
}

public sealed class BranchPriceList
{
    public string BranchId { get; set; } = "";
    public string PriceGroupId { get; set; } = "";
}

public sealed class ListPrice
{
    public string PriceGroupId { get; set; } = "";
    public string VariationId { get; set; } = "";

    // "fixed" | "percentage"
    public string PriceType { get; set; } = "fixed";
    /// <summary>
    /// This is kept as text and read according to PriceType.
    /// </summary>
    public string Value { get; set; } = "0";
}

// The price lists, as snapshot tables.
public sealed class PriceLists
{
    public List<CustomerGroupPricing> CustomerGroups { get; set; } = new();
    public List<BranchPriceList> BranchDefaults { get; set; } = new();
    public List<ListPrice> Prices { get; set; } = new();

    private Dictionary<string, ListPrice>? _index;

    public ListPrice? Find(string priceGroupId, string variationId)
    {
        // The index is built once, on the first Find. Later changes to Prices are not seen. When a
        // group and variation pair is duplicated, the first entry wins.
        _index ??= Prices.GroupBy(p => p.PriceGroupId + "|" + p.VariationId)
            .ToDictionary(g => g.Key, g => g.First());
        // The lookup key joins group and variation with "|", matching the index key above.
        return _index.TryGetValue(priceGroupId + "|" + variationId, out var p) ? p : null;
    }
}

// Everything PosCart and PricingEngine read that is not the cart or the wall clock.
public sealed class PricingRules
{
    public List<DiscountRule> DiscountRules { get; set; } = new();

    public List<Promotion> Promotions { get; set; } = new();

    public string Timezone { get; set; } = "Asia/Dhaka";

    // category_id -> parent_id.
    public Dictionary<string, string>? CategoryParents { get; set; } = new();

    public PriceLists PriceLists { get; set; } = new();
}
