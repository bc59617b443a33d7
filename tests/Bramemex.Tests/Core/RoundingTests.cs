/*
 * Checks that Rounding.Apply rounds an amount by a named shop rule and returns the signed
 * difference as the adjustment, and that an unknown rule throws ArgumentException.
 */
using Bramemex.Core.Money;
using Xunit;

namespace Bramemex.Tests.Core;

public class RoundingTests
{
    [Theory]
    [InlineData("none", 12.304, 12.30)]
    [InlineData("nearest_0_5", 12.30, 12.5)]
    [InlineData("nearest_1", 12.50, 13)]
    [InlineData("nearest_5", 12.50, 15)]
    [InlineData("nearest_10", 14.99, 10)]
    [InlineData("up_1", 12.01, 13)]
    [InlineData("down_1", 12.99, 12)]
    public void Apply_rounds_the_total_by_the_shop_rule(string method, double amount, double expected)
    {
        var (final, adjustment) = Rounding.Apply((decimal)amount, method, 2);
        Assert.Equal((decimal)expected, final);
        // The adjustment is the rounded value minus the input. For example, nearest_10 on 14.99
        // gives 10, so the expected adjustment is -4.99.
        Assert.Equal((decimal)expected - (decimal)amount, adjustment);
    }

    [Fact]
    public void Unknown_method_is_refused() =>
        Assert.Throws<ArgumentException>(() => Rounding.Apply(1m, "nearest_3", 2));
}
