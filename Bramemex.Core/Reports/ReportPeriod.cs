namespace Bramemex.Core.Reports;

using System.Globalization;

/// <summary>
/// The date range a report's numbers are worked out over. Kept in Core so the
/// "today" / "yesterday" / "this week" boundaries are spelt once.
/// </summary>
public static class ReportPeriod
{
    /// <summary>
    /// The presets a report's picker offers, in the order folk use them. "This month"
    /// is what a shopkeeper asks about month after month, so it isn't buried at the
    /// end — but "Today" stays first because the till is the busiest screen.
    /// </summary>
    public static readonly string[] Presets =
    {
        "Today", "Yesterday", "This week", "This month", "Last month",
    };

    /// <summary>
    /// What <paramref name="preset"/> means as dates, as of <paramref name="today"/>. Returned as
    /// ISO date strings so this never bakes in a timezone.
    /// </summary>
    /// <param name="weekStart">
    /// From <c>report_prefs.week_start</c> — a Sunday week and a Saturday week must not
    /// report different numbers for the same morning.
    /// </param>
    public static (string From, string To) Range(string? preset, DateTime today,
        DayOfWeek weekStart = DayOfWeek.Saturday)
    {
        // Both ends start at today's date, so unknown presets and "Today" give a one-day range.
        var from = today.Date;
        var to = today.Date;

        switch (preset)
        {
            case "Yesterday":
                from = to = today.Date.AddDays(-1);
                break;

            case "This week":
                // Days back to the week start, kept in 0–6 by adding 7; a Tuesday with a Saturday
                // start goes back (2 - 6 + 7) % 7 = 3 days.
                var back = ((int)today.DayOfWeek - (int)weekStart + 7) % 7;
                from = today.Date.AddDays(-back);
                break;

            case "This month":
                from = new DateTime(today.Year, today.Month, 1);
                break;

            case "Last month":
                // Last month runs from its first day to the day before this month's first, so
                // month length and leap years come out right.
                var firstOfThis = new DateTime(today.Year, today.Month, 1);
                from = firstOfThis.AddMonths(-1);
                to = firstOfThis.AddDays(-1);
                break;

            // "Today", and anything the picker invents that we don't recognise yet.
            default:
                break;
        }

        // The invariant culture keeps the digits and separators fixed whatever the device's
        // culture.
        return (from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// <c>report_prefs.week_start</c> → the day "This week" reaches back to. The setting
    /// is a string; anything unfamiliar falls back to Saturday.
    /// </summary>
    public static DayOfWeek WeekStart(string? setting) => setting switch
    {
        "sunday" => DayOfWeek.Sunday,
        "monday" => DayOfWeek.Monday,
        _ => DayOfWeek.Saturday,
    };
}
