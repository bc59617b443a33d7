/*
 * Pairs a product list item with a preformatted price, exposing display fields read live from the
 * item.
 */
using Bramemex.Core.Api;

namespace Bramemex.Desktop.ViewModels;

public sealed class ProductRow
{
    public ProductRow(ProductListItem item, string price)
    {
        Item = item;
        PriceText = price;
    }

    public ProductListItem Item { get; }
    public string Name => Item.Name;
    public string Sku => Item.Sku;
    public string PriceText { get; }
    /// <summary>
    /// Blank for "single"; "variable" with a count of 3 gives "3 variations"; any other type shows
    /// its raw string.
    /// </summary>
    public string Kind => Item.Type == "single" ? "" : Item.Type == "variable" ? $"{Item.VariationCount} variations" : Item.Type;
    public bool Inactive => !Item.IsActive;
}
