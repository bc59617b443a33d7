/*
 * Turns API cheque items and statement blocks into read-only display objects for the desktop
 * views. ChequeLine works out all of its text and flags once, in its constructor, from one
 * ChequeItem. It uses a caller-supplied money formatter and today's date string. StatementSection
 * holds a title, its lines and a total for one report block.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Desktop.ViewModels;

public sealed class ChequeLine
{
    public ChequeLine(ChequeItem c, Func<decimal, string> money, string today)
    {
        Item = c;
        // Only a Direction of exactly "in" counts as received; any other value is treated as a
        // cheque given.
        Received = c.Direction == "in";
        AmountText = (Received ? "+" : "−") + money(Dec.Parse(c.Amount));
        Title = (string.IsNullOrEmpty(c.ContactName) ? (Received ? "Cheque received" : "Cheque given") : c.ContactName) +
            (string.IsNullOrEmpty(c.ChequeNo) ? "" : " · #" + c.ChequeNo);
        // Empty or null parts are dropped before joining, so a missing bank or deposit account
        // leaves no stray separators.
        Sub = string.Join(" · ", new[] {
            c.BankName,
            string.IsNullOrEmpty(c.ChequeDate) ? ((Received ? "received " : "given ") + c.ReceivedOn)
                                               : ("dated " + c.ChequeDate),
            c.DepositAccountName }.Where(x => !string.IsNullOrEmpty(x)));
        StatusText = c.Status switch
        {
            "pending" => Received ? "To deposit" : "Not cashed yet",
            "deposited" => "In the bank, waiting",
            "cleared" => "Cleared " + c.ClearedOn,
            "bounced" => "Bounced",
            _ => c.Status
        };
        Open = c.Status == "pending" || c.Status == "deposited";
        // This is an ordinal string comparison, so the date strings must share one sortable format
        // for "at or before today" to hold.
        DueNow = Received && c.Status == "pending" && (string.CompareOrdinal(c.ChequeDate ?? c.ReceivedOn, today) <= 0);
        Bounced = c.Status == "bounced";
    }
    public ChequeItem Item { get; }
    public string Title { get; }
    public string Sub { get; }
    public string AmountText { get; }
    public string StatusText { get; }
    public bool Received { get; }
    public bool Open { get; }
    public bool DueNow { get; }
    public bool Bounced { get; }
}

/// <summary>One block of the statement report with its lines and a total.</summary>
public sealed class StatementSection
{
    public StatementSection(string title, IEnumerable<NamedAmount> lines, string total)
    {
        Title = title;
        // The incoming sequence is read once here, so later reads of Lines do not enumerate it
        // again.
        Lines = lines.ToList();
        Total = total;
    }
    public string Title { get; }
    public IReadOnlyList<NamedAmount> Lines { get; }
    public string Total { get; }
}
