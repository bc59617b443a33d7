using System.Globalization;
using Bramemex.Core.Money;
using Xunit;

namespace Bramemex.Tests.Core;

public class DecTests
{
    private static decimal[] Nums(string csv) =>
        csv.Length == 0 ? [] : csv.Split(' ').Select(v => decimal.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    [Theory]
    // The remainder lands on the last non-zero weight, up or down.
    [InlineData("10", "1 1 1 0", "3.33 3.33 3.34 0")]
    [InlineData("2", "1 1 1", "0.67 0.67 0.66")]
    // Proportional to the weights; the total is rounded to dp first.
    [InlineData("10.005", "1 3", "2.50 7.51")]
    // All-zero weights give the whole total to the last item; no weights, no parts.
    [InlineData("5", "0 0", "0 5")]
    [InlineData("5", "", "")]
    public void Allocate_spreads_a_total_in_whole_units(string total, string weights, string parts) =>
        Assert.Equal(Nums(parts), Dec.Allocate(decimal.Parse(total, CultureInfo.InvariantCulture), Nums(weights), 2));

    [Theory]
    [InlineData("10", 3, "3.33 3.33 3.34")]
    public void SplitEqual_truncates_each_part_and_the_last_takes_the_rest(string total, int n, string parts) =>
        Assert.Equal(Nums(parts), Dec.SplitEqual(decimal.Parse(total, CultureInfo.InvariantCulture), n, 2));

    [Fact]
    public void SplitEqual_refuses_zero_parts() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => Dec.SplitEqual(10m, 0, 2));
}
