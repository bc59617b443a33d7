/*
 * Data shapes for kitchen tickets: a Kot carries order, table, station, printer and waiter context
 * plus a list of KotLine items, each pointing back to an order line by OrderLineId. SendResult
 * returns these tickets alongside the updated order.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

public sealed class KotLine
{
    public string OrderLineId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Quantity is text, defaulting to "1", in the same string form the other models use for
    /// amounts.
    /// </summary>
    public string Qty { get; set; } = "1";
    public List<string> Modifiers { get; set; } = new();
    /// <summary>Kitchen display status: sent | preparing | ready | served (backend-owned).</summary>
    public string Status { get; set; } = "sent";
    public string? Note { get; set; }
    public int? Seat { get; set; }
    /// <summary>1 = starters, 2 = mains, 3 = desserts; null = uncourseed.</summary>
    public int? Course { get; set; }
}

public sealed class Kot
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>new | update | cancel</summary>
    public string Kind { get; set; } = "new";
    public string OrderId { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string OrderType { get; set; } = "dine_in";
    public string? TableName { get; set; }
    public string? StationId { get; set; }
    public string? StationName { get; set; }
    public string? PrinterId { get; set; }
    public string? WaiterName { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Starts empty, so a ticket with no lines still enumerates without a null check.
    /// </summary>
    public List<KotLine> Lines { get; set; } = new();
    public string CreatedAt { get; set; } = "";
}
