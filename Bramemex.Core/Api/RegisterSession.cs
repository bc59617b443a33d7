using System.Collections.Generic;
using System.Text.Json.Serialization;
using Bramemex.Core.Money;

namespace Bramemex.Core.Api;

/// <summary>A cash register session, as returned by the registers endpoints.</summary>
public sealed class RegisterSession
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Money values are decimal strings throughout the session records.
    /// </summary>
    public string OpeningCash { get; set; } = "0";

    public string OpenedAt { get; set; } = "";
    /// <summary>
    /// The cash the drawer should hold, derived like a method's Expected.
    /// </summary>
    public string ExpectedCash { get; set; } = "0";
    public List<RegisterMethodTotal> Totals { get; set; } = [];

    /// <summary>The session's chronological paid-in/paid-out log.</summary>
    public List<RegisterMovement> Movements { get; set; } = [];

    /// <summary>
    /// The cashier's entered physical cash count on close.
    /// </summary>
    public string? CountedCash { get; set; }

    /// <summary>Counted minus expected cash; null while still open.</summary>
    public string? CashDifference { get; set; }

    /// <summary>Null while still open.</summary>
    public string? ClosedAt { get; set; }
    public string? ClosingNote { get; set; }

    /// <summary>The session owner's name.</summary>
    public string? UserName { get; set; }
}

/// <summary>One paid-in/paid-out event inside a session's log.</summary>
public sealed class RegisterMovement
{
    public string Id { get; set; } = "";

    /// <summary>cash_in (paid in) | cash_out (paid out).</summary>
    public string Type { get; set; } = "cash_in";
    public string Amount { get; set; } = "0";
    public string Reason { get; set; } = "";

    /// <summary>Who logged it.</summary>
    public string? CreatedByName { get; set; }
    public string CreatedAt { get; set; } = "";
}

/// <summary>One payment method's bucket inside a session's totals.</summary>
public sealed class RegisterMethodTotal
{
    public string MethodId { get; set; } = "";
    public string MethodName { get; set; } = "";

    /// <summary>The payment method's type.</summary>
    public string MethodType { get; set; } = "cash";
    public string Received { get; set; } = "0";
    public string PaidOut { get; set; } = "0";

    /// <summary>opening (cash only) + received − paid-out.</summary>
    public string Expected { get; set; } = "0";

    /// <summary>Cash only — the cashier's entered physical count.</summary>
    public string? Counted { get; set; }

    /// <summary>counted − expected — null while still open.</summary>
    public string? Difference { get; set; }
}
