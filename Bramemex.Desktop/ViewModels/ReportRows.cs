/*
 * Builds display-ready rows and cards for report views, turning raw values into preformatted
 * strings and boolean flags once, in each constructor, so views bind without converting anything.
 * KpiCard and RegisterLine both derive their colour flags from the sign of a change, and
 * RegisterLine formats its timestamps through its static When helper.
 */
using System;
using System.Globalization;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Desktop.ViewModels;

// ====================================================================
//  Small value objects the views bind to
// ====================================================================

public sealed class KpiCard
{
    public string Title { get; }
    public string Value { get; }
    public string Change { get; }
    public bool Good { get; }
    public bool Bad { get; }

    public KpiCard(string title, string value, string change, bool higherIsBetter)
    {
        Title = title;
        Value = value;
        Change = change;
        // Only a leading "+" or the typographic minus "−" counts as a sign, so a change written
        // with an ASCII hyphen such as "-5%" sets neither flag.
        var up = change.StartsWith("+");
        var down = change.StartsWith("−");
        // With higherIsBetter false, "−3%" gives Good true and Bad false; a change without either
        // sign leaves both false.
        Good = higherIsBetter ? up : down;
        Bad = higherIsBetter ? down : up;
    }
}

/// <summary>One day's column in the Sales trend — height is relative to the busiest day shown.</summary>
public sealed class BarItem
{
    public string Label { get; }
    public string Tip { get; }
    public double Height { get; }
    public BarItem(string label, string tip, double height) { Label = label; Tip = tip; Height = height; }
}

public sealed class TaxRow
{
    public string Name { get; set; } = "";
    public string Rate { get; set; } = "";
    public string Taxable { get; set; } = "";
    public string Tax { get; set; } = "";
}

public sealed class StockValueLine
{
    public string Name { get; set; } = "";
    public string Items { get; set; } = "";
    public string Qty { get; set; } = "";
    public string Cost { get; set; } = "";
    public string Retail { get; set; } = "";
    public string Profit { get; set; } = "";
    public string Margin { get; set; } = "";
    public string Days { get; set; } = "";
}

public sealed class RegisterLine
{
    public RegisterSession Session { get; }
    public string Title { get; }
    public string Sub { get; }
    public string Expected { get; }
    public string Difference { get; }
    public bool Short { get; }
    public bool Over { get; }

    public RegisterLine(RegisterSession s, Func<decimal, string> money)
    {
        Session = s;
        Title = When(s.OpenedAt, "d MMM yyyy, h:mm tt") + (string.IsNullOrEmpty(s.UserName) ? "" : " · " + s.UserName);
        Sub = s.Status == "open" ? "Open now" : "Closed " + When(s.ClosedAt, "d MMM, h:mm tt");
        Expected = money(Dec.Parse(s.ExpectedCash));
        // A null CashDifference counts as zero, so Short and Over stay false and Difference stays
        // empty.
        var diff = s.CashDifference == null ? 0m : Dec.Parse(s.CashDifference);
        // The sign is written separately and money receives the absolute value, so −12.50 becomes
        // "−" followed by money(12.50).
        Difference = s.CashDifference == null || diff == 0 ? "" : (diff > 0 ? "+" : "−") + money(Math.Abs(diff));
        Short = diff < 0;
        Over = diff > 0;
    }

    /// <summary>
    /// Timestamps without an offset are read as UTC, then shown in local time; null or unparseable
    /// input yields an empty string.
    /// </summary>
    public static string When(string? iso, string format) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToLocalTime().ToString(format, CultureInfo.InvariantCulture) : "";
}
