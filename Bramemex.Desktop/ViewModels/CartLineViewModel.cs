/*
 * Wraps one PosCartLine for display as a row on the bill, reading its name, SKU, quantity, price
 * and unit/staff text straight from the line. The increase, decrease and remove commands pass this
 * row object back to the owning PosViewModel, which does the actual change. Refresh is what tells
 * the view to re-read the computed text after such a change.
 */
using System.Globalization;
using Bramemex.Core.Api;
using Bramemex.Core.Pos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>One row on the bill.</summary>
public sealed partial class CartLineViewModel : ObservableObject
{
    private readonly PosViewModel _pos;

    public CartLineViewModel(PosViewModel pos, PosCartLine line)
    {
        _pos = pos;
        Line = line;
    }

    public PosCartLine Line { get; }

    public string Name => Line.Item.Name;
    public string Sku => Line.Item.Sku;
    /// <summary>
    /// The format drops trailing zeros and keeps at most three decimals, with a dot in any culture:
    /// 2 shows as "2" and 1.5 as "1.5".
    /// </summary>
    public string QtyText => Line.Qty.ToString("0.###", CultureInfo.InvariantCulture);
    public string PriceText => _pos.Money(Line.UnitPrice);

    /// <summary>"Unit · Staff" (or just one). Null when neither was filled in.</summary>
    public string? UnitAndStaff =>
        Line.Unit is not null
            ? Line.Staff is not null ? $"{Line.Unit.Name} · {Line.Staff.Name}" : Line.Unit.Name
            : Line.Staff?.Name;

    [RelayCommand]
    private void Increase() => _pos.ChangeQty(this, 1m);

    [RelayCommand]
    private void Decrease() => _pos.ChangeQty(this, -1m);

    [RelayCommand]
    private void Remove() => _pos.RemoveLine(this);

    /// <summary>The line's total changes with its quantity.</summary>
    [ObservableProperty] private string _totalText = "";
    /// <summary>
    /// PriceText and QtyText are computed and raise no notice of their own, so the view only
    /// re-reads them here; the total arrives already formatted.
    /// </summary>
    public void Refresh(string total) { OnPropertyChanged(nameof(PriceText)); TotalText = total; OnPropertyChanged(nameof(QtyText)); }
}
