/*
 * Prices a cart in three passes. Pass one validates each line and works out its discounted,
 * tax-split total. Pass two spreads order-level and extra discounts over those totals and prices
 * the order-level charges. Pass three sums the grand total, rounds it and groups line tax by tax
 * id and rate. Per-line values are carried in a private holder between passes. The later totals
 * and the tax breakdown re-parse the 4-dp strings already written to the result lines, so they add
 * up exactly what the caller sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bramemex.Core.Money
{
    public static class CartEngine
    {
        /// <summary>
        /// Per-line working values from pass one. LineTotal, LineExc and LineTax are rounded to the
        /// line precision, while the unit and discount figures keep full precision.
        /// </summary>
        private sealed class Computed
        {
            public CartLineInput Line;
            public decimal Qty, Price, DiscUnit, UnitExc, UnitInc,
                LineDiscountTotal, LineTotal, LineExc, LineTax, Rate;
        }

        /// <summary>
        /// Parses an order-level amount, where null or empty becomes 0, and rejects negatives with
        /// an INVALID_AMOUNT CartException tagged with the optional line id.
        /// </summary>
        private static decimal NonNeg(string v, string what, string lineId = null)
        {
            var n = Dec.Parse(v);
            if (n < 0) throw new CartException("INVALID_AMOUNT", what + " must not be negative", lineId);
            return n;
        }

        public static CartResult Calculate(CartInput input)
        {
            int dp = input.CurrencyDp;
            // With "line" tax rounding, each line is rounded to the currency's decimal places;
            // otherwise lines keep Dec.InternalDp (4) and only order figures are rounded to
            // currency precision.
            int lineDp = input.TaxRounding == "line" ? dp : Dec.InternalDp;
            var result = new CartResult();

            // ---- pass 1: per-line values -----------------------------------
            var computed = input.Lines.Select(l =>
            {
                decimal qty = Dec.Parse(l.Qty);
                // Written as !(qty > 0), so both zero and negative quantities are rejected.
                if (!(qty > 0)) throw new CartException("INVALID_QTY", "Quantity must be greater than 0", l.Id);
                decimal price = Dec.Parse(l.UnitPrice);
                if (price < 0) throw new CartException("INVALID_PRICE", "Price must not be negative", l.Id);
                decimal rate = Dec.Parse(l.TaxRatePct);
                if (rate < 0) throw new CartException("INVALID_RATE", "Tax rate must not be negative", l.Id);

                // Discount.PerUnit caps the discount at the unit price, so afterUnit is never
                // negative; for example, 20% off a price of 50 gives 10, leaving 40.
                decimal discUnit = Discount.PerUnit(price, l.Discount);
                decimal afterUnit = price - discUnit;
                decimal factor = 1m + Dec.Pct(rate);

                decimal lineTotal, lineExc;
                // Price-inclusive lines back the tax out and exclusive lines add it on; at a 10%
                // rate, an inclusive 110 gives 100 exclusive, and an exclusive 100 gives 110.
                if (l.PriceIncludesTax) { lineTotal = afterUnit * qty; lineExc = lineTotal / factor; }
                else { lineExc = afterUnit * qty; lineTotal = lineExc * factor; }

                lineTotal = Dec.Round(lineTotal, lineDp);
                decimal lineTax = Dec.Round(lineTotal - lineExc, lineDp);
                if (rate == 0) lineTax = 0;
                // Re-derives the exclusive amount from the rounded figures; for example, inclusive
                // 10.00 at 7% gives an exclusive value of 9.3457…, tax 0.65, and then exclusive
                // 9.35.
                lineExc = lineTotal - lineTax; // keep Exc+Tax == Total after rounding

                return new Computed
                {
                    Line = l, Qty = qty, Price = price,
                    DiscUnit = discUnit,
                    UnitExc = l.PriceIncludesTax ? afterUnit / factor : afterUnit,
                    UnitInc = l.PriceIncludesTax ? afterUnit : afterUnit * factor,
                    LineDiscountTotal = discUnit * qty,
                    LineTotal = lineTotal, LineExc = lineExc, LineTax = lineTax,
                    Rate = rate,
                };
            }).ToList();

            // The subtotal is tax-inclusive, being the sum of the rounded line totals before any
            // order discount.
            decimal subtotal = Dec.Sum(computed.Select(c => c.LineTotal));

            // ---- pass 2: order-level values --------------------------------
            decimal orderDiscount = 0;
            if (input.OrderDiscount != null)
            {
                decimal v = NonNeg(input.OrderDiscount.Value, "Order discount");
                // A percent discount is taken from the subtotal, so 10 on a subtotal of 200 gives
                // 20; any other type is used as a flat amount.
                orderDiscount = input.OrderDiscount.Type == "percent"
                    ? subtotal * Dec.Pct(v) : v;
            }
            orderDiscount = Dec.Round(orderDiscount, dp);

            // A null list counts as no extra discounts, and every amount must be non-negative.
            decimal extra = Dec.Round(
                Dec.Sum((input.ExtraDiscounts ?? new List<ExtraDiscount>())
                    .Select(e => NonNeg(e.Amount, "Discount"))), dp);

            // Keeps the total discount from exceeding the subtotal, with the manual discount
            // keeping priority; for example, subtotal 50, order 40 and extra 20 become 40 and 10.
            if (orderDiscount + extra > subtotal)
            {
                result.Warnings.Add("ORDER_DISCOUNT_CLAMPED");
                orderDiscount = Math.Min(orderDiscount, subtotal);
                extra = subtotal - orderDiscount;
            }

            decimal totalDiscount = orderDiscount + extra;

            // Splits the discount in proportion to the line totals at the line precision, and the
            // rounding remainder lands on the last non-zero line; for example, 10 over three lines
            // of 10 each gives 3.33, 3.33 and 3.34.
            decimal[] share = Dec.Allocate(totalDiscount, computed.Select(c => c.LineTotal).ToList(), lineDp);
            var lineNet = new List<(decimal exc, decimal tax)>();
            for (int i = 0; i < computed.Count; i++)
            {
                var c = computed[i];
                decimal s = i < share.Length ? share[i] : 0m;

                decimal netTax = c.LineTax;
                // With discount before tax, the line tax shrinks by the same fraction as the line
                // total; for example, a total of 110, tax 10 and share 11 give tax 9 and net
                // exclusive 90. Otherwise the whole share comes off the exclusive part.
                if (input.DiscountBeforeTax && c.LineTotal != 0 && s != 0)
                    netTax = Dec.Round(c.LineTax * (c.LineTotal - s) / c.LineTotal, lineDp);
                decimal netExc = c.LineTotal - s - netTax;

                lineNet.Add((netExc, netTax));

                result.Lines.Add(new CartLineResult
                {
                    Id = c.Line.Id,
                    Qty = Dec.ToMoney(c.Qty, Dec.InternalDp),
                    UnitPrice = Dec.ToMoney(c.Price, Dec.InternalDp),
                    DiscountPerUnit = Dec.ToMoney(c.DiscUnit, Dec.InternalDp),
                    UnitPriceExcTax = Dec.ToMoney(c.UnitExc, Dec.InternalDp),
                    UnitPriceIncTax = Dec.ToMoney(c.UnitInc, Dec.InternalDp),
                    LineDiscountTotal = Dec.ToMoney(c.LineDiscountTotal, Dec.InternalDp),
                    LineExcTax = Dec.ToMoney(c.LineExc, Dec.InternalDp),
                    LineTax = Dec.ToMoney(c.LineTax, Dec.InternalDp),
                    LineTotal = Dec.ToMoney(c.LineTotal, Dec.InternalDp),
                    OrderDiscountShare = Dec.ToMoney(s, Dec.InternalDp),
                    NetExcTax = Dec.ToMoney(netExc, Dec.InternalDp),
                    NetTax = Dec.ToMoney(netTax, Dec.InternalDp),
                    TaxRatePct = Dec.ToMoney(c.Rate, Dec.InternalDp),
                    TaxId = c.Line.TaxId,
                });
            }

            // Sums the 4-dp NetTax strings just written, then rounds once at the currency's
            // decimal places.
            decimal lineTaxTotal = Dec.Round(
                Dec.Sum(result.Lines.Select(l => Dec.Parse(l.NetTax))), dp);

            decimal afterDiscount = subtotal - totalDiscount;
            // The order tax applies to the discounted subtotal, and a null or empty rate means no
            // order tax.
            decimal orderTax = !string.IsNullOrEmpty(input.OrderTaxRatePct)
                ? Dec.Round(afterDiscount * Dec.Pct(NonNeg(input.OrderTaxRatePct, "Order tax rate")), dp)
                : 0m;

            decimal shipping = Dec.Round(NonNeg(input.Shipping, "Shipping"), dp);

            decimal packing = 0;
            if (input.PackingCharge != null)
            {
                // The packing percent is taken from the pre-discount subtotal, while the service
                // charge below uses the discounted amount.
                decimal v = NonNeg(input.PackingCharge.Value, "Packing charge");
                packing = Dec.Round(
                    input.PackingCharge.Type == "percent" ? subtotal * Dec.Pct(v) : v, dp);
            }

            decimal serviceCharge = 0, serviceChargeTax = 0;
            if (input.ServiceCharge != null)
            {
                serviceCharge = Dec.Round(afterDiscount * Dec.Pct(
                    NonNeg(input.ServiceCharge.RatePct, "Service charge")), dp);
                // The service charge tax is levied on the already rounded service charge, and only
                // when a rate is given.
                if (!string.IsNullOrEmpty(input.ServiceCharge.TaxRatePct))
                    serviceChargeTax = Dec.Round(
                        serviceCharge * Dec.Pct(Dec.Parse(input.ServiceCharge.TaxRatePct)), dp);
            }

            decimal tip = Dec.Round(NonNeg(input.Tip, "Tip"), dp);

            // ---- pass 3: total + rounding ----------------------------------
            decimal preTotal = Dec.Round(subtotal, dp);
            // Every term has already been rounded to the currency's decimal places, so grand is
            // exact at that precision before the round-off method is applied.
            decimal grand = (preTotal - totalDiscount)
                          + orderTax + shipping + packing + serviceCharge + serviceChargeTax + tip;

            // The two returned values are stored as Total and RoundOff, while grand is kept as
            // TotalBeforeRound.
            var (rounded, roundOff) = Rounding.Apply(grand, input.RoundOffMethod, dp);

            // taxable = net of discounts across all lines
            decimal taxable = Dec.Sum(result.Lines.Select(l => Dec.Parse(l.NetExcTax)));

            // tax breakdown by rate group
            var groups = new List<(string key, string taxId, decimal rate, decimal exc, decimal tax)>();
            foreach (var l in result.Lines)
            {
                // Zero-rate lines are left out of the breakdown, although their net exclusive
                // amounts still count toward the taxable amount above.
                if (Dec.Parse(l.TaxRatePct) == 0m) continue;
                // The key pairs the tax id with the formatted 4-dp rate string, so the same id at
                // different rates gives separate rows, listed in order of first appearance.
                string key = l.TaxId + "|" + l.TaxRatePct;
                int idx = groups.FindIndex(x => x.key == key);
                if (idx < 0)
                    groups.Add((key, l.TaxId, Dec.Parse(l.TaxRatePct),
                        Dec.Parse(l.NetExcTax), Dec.Parse(l.NetTax)));
                else
                {
                    // Tuples in the list are replaced whole, because the indexer returns a copy.
                    var g = groups[idx];
                    groups[idx] = (g.key, g.taxId, g.rate,
                        g.exc + Dec.Parse(l.NetExcTax),
                        g.tax + Dec.Parse(l.NetTax));
                }
            }

            // Reports the subtotal rounded to currency precision, not the internal-precision sum
            // used for the discount split.
            result.Subtotal = Dec.ToMoney(preTotal, Dec.InternalDp);
            result.LineDiscountTotal = Dec.ToMoney(Dec.Round(
                Dec.Sum(result.Lines.Select(l => Dec.Parse(l.LineDiscountTotal))), dp), Dec.InternalDp);
            result.OrderDiscount = Dec.ToMoney(totalDiscount, Dec.InternalDp);
            result.ManualOrderDiscount = Dec.ToMoney(orderDiscount, Dec.InternalDp);
            result.ExtraDiscountTotal = Dec.ToMoney(extra, Dec.InternalDp);
            result.TaxableAmount = Dec.ToMoney(Dec.Round(taxable, dp), Dec.InternalDp);
            result.LineTaxTotal = Dec.ToMoney(lineTaxTotal, Dec.InternalDp);
            result.OrderTax = Dec.ToMoney(orderTax, Dec.InternalDp);
            result.Shipping = Dec.ToMoney(shipping, Dec.InternalDp);
            result.PackingCharge = Dec.ToMoney(packing, Dec.InternalDp);
            result.ServiceCharge = Dec.ToMoney(serviceCharge, Dec.InternalDp);
            result.ServiceChargeTax = Dec.ToMoney(serviceChargeTax, Dec.InternalDp);
            result.Tip = Dec.ToMoney(tip, Dec.InternalDp);
            // The tax total combines the line tax after discounts, the order tax and the service
            // charge tax.
            result.TaxTotal = Dec.ToMoney(lineTaxTotal + orderTax + serviceChargeTax, Dec.InternalDp);
            result.TotalBeforeRound = Dec.ToMoney(grand, Dec.InternalDp);
            result.RoundOff = Dec.ToMoney(roundOff, Dec.InternalDp);
            result.Total = Dec.ToMoney(rounded, Dec.InternalDp);
            result.TaxBreakdown = groups.Select(r => new TaxBreakdownRow
            {
                TaxId = r.taxId,
                RatePct = Dec.ToMoney(r.rate, Dec.InternalDp),
                TaxableAmount = Dec.ToMoney(Dec.Round(r.exc, dp), Dec.InternalDp),
                TaxAmount = Dec.ToMoney(Dec.Round(r.tax, dp), Dec.InternalDp),
            }).ToList();

            return result;
        }
    }
}
