using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bramemex.Core.Api;

namespace Bramemex.Desktop.ViewModels;

/// <summary>A staff-roster row — the member plus the line underneath it.</summary>
public sealed class EmployeeRow
{
    public EmployeeRow(EmployeeItem e)
    {
        Item = e;
    }

    public EmployeeItem Item { get; }

    public string Name => Item.Name;

    public string Sub => string.Join(
        " · ",
        new[] { Item.Code, Item.DesignationName, Item.DepartmentName, Item.Phone }
            .Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>Only departures are called out — "Active" is the default and needs no label.</summary>
    public string Status => Item.Status switch
    {
        "active"   => "",
        "resigned" => "Resigned",
        _          => "Left",
    };

    public bool HasStatus => Status.Length > 0;
}

/// <summary>One day of a staff member's row on the month's sheet — one cell of the grid.</summary>
public sealed class AttendanceDay
{
    /// <summary>
    /// <param name="code">
    /// The day's code — <c>P L LH A V H -</c> — or <c>-</c> for none, which the grid shows as
    /// "nothing was logged" ("A" means we *know* they were absent).
    /// </param>
    /// </summary>
    public AttendanceDay(string code)
    {
        // A "-" becomes an empty code, so the cell shows blank. Only P, L, V, A and H set a flag;
        // "LH" and any unknown code leave every flag false.
        Code = code == "-" ? "" : code;
        Present = code == "P";
        Late    = code == "L";
        Leave   = code == "V";
        Absent  = code == "A";
        Off     = code == "H";
    }

    public string Code { get; }

    public bool Present { get; }
    public bool Late { get; }
    public bool Leave { get; }
    public bool Absent { get; }
    public bool Off { get; }
}

public sealed class AttendanceLine
{
    public AttendanceLine(AttendanceSheetRow r, IEnumerable<string> dates)
    {
        Row = r;
        // One cell per entry in dates, in the order given. A date missing from the row's Days map
        // gets "-", which renders as an empty, unlogged cell.
        Days = dates.Select(d => new AttendanceDay(
            r.Days.TryGetValue(d, out var c) ? c : "-")).ToList();
        // Minutes are shown as hours with at most one decimal, and the invariant culture always
        // gives a dot: 90 becomes "1.5 h", 120 becomes "2 h", 0 becomes blank.
        Overtime = r.OvertimeMinutes == 0
            ? ""
            : ((decimal)r.OvertimeMinutes / 60).ToString("0.#", CultureInfo.InvariantCulture) + " h";
    }

    public AttendanceSheetRow Row { get; }

    public string Name => Row.EmployeeName;

    /// <summary>One entry per day of the month, in order — one cell each.</summary>
    public IReadOnlyList<AttendanceDay> Days { get; }

    public string Present => $"{Row.PresentDays}/{Row.WorkingDays}";
    /// <summary>
    /// A zero count shows as a blank cell so that only non-zero totals stand out.
    /// </summary>
    public string Late => Row.LateCount == 0 ? "" : Row.LateCount.ToString(CultureInfo.InvariantCulture);
    public string Leave => Row.LeaveDays == 0 ? "" : Row.LeaveDays.ToString(CultureInfo.InvariantCulture);
    public string Absent => Row.AbsentDays == 0 ? "" : Row.AbsentDays.ToString(CultureInfo.InvariantCulture);
    public string Overtime { get; }
}

public sealed class LeaveLine
{
    public LeaveLine(LeaveItem l)
    {
        Item = l;
    }

    public LeaveItem Item { get; }

    public string Title => $"{Item.EmployeeName} · {Item.LeaveTypeName}";

    public string Sub =>
        $"{(Item.From == Item.To ? Item.From : $"{Item.From} → {Item.To}")} · {Item.Days} day{(Item.Days == 1 ? "" : "s")}"
        + (string.IsNullOrEmpty(Item.Reason) ? "" : $" · {Item.Reason}");

    public string StatusText => Item.Status switch
    {
        "pending"  => "Waiting",
        "approved" => $"Approved{(Item.ReviewedByName is null ? "" : $" by {Item.ReviewedByName}")}",
        "rejected" => "Rejected",
        _          => "Cancelled",
    };

    public bool Pending => Item.Status == "pending";
    public bool Rejected => Item.Status == "rejected";
}

/// <summary>One option in a picker that the web app writes in a select — code + label.</summary>
public sealed class CodeChoice
{
    public CodeChoice(string code, string label)
    {
        Code = code;
        Label = label;
    }

    public string Code { get; }
    public string Label { get; }

    /// <summary>
    /// Returning the label lets a picker that calls ToString show it without a template.
    /// </summary>
    public override string ToString() => Label;
}
