namespace Bramemex.Core.Reports;

using System.Globalization;

/// <summary>
/// Pure arithmetic behind the reports screen's little extras — kept in Core so the
/// percentages and bar heights can be unit-tested, not eyeballed on screen.
/// </summary>
public static class ReportMath
{
    /// <summary>
    /// Change from <paramref name="previous"/> to <paramref name="value"/>, the way a
    /// shopkeeper reads it: "+12%", "−5%", "new" (nothing before, something now), or
    /// blank when there is nothing to say (nothing → nothing). Returned without the
    /// arrow — the row colours it.
    /// </summary>
    public static string Change(decimal value, decimal previous)
    {
        // No base to compare against, so any change from zero reads "new" rather than dividing by
        // zero.
        if (previous == 0)
        {
            return value == 0 ? "" : "new";
        }

        // Dividing by the absolute previous value keeps the sign meaning "up" or "down": -100 to
        // -50 is +50%, and 100 to 112.5 rounds to +13%.
        var pct = decimal.Round((value - previous) / Math.Abs(previous) * 100m, 0, MidpointRounding.AwayFromZero);
        if (pct == 0)
        {
            return "±0%";
        }

        // A Unicode minus sign is used, not a hyphen.
        return (pct > 0 ? "+" : "−") + Math.Abs(pct).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Bar heights, in <c>max</c>-sized dp, for a series where the largest value fills
    /// the bar and nothing falls below <c>2</c> — a real zero must not vanish, or the
    /// eye stops being able to see it at all. All zero → all the minimum height.
    /// </summary>
    public static List<double> Bars(IEnumerable<decimal> values, double max)
    {
        var list = values.ToList();
        // Max throws on an empty list, hence the zero guard.
        var top = list.Count == 0 ? 0m : list.Max();
        // Negative values and a non-positive top get the minimum height of 2; with top 200 and max
        // 100, a value of 50 gives 25.
        return list.Select(v => top <= 0m || v <= 0m ? 2 : Math.Max(2, (double)(v / top) * max)).ToList();
    }
}
