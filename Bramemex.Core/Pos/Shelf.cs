using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bramemex.Core.Api;

namespace Bramemex.Core.Pos;

/// <summary>One variant-shelf row: a single variation, or a group row when
/// its product has several matching variations.</summary>
public sealed class ShelfRow
{
    public ShelfRow(PosItem item, IReadOnlyList<PosItem>? matches = null)
    {
        Item = item;
        Matches = matches ?? Array.Empty<PosItem>();
    }

    public PosItem Item { get; }
    public IReadOnlyList<PosItem> Matches { get; }
    public bool IsGroup => Matches.Count > 1;
    /// <summary>Shelf name: the product name for a group (a variation row's
    /// Name is its variation label), else the item's own name.</summary>
    public string Name => IsGroup ? (Item.ProductName ?? Item.Name) : Item.Name;
    /// <summary>
    /// Min and Max need at least one price; a group always has two or more and a single row has its
    /// own item.
    /// </summary>
    public decimal LowPrice => Prices().Min();
    public decimal HighPrice => Prices().Max();
    private IEnumerable<decimal> Prices() => IsGroup ? Matches.Select(Shelf.Price) : new[] { Shelf.Price(Item) };
}

public static class Shelf
{
    /// <summary>Shelf price, tax basis as the tenant sells it.</summary>
    public static decimal Price(PosItem i) =>
        decimal.Parse(i.TaxType == "exclusive" ? i.SellPrice : i.SellPriceIncTax, CultureInfo.InvariantCulture);

    /// <summary>Variant shelf: the search page returns one row per matching
    /// variation. Rows: a singleton product = its own row, a multi-match
    /// product = one group row (first-seen position), everything else (plain
    /// products, items without a product) untouched.</summary>
    public static List<ShelfRow> Rows(IEnumerable<PosItem> items)
    {
        var list = items as IList<PosItem> ?? items.ToList();
        // Only items with a product id, product name and variant name can be grouped; others
        // always stay as their own rows.
        var groups = list.Where(i => !string.IsNullOrEmpty(i.ProductId) && i.ProductName != null && i.VariantName != null)
            .GroupBy(i => i.ProductId!).ToDictionary(g => g.Key, g => (IReadOnlyList<PosItem>)g.ToList());
        var rows = new List<ShelfRow>();
        var shown = new HashSet<string>();
        foreach (var i in list)
        {
            // A product with one matching variation keeps a plain row so the shopper sees the
            // variant itself, not a group.
            if (i.ProductId == null || !groups.TryGetValue(i.ProductId, out var all) || all.Count < 2) rows.Add(new ShelfRow(i));
            else if (shown.Add(i.ProductId)) rows.Add(new ShelfRow(i, all));
        }
        return rows;
    }
}
