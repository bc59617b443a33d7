using Bramemex.Core.Money;
using Xunit;

namespace Bramemex.Tests.Core;

public class PurchaseEngineTests
{
    [Theory]
    // Line 1: 10 x (10 - 10%) = 90 net, +5% tax; line 2: 2 cases of 10 at 60 = 120 net, 20 base units.
    // Charges 30 + 10 + 2 = 42 follow the basis; the bill discount 21 always follows net value (9 / 12).
    [InlineData(null, true, "9.0000", "9.9000", "6.6000")]      // by value 90:120 -> 18 / 24
    [InlineData("quantity", true, "5.0000", "9.5000", "6.8000")] // by base qty 10:20 -> 14 / 28
    [InlineData("weight", true, "19.0000", "10.9000", "6.1000")] // by weight x qty 20:10 -> 28 / 14
    [InlineData("weight", false, "9.0000", "9.9000", "6.6000")]  // no weights: back to value
    public void Charges_and_bill_discount_land_in_the_unit_cost(string? allocation, bool weights,
        string landed1, string final1, string final2)
    {
        var r = PurchaseEngine.Calculate(new PurchaseInput
        {
            Lines =
            [
                new() { Qty = "10", UnitCost = "10", Discount = new Discount { Type = "percent", Value = "10" }, TaxRatePct = "5", Weight = weights ? "2" : null },
                new() { Qty = "2", Multiplier = "10", UnitCost = "60", Weight = weights ? "0.5" : null },
            ],
            Discount = new Discount { Type = "fixed", Value = "21" },
            Shipping = "30",
            Expenses = ["10", "2"],
            Allocation = allocation,
        });

        Assert.Equal(("9.0000", "0.4500", "4.5000"), (r.Lines[0].NetUnitCost, r.Lines[0].TaxPerUnit, r.Lines[0].LineTax));
        Assert.Equal("20.0000", r.Lines[1].BaseQty);
        Assert.Equal("214.5000", r.Subtotal);
        Assert.Equal("235.5000", r.Total);
        Assert.Equal(landed1, r.Lines[0].LandedCost);
        Assert.Equal(final1, r.Lines[0].FinalUnitCost);
        Assert.Equal(final2, r.Lines[1].FinalUnitCost);
    }

    [Fact]
    public void Discount_is_capped_at_the_subtotal_and_unit_cost_never_goes_negative_or_divides_by_zero()
    {
        var r = PurchaseEngine.Calculate(new PurchaseInput
        {
            Lines = [new() { Qty = "1", UnitCost = "100", TaxRatePct = "10" }, new() { Qty = "0", UnitCost = "50" }],
            Discount = new Discount { Type = "fixed", Value = "1000" },
        });

        // Subtotal 110 with tax; the whole 110 comes off the one line with value: (100 - 110) / 1 < 0.
        Assert.Equal("110.0000", r.DiscountAmount);
        Assert.Equal("0.0000", r.Total);
        Assert.Equal("-110.0000", r.Lines[0].LandedCost);
        Assert.Equal(["0.0000", "0.0000"], r.Lines.Select(l => l.FinalUnitCost));
    }
}
