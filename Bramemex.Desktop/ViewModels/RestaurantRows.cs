namespace Bramemex.Desktop.ViewModels;

using System.Collections.Generic;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Selectable option of a modifier set, with its display label.</summary>
public sealed partial class OptionChoice : ObservableObject
{
    public ModifierSet Set { get; set; } = new();
    public ModifierOption Option { get; set; } = new();
    public string Label { get; set; } = "";

    /// <summary>
    /// The toolkit generates a notifying Selected property from this field, which is why the class
    /// must be partial.
    /// </summary>
    [ObservableProperty] private bool _selected;
}

/// <summary>Table tile on the floor plan.</summary>
public sealed class TableTile
{
    public PlanTable Table { get; set; } = new();
    public string Status { get; set; } = "";
    /// <summary>Subtext under the name.</summary>
    public string Detail { get; set; } = "";

    public string Name => Table.Name;
    /// <summary>
    /// These checks read Table.Status, not the tile's own Status property. The match is exact and
    /// case-sensitive, so an unrecognised value leaves every flag false.
    /// </summary>
    public bool IsFree => Table.Status == "free";
    public bool IsOccupied => Table.Status == "occupied";
    public bool IsBillPrinted => Table.Status == "bill_printed";
    public bool IsReserved => Table.Status == "reserved";
    public bool IsCleaning => Table.Status == "cleaning";
}

/// <summary>Per-line row in the expanded order ticket.</summary>
public sealed class OrderLineRow : ObservableObject
{
    public RestaurantOrderLine Line { get; set; } = new();
    /// <summary>
    /// The "0.###" invariant format drops trailing zeros and always uses a dot regardless of
    /// locale. For example, a quantity of 2.500 shows as "2.5 × Soup" and 1 shows as "1 × Soup".
    /// </summary>
    public string Title =>
        $"{Dec.Parse(Line.Qty).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} × {Line.Name}";
    /// <summary>Modifier names + optional note joined for display.
    /// Empty when the line carries neither.</summary>
    public string Extras
    {
        // This is rebuilt on every read, and no change notification is raised when Line changes.
        get
        {
            var parts = new List<string>();
            foreach (var m in Line.Modifiers) parts.Add(m.Name);
            // A null or empty note is skipped, and a present note always follows the modifier
            // names.
            if (!string.IsNullOrEmpty(Line.Note)) parts.Add(Line.Note!);
            return string.Join(", ", parts);
        }
    }
    /// <summary>Drives the second-row visibility in XAML so empty
    /// items don't get a stray blank line.</summary>
    public bool HasExtras => Extras.Length > 0;
    public bool IsNew => Line.Status == "new";
    public string Total { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>Order on the counter list.</summary>
public sealed class CounterOrder
{
    public RestaurantOrder Order { get; set; } = new();
    public string Title { get; set; } = "";
    public string Total { get; set; } = "";
}
