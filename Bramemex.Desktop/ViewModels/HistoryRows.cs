/*
 * Backs the sales history list and the return form. HistoryRow is a plain display record.
 * ReturnLine turns one sold line into a quantity stepper capped at what is still returnable, and
 * builds one ReturnSerial checkbox for each IMEI/SN found in the line's note. Ticking a serial
 * calls back into its line, which sets the quantity from the ticked count, and every quantity
 * change then calls the owner's callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>One row of the sales history list.</summary>
public sealed class HistoryRow
{
    public string? SaleId { get; set; }
    public string Number { get; set; } = "";
    public string When { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Total { get; set; } = "";
    public string State { get; set; } = "";
    public bool IsError { get; set; }
    /// <summary>
    /// Reprint needs only a sale id.
    /// </summary>
    public bool CanReprint => SaleId != null;
    public bool CanReturn { get; set; }
}

public sealed partial class ReturnSerial : ObservableObject
{
    private readonly Action _changed;
    [ObservableProperty] private bool _picked;

    public ReturnSerial(string serial, Action changed)
    {
        Serial = serial;
        _changed = changed;
    }

    public string Serial { get; }

    partial void OnPickedChanged(bool value) => _changed();
}

public sealed partial class ReturnLine : ObservableObject
{
    private readonly Action _changed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(QtyText))] private decimal _qty;
    public ObservableCollection<ReturnSerial> Serials { get; } = new();

    public ReturnLine(SaleDetailLine line, decimal unitValue, Action changed)
    {
        Id = line.Id;
        Name = string.IsNullOrEmpty(line.VariationName)
            ? line.ProductName
            : $"{line.ProductName} ({line.VariationName})";
        // Sold minus already returned, e.g. 3 sold with 1 returned leaves 2; the stepper never
        // goes above this.
        Left = Dec.Parse(line.Qty) - Dec.Parse(line.ReturnedQty);
        UnitValue = unitValue;
        _changed = changed;
        // IMEIs the original sale noted ⇒ the returned item must name
        // which units.
        var m = System.Text.RegularExpressions.Regex.Match(line.Note ?? "",
            "IMEI/SN: ([^·]+)");
        // The text after "IMEI/SN: " up to the next "·" is split on commas, trimmed, and blank
        // entries are dropped.
        if (m.Success)
            foreach (var s in m.Groups[1].Value.Split(',').Select(v => v.Trim())
                         .Where(v => v.Length > 0))
                Serials.Add(new ReturnSerial(s, Recount));
    }

    public string Id { get; }
    public string Name { get; }
    public decimal Left { get; }
    public decimal UnitValue { get; }
    public bool HasSerials => Serials.Count > 0;
    public bool NoSerials => !HasSerials;
    public string LeftText => "of " + Left.ToString("0.###", CultureInfo.InvariantCulture);
    public string QtyText => Qty.ToString("0.###", CultureInfo.InvariantCulture);

    [RelayCommand] private void More() => Set(Math.Min(Left, Qty + 1));
    /// <summary>
    /// Stops at zero, so repeated presses never give a negative quantity.
    /// </summary>
    [RelayCommand] private void Less() => Set(Math.Max(0, Qty - 1));

    /// <summary>
    /// Setting Qty refreshes QtyText before the owner is told.
    /// </summary>
    private void Set(decimal q) { Qty = q; _changed(); }

    // ticking IMEI boxes drives the stepper.
    private void Recount() =>
        Set(Math.Min(Left, Serials.Count(u => u.Picked)));
}
