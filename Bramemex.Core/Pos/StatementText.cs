/*
 * Turns a customer's ledger into plain-text statement lines showing only the newest entries and
 * the closing balance, and wraps that text in a WhatsApp share link built from the phone's digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Core.Pos;

/// <summary>A customer's running balance as shareable text + a WhatsApp link.</summary>
public static class StatementText
{
    public static string Build(string shop, string customer, IReadOnlyList<LedgerLine> entries,
        string balance, Func<decimal, string> money, int lastLines = 15)
    {
        // Keeps the newest lastLines entries; with 20 entries and the default 15, 5 are skipped,
        // and with fewer than 15 none are.
        var shown = entries.Skip(Math.Max(0, entries.Count - lastLines)).ToList();
        var lines = new List<string> { shop, $"Statement: {customer}", "" };
        if (entries.Count > shown.Count) lines.Add($"Latest {shown.Count} entries:");
        foreach (var e in shown)
        {
            var credit = Dec.Parse(e.Credit);
            var what = e.Description ?? e.DocNumber ?? e.DocType;
            // A positive credit prints with a minus; otherwise the debit prints with a plus, even
            // when it is zero.
            lines.Add($"{e.Date}  {what}  {(credit > 0m ? "-" + money(credit) : "+" + money(Dec.Parse(e.Debit)))}");
        }
        lines.Add("");
        var bal = Dec.Parse(balance);
        // A zero or negative balance both print the no-debt line.
        lines.Add(bal > 0m ? $"You owe {money(bal)}" : "You owe nothing. Thank you.");
        return string.Join("\n", lines);
    }

    /// <summary>wa.me link with the digits-only phone and the pre-filled
    /// text; null when the phone has no digits.</summary>
    public static string? WhatsappLink(string? phone, string text)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        // Escaping keeps spaces and newlines intact in the query.
        return digits.Length == 0 ? null : $"https://wa.me/{digits}?text={Uri.EscapeDataString(text)}";
    }
}
