/*
 * Tests PricingEngine with a fixed context: whether a discount rule matches a line, which matching
 * rule wins, how much each promotion kind takes off, how promotions stack, and how a coupon is
 * capped. Amounts go in as strings and are compared as decimals parsed with the invariant culture.
 */
using System.Globalization;
using Bramemex.Core.Money;
using Xunit;

namespace Bramemex.Tests.Core;

public class PricingEngineTests
{
    // Sunday 24 May 2026, 23:30 at the branch.
    private static readonly RuleContext Ctx = new()
    {
        BranchId = "b1", CustomerGroupId = "g1", At = "2026-05-24T17:30:00Z", LocalTime = "23:30", LocalDayOfWeek = 0,
    };

    /// <summary>
    /// Id, product and variation derive from the product name; brand br1 and category c1 are shared
    /// by every line, so brand and category rules match any product.
    /// </summary>
    private static PricingLine Line(string product, string qty, string price) => new()
    {
        Id = product, VariationId = "v-" + product, ProductId = product, BrandId = "br1", CategoryIds = ["c1"],
        Qty = qty, UnitPrice = price,
    };

    private static decimal D(string v) => decimal.Parse(v, CultureInfo.InvariantCulture);

    [Theory]
    [InlineData("product", true)]
    [InlineData("brand", true)]
    [InlineData("category", true)]
    [InlineData("other product", false)]
    [InlineData("applies to all", true)]
    [InlineData("inactive", false)]
    [InlineData("not started", false)]
    [InlineData("ends now", false)]
    [InlineData("other branch", false)]
    [InlineData("weekdays only", false)]
    [InlineData("window wraps midnight", true)]
    [InlineData("wrapped window not yet open", false)]
    [InlineData("window end is exclusive", false)]
    [InlineData("window with one end", true)]
    [InlineData("min qty not met", false)]
    [InlineData("price group not held", false)]
    public void Rule_matches_by_scope_schedule_and_target(string when, bool matches)
    {
        // The base rule targets p1 and matches; each case changes one field against a line of qty
        // 2, at 23:30 local on day 0 with no price group.
        var r = new DiscountRule { Id = "r", ProductIds = ["p1"], Value = "10" };
        switch (when)
        {
            case "brand": r.ProductIds = null; r.BrandIds = ["br1"]; break;
            case "category": r.ProductIds = null; r.CategoryIds = ["c1"]; break;
            case "other product": r.ProductIds = ["p2"]; break;
            case "applies to all": r.ProductIds = ["p2"]; r.AppliesToAll = true; break;
            case "inactive": r.IsActive = false; break;
            case "not started": r.StartsAt = "2026-05-24T17:30:01Z"; break;
            // 23:30+06:00 is exactly the context instant of 17:30 UTC, so an end at that instant
            // already excludes it.
            case "ends now": r.EndsAt = "2026-05-24T23:30:00+06:00"; break;
            case "other branch": r.BranchIds = ["b2"]; break;
            case "weekdays only": r.DaysOfWeek = [1, 2, 3, 4, 5, 6]; break;
            // An end before the start wraps past midnight: 22:00–02:00 holds 23:30, while
            // 23:45–02:00 has not opened yet.
            case "window wraps midnight": r.TimeFrom = "22:00"; r.TimeTo = "02:00"; break;
            case "wrapped window not yet open": r.TimeFrom = "23:45"; r.TimeTo = "02:00"; break;
            // The end is exclusive, so a window ending at 23:30 misses the context's 23:30.
            case "window end is exclusive": r.TimeFrom = "09:00"; r.TimeTo = "23:30"; break;
            // A start with no end still matches 23:30, so a missing end leaves the window open.
            case "window with one end": r.TimeFrom = "09:00"; break;
            case "min qty not met": r.MinQty = "3"; break;
            case "price group not held": r.PriceGroupIds = ["pg1"]; break;
        }

        Assert.Equal(matches, PricingEngine.RuleMatches(r, Ctx, Line("p1", "2", "100")));
    }

    [Fact]
    public void PickRule_takes_priority_then_the_larger_discount_at_this_price_then_the_lower_id()
    {
        DiscountRule R(string id, string type, string value, int priority = 0) =>
            new() { Id = id, Type = type, Value = value, Priority = priority, AppliesToAll = true };
        var line200 = Line("p1", "1", "200");

        // Priority 1 beats priority 0 although 50% of 200, 100 off, is far more than 5, so a
        // higher priority number wins before any amount is compared.
        Assert.Equal("a", PricingEngine.PickRule([R("b", "percent", "50"), R("a", "fixed", "5", 1)], Ctx, line200).Id);
        // 10% of 200 = 20 beats 15; 10% of 100 = 10 does not.
        var pair = new[] { R("c", "percent", "10"), R("d", "fixed", "15") };
        Assert.Equal("c", PricingEngine.PickRule(pair, Ctx, line200).Id);
        Assert.Equal("d", PricingEngine.PickRule(pair, Ctx, Line("p1", "1", "100")).Id);
        // Equal priority and equal discount fall back to the lower id, r1 before r2.
        Assert.Equal("r1", PricingEngine.PickRule([R("r2", "fixed", "10"), R("r1", "fixed", "10")], Ctx, line200).Id);
        // A rule that matches no line gives null.
        Assert.Null(PricingEngine.PickRule([new DiscountRule { Id = "x", ProductIds = ["p2"], Value = "10" }], Ctx, line200));
    }

    [Theory]
    // Units 5, 9, 9 (2.5 counts as 2; product c is not targeted): one buy-1-get-1 frees the cheapest, 5.
    [InlineData(null, "5")]
    [InlineData("50", "2.5")]
    public void Buy_x_get_y_discounts_the_cheapest_whole_units_of_targeted_lines(string? pct, string expected)
    {
        // A null GetDiscountPct frees the unit entirely; 50 takes half of its price of 5, giving
        // 2.5.
        var p = new Promotion { Kind = "buy_x_get_y", BuyQty = 1, GetQty = 1, GetDiscountPct = pct, ProductIds = ["a", "b"] };
        PricingLine[] lines = [Line("a", "2.5", "9"), Line("b", "1", "5"), Line("c", "1", "1")];

        Assert.Equal(D(expected), PricingEngine.PromotionAmount(p, lines, 29.5m, 2));
    }

    [Fact]
    public void Bundle_groups_the_dearest_units_and_a_bundle_dearer_than_its_parts_saves_nothing()
    {
        // Units are sorted dearest first and cut into groups of BundleQty, each group saving its
        // total less the bundle price only when that is positive.
        var p = new Promotion { Kind = "bundle", BundleQty = 3, BundlePrice = "20", AppliesToAll = true };
        PricingLine[] lines = [Line("a", "1", "3"), Line("b", "2", "10"), Line("c", "1", "2"), Line("d", "1", "8"), Line("e", "1", "5")];

        // (10 + 10 + 8) - 20 = 8; (5 + 3 + 2) - 20 < 0 adds nothing.
        Assert.Equal(8m, PricingEngine.PromotionAmount(p, lines, 38m, 2));
    }

    [Theory]
    [InlineData("250", "fixed", "10", null, "0")]
    [InlineData(null, "percent", "10", "15", "15")]
    [InlineData(null, "fixed", "300", null, "200")]
    public void Spend_save_needs_the_minimum_and_is_capped_by_max_and_basket(
        string? min, string type, string value, string? max, string expected)
    {
        // A 250 minimum above the 200 basket gives 0; 10% of 200 is 20, cut to the 15 maximum; a
        // fixed 300 is cut to the 200 basket.
        var p = new Promotion { Kind = "spend_save", MinSubtotal = min, DiscountType = type, DiscountValue = value, MaxDiscount = max };
        Assert.Equal(D(expected), PricingEngine.PromotionAmount(p, [], 200m, 2));
    }

    [Fact]
    public void Promotions_apply_in_priority_then_id_order_capped_by_what_remains()
    {
        Promotion Save(string id, int priority, string amount, bool active = true) => new()
        {
            Id = id, Name = id, Kind = "spend_save", Priority = priority, DiscountType = "fixed", DiscountValue = amount, IsActive = active,
        };
        // Priority 2 runs before priority 1, equal priorities go by id so next comes before zzz,
        // the inactive one is skipped, and free-delivery kinds set a flag instead of a discount.
        Promotion[] promotions =
        [
            Save("zzz", 1, "10"), Save("next", 1, "80"), Save("big", 2, "150"), Save("off", 9, "5", active: false),
            new() { Id = "fd-300", Kind = "free_delivery", Priority = 5, MinSubtotal = "300" },
            new() { Id = "fd", Kind = "free_delivery" },
        ];

        // The basket is 2 × 100 = 200, so fd-300 misses its minimum and fd supplies free delivery;
        // amounts return with four decimals and a promotion with nothing left is dropped.
        var r = PricingEngine.EvaluatePromotions(promotions, [Line("a", "2", "100")], Ctx, 2);

        // Basket 200: 150, then 80 capped at the 50 left, then nothing for "zzz".
        Assert.Equal([("big", "150.0000"), ("next", "50.0000")], r.Discounts.Select(d => (d.PromotionId, d.Amount)));
        Assert.True(r.FreeDelivery);
        Assert.Equal("fd", r.FreeDeliveryPromotionId);
    }

    [Theory]
    [InlineData("fixed", "10", "250", null, null)]
    [InlineData("percent", "10", null, "15", "15")]
    [InlineData("fixed", "300", null, null, "200")]
    public void Coupon_is_null_below_min_order_and_capped_by_max_and_basket(
        string type, string value, string? minOrder, string? max, string? expected)
    {
        // Unlike a promotion, a coupon below its minimum order gives null rather than 0; otherwise
        // it is capped by its maximum and by the basket.
        var c = new CouponTerms { Type = type, Value = value, MinOrder = minOrder, MaxDiscount = max };
        Assert.Equal(expected is null ? null : D(expected), PricingEngine.Coupon(c, 200m, 2));
    }
}
