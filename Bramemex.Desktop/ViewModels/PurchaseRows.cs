/*
 * View models for the purchases screen. PurchaseListRow wraps one PurchaseRow and computes its
 * money texts and its due and receive flags once, in the constructor, using the caller's
 * formatter. PurchaseLineVm is one editable line of the add-purchase form. A change to its
 * quantity or unit cost calls the owning PurchasesViewModel's Recalc, and Remove asks that owner
 * to drop the line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>Purchases list: number, supplier, date, total, due.</summary>
public sealed class PurchaseListRow
{
    public PurchaseListRow(PurchaseRow p, Func<decimal, string> money, bool canReceive)
    {
        Row = p;
        // Receiving needs both the caller's permission and an ordered or pending status, so a
        // received or void row is never receivable.
        CanReceive = canReceive && IsOrder;
        TotalText = money(Dec.Parse(p.Total));
        decimal due = Dec.Parse(p.DueTotal);
        // A due of zero or less shows "paid" and leaves HasDue false.
        DueText = due > 0 ? "due " + money(due) : "paid";
        HasDue = due > 0;
    }
    public PurchaseRow Row { get; }
    public string Title => Row.Number + " · " + Row.SupplierName;
    /// <summary>
    /// Received rows get no status suffix. An ItemCount of 1 reads "1 item" and 3 reads "3 items".
    /// </summary>
    public string Sub => string.Concat(
        Row.Date + " · " + Row.ItemCount + " item" + (Row.ItemCount == 1 ? "" : "s"),
        Row.Status == "received" ? "" : " · " + StatusLabel);
    public bool IsOrder => Row.Status == "ordered" || Row.Status == "pending";
    public bool CanReceive { get; }
    private string StatusLabel => Row.Status switch
    {
        "ordered" => "ordered, not received",
        "pending" => "waiting to be received",
        "void" => "void",
        _ => Row.Status,
    };
    public string TotalText { get; }
    public string DueText { get; }
    public bool HasDue { get; }
}

/// <summary>A line on the add-purchase form; Serials is the multi-line serial box (optional + overridable).</summary>
public sealed partial class PurchaseLineVm : ObservableObject
{
    private readonly PurchasesViewModel _owner;
    public PurchaseLineVm(PurchasesViewModel owner, PosItem item)
    {
        _owner = owner;
        Item = item;
    }
    public PosItem Item { get; }
    public string Name => Item.Name;
    public bool Tracked => Item.TrackSerial;
    [ObservableProperty] private string _qty = "1";
    [ObservableProperty] private string _unitCost = "";
    [ObservableProperty] private string? _serialsText;
    /// <summary>
    /// This is recomputed on each read. Duplicates are removed, so "A, A" plus a new line with "B"
    /// yields A and B.
    /// </summary>
    public List<string> Serials => (SerialsText ?? "")
        .Split(new[] { '\r', '\n', ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Roslyn", "IDE0051", Justification = "Used as a binding command.")]
    [RelayCommand] private void Remove() => _owner.RemoveLine(this);
    public decimal Total
    {
        get
        {
            // Parsing uses the invariant culture, so the decimal point must be a dot. If either
            // field fails to parse, Total is 0 instead of throwing; "2" and "1.50" give 3.00.
            if (!decimal.TryParse(Qty, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal q) ||
                !decimal.TryParse(UnitCost, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal c)) { return 0; }
            return q * c;
        }
    }
    partial void OnQtyChanged(string value) => _owner.Recalc();
    partial void OnUnitCostChanged(string value) => _owner.Recalc();
    // Typing/pasting serials sets Qty to their count (one unit per serial) unless the
    // operator deliberately re-types the quantity afterwards.
    partial void OnSerialsTextChanged(string? value)
    {
        // Empty text leaves Qty alone. Assigning Qty raises OnQtyChanged, which also triggers the
        // owner's Recalc.
        if (Serials.Count > 0) { Qty = Serials.Count.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }
}
