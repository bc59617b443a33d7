/*
 * Checks CartEngine.Calculate end to end by building a CartInput, running it once and comparing
 * the string amounts it returns, which always carry four decimal places. Every case is built from
 * one or more lines made by the Line helper, plus order-level discounts, charges or rounding
 * settings. The cases cover line and order discounts, tax added on top or backed out of the price,
 * the tax breakdown, per-line versus per-order rounding, clamping, stacked charges and rejected
 * input.
 */
using Bramemex.Core.Money;
using Xunit;

namespace Bramemex.Tests.Core;

public class CartEngineTests
{
    /// <summary>
    /// Defaults give an untaxed, tax-exclusive single unit with tax id "VAT" and line id "l". The
    /// refusal test expects "l" as the failing line's id, so changing the default id breaks it.
    /// </summary>
    private static CartLineInput Line(string price, string rate = "0", string qty = "1", bool inclusive = false,
        Discount? discount = null, string taxId = "VAT", string id = "l") =>
        new() { Id = id, UnitPrice = price, TaxRatePct = rate, Qty = qty, PriceIncludesTax = inclusive, Discount = discount, TaxId = taxId };

    [Theory]
    // 100 - 10% = 90 a unit, x2 = 180 net, +15% = 207.
    [InlineData(false, "100", "2", "15", "percent", "10", "20.0000", "180.0000", "27.0000", "207.0000")]
    // 110 - 10 = 100 a unit incl. 10%, x3 = 300; 300 / 1.1 = 272.7272..., tax rounds to 27.27.
    [InlineData(true, "110", "3", "10", "fixed", "10", "30.0000", "272.7300", "27.2700", "300.0000")]
    // A fixed discount above the price is capped at the price: the line costs nothing.
    [InlineData(false, "100", "3", "15", "fixed", "150", "300.0000", "0.0000", "0.0000", "0.0000")]
    public void Line_discount_then_tax_added_or_backed_out(bool inclusive, string price, string qty, string rate,
        string type, string value, string discountTotal, string exc, string tax, string total)
    {
        var r = CartEngine.Calculate(new CartInput
        {
            Lines = [Line(price, rate, qty, inclusive, new Discount { Type = type, Value = value })],
        });

        var l = r.Lines[0];
        Assert.Equal(discountTotal, l.LineDiscountTotal);
        Assert.Equal(exc, l.LineExcTax);
        Assert.Equal(tax, l.LineTax);
        Assert.Equal(total, l.LineTotal);
        // There is only one line and no order-level charges, so the cart total must equal the line
        // total.
        Assert.Equal(total, r.Total);
    }

    [Theory]
    // Lines 110 (100 + 10% tax) and 90 (no tax); 10% off 200 = 20, shared 11 / 9 by line total.
    // Before tax: the taxed line's tax shrinks to 10 x 99/110 = 9.
    [InlineData(true, "9.0000", "90.0000", "171.0000", "9.0000")]
    // After tax: the tax stays 10 and the share comes out of the net.
    [InlineData(false, "10.0000", "89.0000", "170.0000", "10.0000")]
    public void Order_discount_is_shared_by_line_total_and_cuts_tax_only_before_tax(
        bool beforeTax, string netTax, string netExc, string taxable, string taxTotal)
    {
        // The second line has rate 0 and an empty tax id, so it adds no tax in either mode.
        var r = CartEngine.Calculate(new CartInput
        {
            Lines = [Line("100", "10", id: "a"), Line("90", "0", taxId: "", id: "b")],
            OrderDiscount = new Discount { Type = "percent", Value = "10" },
            DiscountBeforeTax = beforeTax,
        });

        Assert.Equal(["11.0000", "9.0000"], r.Lines.Select(l => l.OrderDiscountShare));
        Assert.Equal(netTax, r.Lines[0].NetTax);
        Assert.Equal(netExc, r.Lines[0].NetExcTax);
        // 90 less its 9 share is 81 in both modes, because this line has no tax to cut.
        Assert.Equal("81.0000", r.Lines[1].NetExcTax);
        Assert.Equal("20.0000", r.OrderDiscount);
        // Before tax the taxable amount is 90 + 81 = 171; after tax it is 89 + 81 = 170.
        Assert.Equal(taxable, r.TaxableAmount);
        Assert.Equal(taxTotal, r.TaxTotal);
        // Both modes reach 180: 171 + 9 before tax, and 170 + 10 after tax.
        Assert.Equal("180.0000", r.Total);
        // The zero-rate line is left out of the breakdown.
        var row = Assert.Single(r.TaxBreakdown);
        Assert.Equal(("10.0000", netExc, netTax), (row.RatePct, row.TaxableAmount, row.TaxAmount));
    }

    [Fact]
    public void Tax_breakdown_groups_by_tax_id_and_rate()
    {
        var r = CartEngine.Calculate(new CartInput
        {
            Lines = [Line("100", "10"), Line("50", "10"), Line("20", "5"), Line("20", "5", taxId: "SD")],
        });

        // Assert.Equal compares the rows in order, so the breakdown must list them in the order
        // their lines first appear. The two 10% lines merge into 150 taxable with 15 tax. The two
        // 5% rows stay apart because their tax ids differ.
        Assert.Equal(
            [("VAT", "10.0000", "150.0000", "15.0000"), ("VAT", "5.0000", "20.0000", "1.0000"), ("SD", "5.0000", "20.0000", "1.0000")],
            r.TaxBreakdown.Select(t => (t.TaxId, t.RatePct, t.TaxableAmount, t.TaxAmount)));
    }

    [Theory]
    // Three lines of 1.00 + 5.5%: per line 1.055 -> 1.06 (tax 0.06); per order 3.165 -> 3.17 (tax 0.165 -> 0.17).
    [InlineData("line", "3.1800", "0.1800")]
    [InlineData("order", "3.1700", "0.1700")]
    public void Tax_rounds_per_line_or_once_per_order(string mode, string total, string tax)
    {
        var r = CartEngine.Calculate(new CartInput
        {
            Lines = [Line("1", "5.5"), Line("1", "5.5"), Line("1", "5.5")],
            TaxRounding = mode,
        });

        // Subtotal here equals the tax-inclusive total, since there are no discounts or charges in
        // this cart.
        Assert.Equal(total, r.Subtotal);
        Assert.Equal(total, r.Total);
        Assert.Equal(tax, r.TaxTotal);
    }

    [Fact]
    public void Discounts_past_the_subtotal_are_clamped_and_the_extras_give_way()
    {
        // The fixed 150 fits inside 200, leaving 50 of room. The extras ask for 60 + 40 = 100, so
        // they are cut to 50. The manual discount keeps its 150 and the total lands at 0.
        var r = CartEngine.Calculate(new CartInput
        {
            Lines = [Line("200")],
            OrderDiscount = new Discount { Type = "fixed", Value = "150" },
            ExtraDiscounts = [new ExtraDiscount { Amount = "60" }, new ExtraDiscount { Amount = "40" }],
        });

        Assert.Contains("ORDER_DISCOUNT_CLAMPED", r.Warnings);
        Assert.Equal("150.0000", r.ManualOrderDiscount);
        Assert.Equal("50.0000", r.ExtraDiscountTotal);
        Assert.Equal("200.0000", r.OrderDiscount);
        Assert.Equal("0.0000", r.Total);
    }

    [Fact]
    public void Order_charges_stack_on_the_discounted_subtotal_and_the_total_is_rounded_off()
    {
        var r = CartEngine.Calculate(new CartInput
        {
            Lines = [Line("200")],
            OrderDiscount = new Discount { Type = "fixed", Value = "20" },
            OrderTaxRatePct = "5",                                           // 5% of 180 = 9
            Shipping = "15",
            PackingCharge = new Discount { Type = "percent", Value = "10" }, // 10% of the subtotal 200 = 20
            ServiceCharge = new ServiceChargeInput { RatePct = "10", TaxRatePct = "15" }, // 18, tax 2.70
            Tip = "5",
            RoundOffMethod = "nearest_1",
        });

        Assert.Equal("9.0000", r.OrderTax);
        Assert.Equal("20.0000", r.PackingCharge);
        Assert.Equal("18.0000", r.ServiceCharge);
        Assert.Equal("2.7000", r.ServiceChargeTax);
        // The line itself is untaxed, so the tax total is the order tax 9 plus the service-charge
        // tax 2.70.
        Assert.Equal("11.7000", r.TaxTotal);
        // 180 + 9 + 15 + 20 + 18 + 2.70 + 5 = 249.70 -> 250.
        Assert.Equal("249.7000", r.TotalBeforeRound);
        // The round-off is the gap 250 − 249.70 = 0.30, added to reach the nearest whole unit.
        Assert.Equal("0.3000", r.RoundOff);
        Assert.Equal("250.0000", r.Total);
    }

    [Theory]
    [InlineData("qty", "INVALID_QTY", "l")]
    [InlineData("price", "INVALID_PRICE", "l")]
    [InlineData("rate", "INVALID_RATE", "l")]
    [InlineData("shipping", "INVALID_AMOUNT", null)]
    public void Negative_or_zero_inputs_are_refused_with_a_code(string field, string code, string? lineId)
    {
        // Each case breaks exactly one field: qty 0, price −1, rate −5, or shipping −1. Line
        // faults report the line id "l", while the shipping fault reports no line id.
        var input = new CartInput
        {
            Lines = [Line(field == "price" ? "-1" : "10", field == "rate" ? "-5" : "0", field == "qty" ? "0" : "1")],
            Shipping = field == "shipping" ? "-1" : null,
        };

        var e = Assert.Throws<CartException>(() => CartEngine.Calculate(input));
        Assert.Equal(code, e.Code);
        Assert.Equal(lineId, e.LineId);
    }

    /// <summary>
    /// A negative line discount raises ArgumentException, not CartException, so it carries no Code
    /// or LineId. The discount Type is left at its default.
    /// </summary>
    [Fact]
    public void Negative_line_discount_is_refused() =>
        Assert.Throws<ArgumentException>(() => CartEngine.Calculate(new CartInput
        {
            Lines = [Line("10", discount: new Discount { Value = "-1" })],
        }));
}
