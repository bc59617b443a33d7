/*
 * Checks PinRules.Problem, which returns null for an acceptable PIN or else a message; the test
 * sorts messages into a length problem or a weak PIN by their wording.
 */
using Bramemex.Core.Staff;
using Xunit;

namespace Bramemex.Tests.Core;

public class PinRulesTests
{
    /// <summary>
    /// Weak covers one repeated digit, runs going up or down, and an even-length repeat of one
    /// pair.
    /// </summary>
    [Theory]
    [InlineData("2580", "ok")]
    [InlineData(" 2580 ", "ok")]     // surrounding spaces are ignored
    [InlineData("1213", "ok")]
    [InlineData("12121", "ok")]      // odd length is no repeated pair
    [InlineData("121", "length")]
    [InlineData("1234567", "length")]
    [InlineData("12a4", "length")]
    [InlineData("١٢٣٤", "length")]   // only ASCII digits
    [InlineData(null, "length")]
    [InlineData("1111", "weak")]
    [InlineData("1234", "weak")]
    [InlineData("654321", "weak")]
    [InlineData("1212", "weak")]
    [InlineData("474747", "weak")]
    public void Problem_wants_4_to_6_digits_that_are_not_easy_to_guess(string? pin, string expected)
    {
        var problem = PinRules.Problem(pin!);

        Assert.Equal(expected, problem is null ? "ok" : problem.StartsWith("Use 4–6 digits") ? "length" : problem.Contains("too easy") ? "weak" : problem);
    }
}
