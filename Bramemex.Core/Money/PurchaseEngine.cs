/*
 * Turns the purchase input strings into per-line and bill figures, then works out each line's
 * final cost per base unit. Lines are priced first, and their totals feed the bill discount, the
 * charges and the bases used to share both back across the lines. Charges are shared by the chosen
 * allocation basis, but the bill discount is always shared by line net. Every output figure passes
 * through Dec.ToMoney at Dec.InternalDp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bramemex.Core.Money
{
    /// <summary>
    /// Computes what a purchase costs and what each unit of stock put on
    /// the shelf really cost.
    /// </summary>
    public static class PurchaseEngine
    {
        public static PurchaseResult Calculate(PurchaseInput input)
        {
            // 1. Per-line figures.
            var lines = input.Lines.Select(l =>
            {
                var qty       = Dec.Parse(l.Qty);
                var multiplier = Dec.Parse(l.Multiplier);
                // Base quantity counts stock units: 2 cartons with a multiplier of 12 give 24. The
                // final unit cost is divided by this, not by qty.
                var baseQty   = qty * multiplier;

                var cost      = Dec.Parse(l.UnitCost);
                var disc      = Discount.PerUnit(cost, l.Discount);
                var net       = cost - disc;
                // Tax is charged on the unit cost after the per-unit discount has been taken off.
                var tax       = net * Dec.Pct(Dec.Parse(l.TaxRatePct));

                return new
                {
                    baseQty,
                    disc,
                    net,
                    tax,
                    lineNet  = net * qty,
                    lineTax  = tax * qty,
                    weight   = Dec.Parse(l.Weight),
                };
            }).ToList();

            // The subtotal includes line tax, so a percent bill discount also applies to the tax.
            var subtotal = Dec.Sum(lines.Select(l => l.lineNet + l.lineTax));

            // 2. Bill-level discount.
            decimal discountAmount = 0;
            if (input.Discount != null)
            {
                var raw = input.Discount.Type == "percent"
                    ? subtotal * Dec.Pct(Dec.Parse(input.Discount.Value))
                    : Dec.Parse(input.Discount.Value);
                // Both fixed and percent discounts are capped at the subtotal, so subtotal minus
                // discount never goes below zero.
                if (raw > subtotal) raw = subtotal;
                discountAmount = raw;
            }

            // 3. Charges — freight and the like — which land in stock too.
            var shipping = Dec.Parse(input.Shipping);
            var expTotal = Dec.Sum((input.Expenses ?? new List<string>()).Select(Dec.Parse));

            var total = subtotal - discountAmount + shipping + expTotal;

            // 4. Spread the charges over the lines by the basis chosen.
            var weights = lines.Select(l => l.lineNet).ToList();
            // Only "quantity" or "weight" selects another basis. Any other value, including null,
            // leaves both null and falls back to line net.
            var qtyShare = input.Allocation == "quantity"
                ? lines.Select(l => l.baseQty).ToList()
                : null;
            var wtShare = input.Allocation == "weight"
                ? lines.Select(l => l.weight * l.baseQty).ToList()
                : null;

            var chosen = qtyShare ?? wtShare ?? weights;
            // If every value in the chosen basis is zero, for example when no weights were
            // entered, line net is used instead.
            var basisW = chosen.Any(b => b != 0) ? chosen : weights;

            var extra = lines.Count > 0
                ? Dec.Allocate(shipping + expTotal, basisW, Dec.InternalDp)
                : Array.Empty<decimal>();
            // The bill discount is shared by line net whatever Allocation says.
            var less  = lines.Count > 0
                ? Dec.Allocate(discountAmount, weights, Dec.InternalDp)
                : Array.Empty<decimal>();

            // 5. Assemble.
            return new PurchaseResult
            {
                Lines = lines.Select((l, i) =>
                {
                    var landed = extra[i] - less[i];
                    // Example: line net 120, landed 6 and base quantity 24 give (120 + 6) / 24 =
                    // 5.25. Tax is not part of the stock cost, and a zero base quantity yields 0
                    // instead of dividing by zero.
                    var final = l.baseQty == 0 ? 0 : (l.lineNet + landed) / l.baseQty;
                    if (final < 0) final = 0; // never store a negative stock cost

                    return new PurchaseLineResult
                    {
                        BaseQty          = Dec.ToMoney(l.baseQty, Dec.InternalDp),
                        DiscountPerUnit  = Dec.ToMoney(l.disc, Dec.InternalDp),
                        NetUnitCost      = Dec.ToMoney(l.net, Dec.InternalDp),
                        TaxPerUnit       = Dec.ToMoney(l.tax, Dec.InternalDp),
                        LineNet          = Dec.ToMoney(l.lineNet, Dec.InternalDp),
                        LineTax          = Dec.ToMoney(l.lineTax, Dec.InternalDp),
                        LineTotal        = Dec.ToMoney(l.lineNet + l.lineTax, Dec.InternalDp),
                        LandedCost       = Dec.ToMoney(landed, Dec.InternalDp),
                        FinalUnitCost    = Dec.ToMoney(final, Dec.InternalDp),
                    };
                }).ToList(),

                Subtotal       = Dec.ToMoney(subtotal, Dec.InternalDp),
                TaxTotal       = Dec.ToMoney(Dec.Sum(lines.Select(l => l.lineTax)), Dec.InternalDp),
                DiscountAmount = Dec.ToMoney(discountAmount, Dec.InternalDp),
                Shipping       = Dec.ToMoney(shipping, Dec.InternalDp),
                ExpensesTotal  = Dec.ToMoney(expTotal, Dec.InternalDp),
                Total          = Dec.ToMoney(total, Dec.InternalDp),
            };
        }
    }
}
