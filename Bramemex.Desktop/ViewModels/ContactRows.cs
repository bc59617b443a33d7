/*
 * Display-only rows for the contacts screen. ContactRow wraps a contact with balance text and owe
 * flags that are worked out by its caller. StatementRow turns one ledger line into a date, a
 * title, a signed amount and a running balance, using the money formatter passed in.
 */
using System;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bramemex.Desktop.Services;

namespace Bramemex.Desktop.ViewModels;

/// <summary>One contact of the account. Data only — formatted here, never re-computed in the view.</summary>
public sealed class ContactRow
{
    public ContactRow(ContactItem c, string balance, bool owes, bool weOwe)
    {
        Item = c; BalanceText = balance; TheyOwe = owes; WeOwe = weOwe;
    }

    public ContactItem Item { get; }
    public string Name => Item.Name;
    /// <summary>
    /// Phone and code are joined with " · ", and null or empty parts are skipped, so a contact with
    /// neither shows "".
    /// </summary>
    public string Sub => string.Join(" · ", new[] { Item.Phone, Item.Code }.Where(x => !string.IsNullOrEmpty(x)));
    public string BalanceText { get; }
    /// <summary>They owe us.</summary>
    public bool TheyOwe { get; }
    /// <summary>We owe them.</summary>
    public bool WeOwe { get; }
}

/// <summary>One statement line. <c>Amount</c> is signed: a debit is a plus, a credit a minus.</summary>
public sealed class StatementRow
{
    public StatementRow(LedgerLine l, Func<decimal, string> money)
    {
        Date = l.Date;
        // The number is added only when present. Example: a "sale" line with number "S-12" and no
        // description becomes "Sale S-12".
        Title = (string.IsNullOrEmpty(l.DocNumber) ? Label(l.DocType) : Label(l.DocType) + " " + l.DocNumber)
              + (string.IsNullOrEmpty(l.Description) ? "" : " — " + l.Description);
        var debit = Dec.Parse(l.Debit);
        var credit = Dec.Parse(l.Credit);
        // A positive debit wins. With neither side positive, Amount is "". Example: debit "0" and
        // credit "150" gives "−" plus money(150). That sign is a Unicode minus, not a hyphen.
        Amount = debit > 0 ? "+" + money(debit) : credit > 0 ? "−" + money(credit) : "";
        Balance = money(Dec.Parse(l.Balance));
    }

    public string Date { get; }
    public string Title { get; }
    public string Amount { get; }
    public string Balance { get; }

    /// <summary>
    /// Any type not listed, null included, falls to "Adjustment".
    /// </summary>
    private static string Label(string t) => t switch
    {
        "opening_balance" => "Opening balance",
        "sale" => "Sale",
        "sale_return" => "Return",
        "purchase" => "Purchase",
        "purchase_return" => "Purchase return",
        "payment_in" => "Payment received",
        "payment_out" => "Payment made",
        _ => "Adjustment",
    };
}
