/*
 * Models for the restaurant flow: the floor plan, modifier sets, open orders and their lines, and
 * the results of sending lines to the kitchen, pre-billing and settling. SendResult returns the
 * order with the Kot tickets produced, and SettleResult returns it with a list of sale ids.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

public sealed class FloorPlan
{
    public List<FloorWithTables> Floors { get; set; } = new();
}

/// <summary>
/// MinSelect defaults to 0 while MaxSelect may be null; ProductIds holds the product ids tied to
/// the set.
/// </summary>
public sealed class ModifierSet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int MinSelect { get; set; }
    public int? MaxSelect { get; set; }
    public List<ModifierOption> Options { get; set; } = new();
    public List<string> ProductIds { get; set; } = new();
}

public sealed class RestaurantMenu
{
    public List<ModifierSet> ModifierSets { get; set; } = new();
}

/// <summary>One line of a restaurant (unsettled) order.</summary>
public sealed class RestaurantOrderLine
{
    public string Id { get; set; } = "";
    public string VariationId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Qty { get; set; } = "1";
    public List<OrderLineModifier> Modifiers { get; set; } = new();
    public string LineTotal { get; set; } = "0";
    /// <summary>new | sent | preparing | ready | served (kitchen tracking).</summary>
    public string Status { get; set; } = "new";
    public string? Note { get; set; }
}

public sealed class RestaurantOrder
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string OrderType { get; set; } = "dine_in";
    public string Status { get; set; } = "open";
    public string? TableId { get; set; }
    public string? TableName { get; set; }
    public int Guests { get; set; }
    public string Subtotal { get; set; } = "0";
    /// <summary>
    /// NewCount and ReadyCount are counts filled from the response alongside the lines, not
    /// computed from Lines here.
    /// </summary>
    public int NewCount { get; set; }
    /// <summary>Count of lines the kitchen has marked ready.</summary>
    public int ReadyCount { get; set; }
    public int Version { get; set; }
    public List<string> SaleIds { get; set; } = new();
    public List<RestaurantOrderLine> Lines { get; set; } = new();
}

/// <summary>
/// Input shape for an order line: modifiers are sent as option ids, whereas RestaurantOrderLine
/// returns them as OrderLineModifier objects.
/// </summary>
public sealed class OrderLineInput
{
    public string VariationId { get; set; } = "";
    public string Qty { get; set; } = "1";
    public List<string> ModifierOptionIds { get; set; } = new();
    public string? Note { get; set; }
}

public sealed class SendResult
{
    public RestaurantOrder Order { get; set; } = new();
    public List<Kot> Tickets { get; set; } = new();
}

/// <summary>
/// Holds a list of BillPreview entries and a separate GrandTotal string.
/// </summary>
public sealed class PreBill
{
    public List<BillPreview> Bills { get; set; } = new();
    public string GrandTotal { get; set; } = "0";
}

public sealed class SettleResult
{
    public RestaurantOrder Order { get; set; } = new();
    public List<string> SaleIds { get; set; } = new();
}
