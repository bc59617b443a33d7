using System.Collections.Generic;
using Bramemex.Core.Api;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bramemex.Desktop.ViewModels;

/// <summary>One cell of the colour x size grid.</summary>
public sealed partial class VariantCell : ObservableObject
{
    public VariantCell(PosItem? item) => Item = item;

    /// <summary>The sellable item this cell is, or null where no such combination exists.</summary>
    public PosItem? Item { get; }

    /// <summary>
    /// Lets the view grey out or disable combinations that aren't sold.
    /// </summary>
    public bool Exists => Item is not null;

    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string _detail = "";
    /// <summary>
    /// Starts at 1, the full value.
    /// </summary>
    [ObservableProperty] private double _shade = 1d;
}

/// <summary>One size row of the grid: its label and its cells, one per colour column.</summary>
public sealed class VariantRow
{
    /// <summary>
    /// The caller keeps one cell per colour column in every row, so columns line up.
    /// </summary>
    public VariantRow(string label, List<VariantCell> cells)
    {
        Label = label;
        Cells = cells;
    }

    public string Label { get; }
    public List<VariantCell> Cells { get; }
}
