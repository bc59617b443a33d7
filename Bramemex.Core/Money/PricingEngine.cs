/*
 * Describes scoped, scheduled discount rules and promotions, and evaluates them against a
 * caller-supplied context with no clock or state of its own. Scheduled tests the active flag, date
 * window, branch, customer group, weekday and time of day, and Targets tests which catalogue
 * objects a scope covers; both gate rules and promotions. PickRule chooses one rule per line, and
 * EvaluatePromotions orders the in-schedule promotions, prices each through PromotionAmount and
 * caps the running total against the basket. Coupon resolves a coupon on its own against a basket
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bramemex.Core.Money
{
    /// <summary>Common scope + schedule for prices, discount rules and promotions.</summary>
    public class PricingScope
    {
        public bool IsActive { get; set; } = true;
        public int Priority { get; set; }
        /// <summary>
        /// Parsed as instants, where values without an offset count as UTC; the start is inclusive
        /// and the end exclusive, and null leaves that side open.
        /// </summary>
        public string StartsAt { get; set; }
        public string EndsAt { get; set; }
        /// <summary>
        /// For branches, customer groups and weekdays, a null or empty list places no restriction.
        /// </summary>
        public List<string> BranchIds { get; set; }
        public List<string> CustomerGroupIds { get; set; }
        public List<int> DaysOfWeek { get; set; }
        /// <summary>
        /// Compared ordinally as strings, so both ends need zero-padded "HH:mm"; the window is
        /// checked only when both are set.
        /// </summary>
        public string TimeFrom { get; set; }   // "HH:mm"
        public string TimeTo { get; set; }
        public bool AppliesToAll { get; set; }
        /// <summary>
        /// Unlike the schedule lists, a null or empty target list matches nothing unless
        /// AppliesToAll is set.
        /// </summary>
        public List<string> VariationIds { get; set; }
        public List<string> ProductIds { get; set; }
        public List<string> BrandIds { get; set; }
        public List<string> CategoryIds { get; set; }
    }

    public sealed class DiscountRule : PricingScope
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Any value other than "percent" is treated as a fixed per-unit amount, capped at the unit
        /// price.
        /// </summary>
        public string Type { get; set; } = "percent"; // "percent" | "fixed" per unit
        public string Value { get; set; } = "0";
        public List<string> PriceGroupIds { get; set; }
        /// <summary>
        /// When set, the line's quantity must be at least this value.
        /// </summary>
        public string MinQty { get; set; }
    }

    public sealed class Promotion : PricingScope
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>"buy_x_get_y" | "bundle" | "spend_save" | "free_delivery"</summary>
        public string Kind { get; set; } = "";
        public int? BuyQty { get; set; }
        public int? GetQty { get; set; }
        /// <summary>
        /// A null value counts as 100, which makes the selected units free.
        /// </summary>
        public string GetDiscountPct { get; set; }   // decimal string; default "100"
        public int? BundleQty { get; set; }
        public string BundlePrice { get; set; }
        /// <summary>
        /// Used both by spend_save and as the free_delivery threshold, and compared with the raw
        /// basket subtotal.
        /// </summary>
        public string MinSubtotal { get; set; }
        /// <summary>Spend-save shape: "fixed" | "percent" of the basket</summary>
        public string DiscountType { get; set; }
        public string DiscountValue { get; set; }
        public string MaxDiscount { get; set; }
    }

    /// <summary>The caller's clock, branch and groups.</summary>
    public sealed class RuleContext
    {
        public string BranchId { get; set; } = "";
        public string PriceGroupId { get; set; }     // pass resolved system price group ids, or null
        public string CustomerGroupId { get; set; }
        public string At { get; set; } = "";         // ISO 8601 instant with offset
        public string LocalTime { get; set; } = "00:00"; // branch local "HH:mm"
        /// <summary>
        /// Matched against the promotion's weekday numbers.
        /// </summary>
        public int LocalDayOfWeek { get; set; }      // 0 = Sunday
    }

    public sealed class PricingLine
    {
        public string Id { get; set; } = "";
        public string VariationId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string BrandId { get; set; }
        public List<string> CategoryIds { get; set; }
        public string Qty { get; set; } = "1";
        public string UnitPrice { get; set; } = "0";
    }

    public sealed class PromotionDiscount
    {
        /// <summary>"promotion" — the engine never synthesises earn/redeem discounts.</summary>
        public string Kind { get; set; } = "promotion";
        public string Label { get; set; }
        /// <summary>
        /// Written at 4 decimal places.
        /// </summary>
        public string Amount { get; set; } = "0";    // decimal(22,4)
        public string PromotionId { get; set; } = ""; // provenance
    }

    public sealed class PromotionResult
    {
        public List<PromotionDiscount> Discounts { get; set; } = new List<PromotionDiscount>();
        /// <summary>True when an active free_delivery promotion applies to this basket.</summary>
        public bool FreeDelivery { get; set; }
        public string FreeDeliveryPromotionId { get; set; }
    }

    public sealed class CouponTerms
    {
        public string Type { get; set; } = "fixed";   // "fixed" | "percent"
        public string Value { get; set; } = "0";
        public string MinOrder { get; set; }
        public string MaxDiscount { get; set; }
    }

    /// <summary>Dated discounting engine — rule selection, promotions, coupons. Stateless:
    /// the caller passes the clock and the nearest-wins price group id.</summary>
    public static class PricingEngine
    {
        /// <summary>
        /// An empty or missing list admits any value, including null; otherwise the value must be
        /// non-null and listed.
        /// </summary>
        private static bool InList(List<string> list, string v) =>
            list == null || list.Count == 0 || (v != null && list.Contains(v));

        /// <summary>[from, to) window in branch-local HH:mm; wraps midnight when from &gt; to.</summary>
        private static bool InWindow(string time, string from, string to)
        {
            // When from is later than to, the window wraps midnight; for example, 22:00–02:00
            // admits 23:30 and 01:59 but not 02:00. Equal ends never match.
            if (string.CompareOrdinal(from, to) > 0)
                return string.CompareOrdinal(time, from) >= 0 || string.CompareOrdinal(time, to) < 0;
            return string.CompareOrdinal(time, from) >= 0 && string.CompareOrdinal(time, to) < 0;
        }

        private static DateTimeOffset ParseInstant(string iso) =>
            DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

        private static bool Scheduled(PricingScope s, RuleContext ctx)
        {
            if (!s.IsActive) return false;
            // The instant is parsed on every call, so a malformed ctx.At throws here for every
            // rule and promotion checked.
            var at = ParseInstant(ctx.At);
            if (s.StartsAt != null && at < ParseInstant(s.StartsAt)) return false;
            if (s.EndsAt != null && at >= ParseInstant(s.EndsAt)) return false;
            if (!InList(s.BranchIds, ctx.BranchId)) return false;
            if (!InList(s.CustomerGroupIds, ctx.CustomerGroupId)) return false;
            if (s.DaysOfWeek != null && s.DaysOfWeek.Count > 0
                && !s.DaysOfWeek.Contains(ctx.LocalDayOfWeek)) return false;
            if (s.TimeFrom != null && s.TimeTo != null
                && !InWindow(ctx.LocalTime, s.TimeFrom, s.TimeTo)) return false;
            return true;
        }

        /// <summary>Scope match; applies_to_all bypasses the object lists.
        /// Any object in any dimension is enough.</summary>
        public static bool Targets(PricingScope s, PricingLine l)
        {
            if (s.AppliesToAll) return true;
            // Each dimension matches when any of its ids equals the line's id, and a single
            // matching dimension is enough.
            bool variation = s.VariationIds?.Contains(l.VariationId) ?? false;
            bool product = s.ProductIds?.Contains(l.ProductId) ?? false;
            bool brand = l.BrandId != null && (s.BrandIds?.Contains(l.BrandId) ?? false);
            bool category = l.CategoryIds != null
                && l.CategoryIds.Any(c => s.CategoryIds?.Contains(c) ?? false);
            return variation || product || brand || category;
        }

        public static bool RuleMatches(DiscountRule r, RuleContext ctx, PricingLine l)
        {
            if (!Scheduled(r, ctx)) return false;
            if (!InList(r.PriceGroupIds, ctx.PriceGroupId)) return false;
            // Both values go through Dec.Parse, so an empty string counts as 0.
            if (r.MinQty != null && Dec.Parse(l.Qty) < Dec.Parse(r.MinQty)) return false;
            return Targets(r, l);
        }

        /// <summary>One rule per line: priority, then largest per-unit discount on the
        /// line's unit price, then lowest Id.</summary>
        public static DiscountRule PickRule(
            IEnumerable<DiscountRule> rules, RuleContext ctx, PricingLine l)
        {
            DiscountRule best = null;
            decimal bestAmt = 0m;
            decimal unitPrice = Dec.Parse(l.UnitPrice);
            foreach (var r in rules)
            {
                if (!RuleMatches(r, ctx, l)) continue;
                // Ranks rules by their capped per-unit saving on this line's own unit price.
                var amt = Discount.PerUnit(unitPrice,
                    new Discount { Type = r.Type, Value = r.Value });
                // Higher priority wins, then the larger saving, then the ordinally smaller Id; for
                // example, equal priority with savings of 5 and 5 goes to Id "a" over "b".
                if (best == null || r.Priority > best.Priority
                    || (r.Priority == best.Priority && (amt > bestAmt
                        || (amt == bestAmt && string.CompareOrdinal(r.Id, best.Id) < 0))))
                {
                    best = r;
                    bestAmt = amt;
                }
            }
            return best;
        }

        /// <summary>Units a line expands to: floor(qty) copies of its unit price.</summary>
        private static List<decimal> Units(IEnumerable<PricingLine> lines, Promotion p)
        {
            var v = new List<decimal>();
            foreach (var l in lines)
            {
                if (!Targets(p, l)) continue;
                // A fractional quantity is floored, so 2.5 contributes two units and 0.5
                // contributes none.
                int units = (int)Math.Floor(Dec.Parse(l.Qty));
                for (int i = 0; i < units; i++) v.Add(Dec.Parse(l.UnitPrice));
            }
            return v;
        }

        /// <summary>Monetary effect of a basket promotion. free_delivery returns zero; its
        /// effect is the shipping line the caller emits when the flag is set.</summary>
        public static decimal PromotionAmount(
            Promotion p, IReadOnlyList<PricingLine> lines, decimal basket, int dp)
        {
            switch (p.Kind)
            {
                case "buy_x_get_y":
                {
                    int buy = p.BuyQty ?? 0, get = p.GetQty ?? 0;
                    if (buy < 1 || get < 1) return 0m;
                    // For buy 2 get 1 on units 5, 7, 9, 10, 12 and 15, there are two triggers, so
                    // the two cheapest units (5 + 7 = 12) are discounted.
                    var units = Units(lines, p).OrderBy(x => x).ToList(); // cheapest free
                    int triggers = units.Count / (buy + get);
                    decimal freed = units.Take(triggers * get).Sum();
                    var pct = Dec.Parse(p.GetDiscountPct ?? "100");
                    return Dec.Round(freed * Dec.Pct(pct), dp);
                }
                case "bundle":
                {
                    int n = p.BundleQty ?? 0;
                    if (n < 2 || p.BundlePrice == null) return 0m;
                    // For a bundle of 3 at 20 on units 10, 9, 8, 7 and 6, one bundle is formed (27
                    // − 20 = 7), and the two leftover units get nothing.
                    var units = Units(lines, p).OrderByDescending(x => x).ToList(); // dearest in bundle
                    int bundles = units.Count / n;
                    decimal sum = 0m;
                    for (int b = 0; b < bundles; b++)
                    {
                        decimal saving = units.Skip(b * n).Take(n).Sum() - Dec.Parse(p.BundlePrice);
                        // A bundle dearer than the items it groups adds nothing instead of
                        // reducing the sum.
                        if (saving > 0) sum += saving;
                    }
                    return Dec.Round(sum, dp);
                }
                case "spend_save":
                    if (p.MinSubtotal != null && basket < Dec.Parse(p.MinSubtotal)) return 0m;
                    if (p.DiscountType == null || p.DiscountValue == null) return 0m;
                    decimal amt = p.DiscountType == "percent"
                        ? basket * Dec.Pct(Dec.Parse(p.DiscountValue))
                        : Dec.Parse(p.DiscountValue);
                    if (p.MaxDiscount != null) amt = Math.Min(amt, Dec.Parse(p.MaxDiscount));
                    // The discount is capped by MaxDiscount and then by the basket itself.
                    return Dec.Round(Math.Min(amt, basket), dp); // never negative a total
                default:
                    return 0m;
            }
        }

        /// <summary>Active, in-schedule promotions in priority order, capped against the
        /// remaining basket so stacked promotions never negative the total.
        /// free_delivery contributes no line here — only the flag.</summary>
        public static PromotionResult EvaluatePromotions(
            IEnumerable<Promotion> promotions,
            IReadOnlyList<PricingLine> lines,
            RuleContext ctx,
            int dp)
        {
            // The basket uses the full, unfloored quantities, unlike the unit expansion used for
            // buy_x_get_y and bundle.
            decimal basketSubtotal = lines.Sum(l => Dec.Parse(l.UnitPrice) * Dec.Parse(l.Qty));
            // Ordering by priority, then by Id ordinally, makes the capping order deterministic.
            var ordered = promotions.Where(p => Scheduled(p, ctx))
                .OrderByDescending(p => p.Priority)
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .ToList();

            var r = new PromotionResult();
            decimal remaining = basketSubtotal;
            foreach (var p in ordered)
            {
                if (p.Kind == "free_delivery")
                {
                    // The first qualifying free_delivery promotion in priority order supplies the
                    // id, and later ones are skipped.
                    if (r.FreeDeliveryPromotionId == null
                        && (p.MinSubtotal == null || basketSubtotal >= Dec.Parse(p.MinSubtotal)))
                        r.FreeDeliveryPromotionId = p.Id;
                    continue;
                }
                // Caps against what earlier promotions left; for example, on a basket of 100,
                // amounts of 80 and then 30 become 80 and 20.
                var amt = Math.Min(PromotionAmount(p, lines, basketSubtotal, dp), remaining);
                if (amt <= 0m) continue;
                r.Discounts.Add(new PromotionDiscount
                {
                    Label = p.Name, Amount = Dec.ToMoney(amt), PromotionId = p.Id,
                });
                remaining -= amt;
            }
            r.FreeDelivery = r.FreeDeliveryPromotionId != null;
            return r;
        }

        /// <summary>Resolved coupon discount, or null when the basket is below min_order.
        /// Percent or fixed, capped by max_discount and by the basket.</summary>
        public static decimal? Coupon(CouponTerms c, decimal basket, int dp)
        {
            // Returns null rather than 0 when the minimum order is not met, so the caller can tell
            // an ineligible coupon from a zero discount.
            if (c.MinOrder != null && basket < Dec.Parse(c.MinOrder)) return null;
            decimal amt = c.Type == "percent"
                ? basket * Dec.Pct(Dec.Parse(c.Value))
                : Dec.Parse(c.Value);
            if (c.MaxDiscount != null) amt = Math.Min(amt, Dec.Parse(c.MaxDiscount));
            return Dec.Round(Math.Min(amt, basket), dp);
        }
    }
}
