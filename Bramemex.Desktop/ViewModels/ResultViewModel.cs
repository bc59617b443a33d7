using Bramemex.Core.Api;
using Bramemex.Core.Pos;

namespace Bramemex.Desktop.ViewModels;

/// <summary>
/// One cell of the shelf. A cell may stand for a single item or a group of options.
/// </summary>
public sealed class ResultViewModel
{
    public ResultViewModel(ShelfRow row, string priceText)
    {
        Row = row;
        PriceText = priceText;
    }

    /// <summary>The cell itself.</summary>
    public ShelfRow Row { get; }

    /// <summary>What the cell stands for when there is nothing to choose between.</summary>
    public PosItem Item => Row.Item;

    public string Name => Row.Name;
    /// <summary>
    /// A group shows how many options it holds in place of a code, so Item's code is only read for
    /// single-item cells.
    /// </summary>
    public string Sku => Row.IsGroup ? $"{Row.Matches.Count} options" : Item.Sku;
    /// <summary>
    /// Formatted once when built, so it won't follow later price changes.
    /// </summary>
    public string PriceText { get; }
}
