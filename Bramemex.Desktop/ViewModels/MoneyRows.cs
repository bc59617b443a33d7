/*
 * Display rows for the money screen, built from API records. PaymentLine turns a PaymentItem into
 * a title, a subtitle and signed amount text, using a formatter the caller passes in. AccountLine
 * wraps a ledger account with a balance that is already formatted and a left margin that grows
 * with its depth in the tree. LedgerLineVm only holds ledger strings that are already formatted.
 */
using System;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels
{
    public sealed class PaymentLine
    {
        public PaymentLine(PaymentItem p, Func<decimal, string> money)
        {
            Item = p;
            var amount = Bramemex.Core.Money.Dec.Parse(p.Amount);
            In = p.Direction == "in";
            // The sign comes from Direction, not from the amount. The formatter gets the parsed
            // amount as it is.
            AmountText = (In ? "+" : "−") + money(amount);
            Void = p.Status == "void";
            // A contact name wins. Without one, Purpose gives a word for the payment's purpose,
            // and void payments get the suffix.
            Title = (string.IsNullOrEmpty(p.ContactName) ? Purpose(p.Purpose, In) : p.ContactName) + (Void ? " (void)" : "");
            // Empty parts are dropped so no separator is doubled. For example, with no method and
            // no reference, Sub is "{when} · {Number}".
            Sub = string.Join(" · ", new[] { RegisterLine.When(p.PaidAt, "d MMM, h:mm tt"), p.MethodName,
                p.Number, p.Reference }.Where(x => !string.IsNullOrEmpty(x)));
        }

        public PaymentItem Item { get; }
        public string Title { get; }
        public string Sub { get; }
        public string AmountText { get; }
        public bool In { get; }
        /// <summary>
        /// A payment counts only when it is incoming and not void.
        /// </summary>
        public bool Counted => In && !Void;
        public bool Void { get; }

        /// <summary>
        /// Any purpose not listed falls back on the direction, giving "Received" or "Paid".
        /// </summary>
        public static string Purpose(string purpose, bool incoming) => purpose switch
        {
            "sale" => "Sale",
            "purchase" => "Purchase",
            "expense" => "Expense",
            _ => incoming ? "Received" : "Paid",
        };
    }

    public sealed class AccountLine
    {
        public AccountLine(LedgerAccount a, string balance, int depth)
        {
            Account = a; Balance = balance;
            // The margin is 16 per level, so depth 2 gives a left margin of 32.
            Indent = new Avalonia.Thickness(depth * 16, 0, 0, 0);
        }

        public LedgerAccount Account { get; }
        public string Name => Account.Name;
        public string Code => Account.Code;
        public string Balance { get; }
        public bool IsGroup => Account.IsGroup;
        public Avalonia.Thickness Indent { get; }
    }

    public sealed class LedgerLineVm
    {
        public string Date { get; set; } = "";
        public string Title { get; set; } = "";
        public string Debit { get; set; } = "";
        public string Credit { get; set; } = "";
        public string Balance { get; set; } = "";
    }
}
