// Part of the stand-in for the shop's cloud server: HR (employees, departments, designations, attendance and leave).
using System.Globalization;
using System.Text.Json;
using Bramemex.Core.Api;

namespace Bramemex.Server;

/// <summary>A day's clock-in and clock-out (HH:mm), as marked by hand.</summary>
public sealed record AttendanceRecord(string Id, string EmployeeId, string Date, string ClockIn, string? ClockOut, string? Note);

public sealed class LeaveRecord
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string LeaveTypeId { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string? Reason { get; set; }
    /// <summary>pending | approved | rejected.</summary>
    public string Status { get; set; } = "pending";
    public string? ReviewedBy { get; set; }
    public string? ReviewNote { get; set; }

    public int Days => Hr.Day(To).DayNumber - Hr.Day(From).DayNumber + 1;

    public bool Covers(string date) => Status == "approved" && string.CompareOrdinal(From, date) <= 0 && string.CompareOrdinal(date, To) <= 0;
}

public sealed partial class Tenant
{
    public List<EmployeeItem> Employees { get; } = new();
    public List<NamedRef> Departments { get; } = new();
    public List<NamedRef> Designations { get; } = new();
    public List<LeaveTypeItem> LeaveTypes { get; } = new();
    public List<LeaveRecord> Leaves { get; } = new();
    public List<AttendanceRecord> Attendance { get; } = new();
}

/// <summary>The shop's working rules: shift 09:00–18:00, late after 09:15, Friday off.</summary>
public static class Hr
{
    private const int ShiftStart = 9 * 60, LateAfter = ShiftStart + 15, ShiftMinutes = 9 * 60;

    public static DateOnly Day(string? s) => DateOnly.ParseExact(s!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static bool IsDay(string? s) => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static bool IsTime(string? s) => TimeOnly.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    private static int Minutes(string hhmm)
    {
        var t = TimeOnly.ParseExact(hhmm, "HH:mm", CultureInfo.InvariantCulture);
        return t.Hour * 60 + t.Minute;
    }

    /// <summary>The record as this caller may see it: pay only with hr.payroll.</summary>
    public static EmployeeItem Shown(EmployeeItem e, Caller c)
    {
        if (c.Can("hr.payroll")) return e;
        var copy = JsonSerializer.Deserialize<EmployeeItem>(JsonSerializer.Serialize(e, Wire.Json), Wire.Json)!;
        copy.BasicSalary = copy.PayAccount = null;
        copy.Allowances = copy.Deductions = null;
        return copy;
    }

    /// <summary>Checks an employee body and fills the names it refers to; keeps the stored pay when the caller may not set it.</summary>
    public static EmployeeItem Accept(Tenant t, Caller c, EmployeeItem b, EmployeeItem? was)
    {
        new Check().Need(b.FirstName, "firstName", "Enter the first name.")
            .If(b.EmploymentType is not ("full_time" or "part_time" or "contract"), "employmentType", "Pick full time, part time or contract.")
            .If(b.Status is not ("active" or "resigned" or "terminated"), "status", "Pick working, resigned or let go.")
            .If(b.PayMethod is not ("cash" or "bank" or "mfs"), "payMethod", "Pick cash, bank or mobile wallet.")
            .If(!IsDay(b.JoiningDate), "joiningDate", "Joining date: use a date like 2026-01-31.")
            .If(b.ExitDate is not null && !IsDay(b.ExitDate), "exitDate", "Leaving date: use a date like 2026-01-31.")
            .If(b.DepartmentId is not null && t.Departments.All(d => d.Id != b.DepartmentId), "departmentId", "Unknown department.")
            .If(b.DesignationId is not null && t.Designations.All(d => d.Id != b.DesignationId), "designationId", "Unknown designation.")
            .If(b.BasicSalary is not null && !(Wire.TryDec(b.BasicSalary, out var pay) && pay >= 0m), "basicSalary", "Basic salary: enter an amount.")
            .ThrowIfAny();
        b.FirstName = b.FirstName.Trim();
        b.Name = string.IsNullOrWhiteSpace(b.LastName) ? b.FirstName : b.FirstName + " " + b.LastName.Trim();
        b.DepartmentName = t.Departments.FirstOrDefault(d => d.Id == b.DepartmentId)?.Name;
        b.DesignationName = t.Designations.FirstOrDefault(d => d.Id == b.DesignationId)?.Name;
        if (b.BasicSalary is not null) b.BasicSalary = Wire.Money(Wire.D(b.BasicSalary));
        if (!c.Can("hr.payroll"))
            (b.BasicSalary, b.PayAccount, b.Allowances, b.Deductions) = (was?.BasicSalary, was?.PayAccount, was?.Allowances, was?.Deductions);
        if (b.Status == "active") b.ExitDate = null;
        return b;
    }

    /// <summary>
    /// One row per person employed in the month: P present, L late, V on approved leave, H the
    /// weekly day off, A absent (a past working day with nothing marked), "-" nothing to say.
    /// </summary>
    public static List<AttendanceSheetRow> Sheet(Tenant t, string period)
    {
        if (!IsDay(period + "-01")) throw WireError.Invalid("period", "Use a month like 2026-01.");
        var first = Day(period + "-01");
        var days = Enumerable.Range(0, DateTime.DaysInMonth(first.Year, first.Month)).Select(first.AddDays).ToList();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var rows = new List<AttendanceSheetRow>();
        foreach (var e in t.Employees.Where(e => IsDay(e.JoiningDate) && Day(e.JoiningDate) <= days[^1] && (e.ExitDate is null || Day(e.ExitDate) >= first)))
        {
            var row = new AttendanceSheetRow { EmployeeId = e.Id, EmployeeName = e.Name };
            foreach (var d in days)
            {
                var date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var marked = t.Attendance.FirstOrDefault(a => a.EmployeeId == e.Id && a.Date == date);
                var employed = d >= Day(e.JoiningDate) && (e.ExitDate is null || d <= Day(e.ExitDate));
                var off = d.DayOfWeek == DayOfWeek.Friday;
                var code = !employed ? "-"
                    : marked is not null ? (Minutes(marked.ClockIn) > LateAfter ? "L" : "P")
                    : off ? "H"
                    : t.Leaves.Any(l => l.EmployeeId == e.Id && l.Covers(date)) ? "V"
                    : d < today ? "A" : "-";
                row.Days[date] = code;
                if (employed && !off) row.WorkingDays++;
                if (code is "P" or "L") row.PresentDays++;
                if (code == "L") row.LateCount++;
                if (code == "V") row.LeaveDays++;
                if (code == "A") row.AbsentDays++;
                if (marked?.ClockOut is { } outAt) row.OvertimeMinutes += Math.Max(0, Minutes(outAt) - Minutes(marked.ClockIn) - ShiftMinutes);
            }
            rows.Add(row);
        }
        return rows;
    }

    public static LeaveItem Item(ServerState s, Tenant t, LeaveRecord l) => new()
    {
        Id = l.Id, EmployeeName = t.Employees.FirstOrDefault(e => e.Id == l.EmployeeId)?.Name ?? "",
        LeaveTypeName = t.LeaveTypes.FirstOrDefault(x => x.Id == l.LeaveTypeId)?.Name ?? "", From = l.From, To = l.To, Days = l.Days,
        Reason = l.Reason, Status = l.Status, ReviewedByName = s.Users.FirstOrDefault(u => u.Id == l.ReviewedBy)?.Name,
    };
}

public sealed partial class ServerState
{
    /// <summary>A department, a designation, a leave type and two people.</summary>
    private void SeedHr(Tenant t)
    {
        var floor = new NamedRef { Id = NewId("dep"), Name = "Shop floor" };
        var cashier = new NamedRef { Id = NewId("des"), Name = "Cashier" };
        t.Departments.Add(floor);
        t.Designations.Add(cashier);
        t.LeaveTypes.Add(new LeaveTypeItem { Id = NewId("lt"), Name = "Casual leave", DaysPerYear = 10, Paid = true });
        foreach (var (first, last, phone, salary) in new[] { ("Karim", "Hossain", "01711000101", "18000.00"), ("Sumi", "Begum", "01711000102", "15000.00") })
            t.Employees.Add(new EmployeeItem
            {
                Id = NewId("emp"), Code = t.Number("EMP"), FirstName = first, LastName = last, Name = first + " " + last, Phone = phone,
                DepartmentId = floor.Id, DepartmentName = floor.Name, DesignationId = cashier.Id, DesignationName = cashier.Name,
                JoiningDate = "2025-01-01", BasicSalary = salary,
            });
    }
}

public static class HrRoutes
{
    private sealed record NameBody(string? Name);
    private sealed record LeaveTypeBody(string? Name, int? DaysPerYear, bool? Paid);
    private sealed record LeaveBody(string? EmployeeId, string? LeaveTypeId, string? From, string? To, string? Reason);
    private sealed record ReviewBody(string? Status, string? Note);
    private sealed record MarkBody(string? EmployeeId, string? Date, string? ClockIn, string? ClockOut, string? Note);

    private static readonly string[] AnyHr = ["hr.view", "hr.employees", "hr.attendance", "hr.leave", "hr.payroll"];

    private static EmployeeItem Employee(Tenant t, string id) =>
        t.Employees.FirstOrDefault(e => e.Id == id) ?? throw WireError.NotFound("Employee " + id);

    /// <summary>GET and POST of a list of named things (departments, designations); a name already there is given back.</summary>
    private static void MapNames(RouteGroupBuilder api, string path, string what, Func<Tenant, List<NamedRef>> list)
    {
        api.MapGet(path, (HttpContext h, ServerState s) => s.Run(h, null, c => { c.Need(AnyHr); return list(c.Tenant); }));
        api.MapPost(path, (HttpContext h, ServerState s, NameBody? body) => s.Run(h, "hr.employees", c =>
        {
            new Check().Need(body?.Name, "name", "Enter the " + what + " name.").ThrowIfAny();
            var name = body!.Name!.Trim();
            var all = list(c.Tenant);
            var made = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (made is null) all.Add(made = new NamedRef { Id = s.NewId(what[..3]), Name = name });
            return made;
        }));
    }

    public static void MapHr(this RouteGroupBuilder api)
    {
        api.MapGet("hr/employees", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            c.Need(AnyHr);
            string? q = Wire.Q(h, "q"), status = Wire.Q(h, "status");
            return c.Tenant.Employees.Where(e => (status is null || e.Status == status) && (Wire.Has(e.Name, q) || Wire.Has(e.Code, q) || Wire.Has(e.Phone, q)))
                .Select(e => Hr.Shown(e, c)).ToList();
        }));

        api.MapGet("hr/employees/{id}", (HttpContext h, ServerState s, string id) => s.Run(h, null, c =>
        {
            c.Need("hr.view", "hr.employees");
            return Hr.Shown(Employee(c.Tenant, id), c);
        }));

        api.MapPost("hr/employees", (HttpContext h, ServerState s, EmployeeItem? body) => s.Run(h, "hr.employees", c =>
        {
            var e = Hr.Accept(c.Tenant, c, body ?? new EmployeeItem(), null);
            e.Id = s.NewId("emp");
            e.Code = c.Tenant.Number("EMP");
            c.Tenant.Employees.Add(e);
            return Hr.Shown(e, c);
        }));

        // A full replace: what the body leaves out is cleared (pay is kept for callers without hr.payroll).
        api.MapPut("hr/employees/{id}", (HttpContext h, ServerState s, string id, EmployeeItem? body) => s.Run(h, "hr.employees", c =>
        {
            var t = c.Tenant;
            var was = Employee(t, id);
            var e = Hr.Accept(t, c, body ?? new EmployeeItem(), was);
            e.Id = was.Id;
            e.Code = was.Code;
            t.Employees[t.Employees.IndexOf(was)] = e;
            return Hr.Shown(e, c);
        }));

        MapNames(api, "hr/departments", "department", t => t.Departments);
        MapNames(api, "hr/designations", "designation", t => t.Designations);

        api.MapGet("hr/attendance/sheet", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            c.Need("hr.view", "hr.attendance", "hr.payroll");
            return Hr.Sheet(c.Tenant, Wire.Q(h, "period") ?? Wire.Today()[..7]);
        }));

        // One record per person and day: marking a day again replaces it.
        api.MapPost("hr/attendance/manual", (HttpContext h, ServerState s, MarkBody? body) => s.Run(h, "hr.attendance", c =>
        {
            var t = c.Tenant;
            new Check().Need(body?.EmployeeId, "employeeId", "Choose the employee.")
                .If(body?.EmployeeId is { } eid && t.Employees.All(e => e.Id != eid), "employeeId", "Unknown employee.")
                .If(!Hr.IsDay(body?.Date), "date", "Date: use YYYY-MM-DD.")
                .If(!Hr.IsTime(body?.ClockIn), "clockIn", "In: use HH:MM, e.g. 09:00.")
                .If(body?.ClockOut is { } o && (!Hr.IsTime(o) || string.CompareOrdinal(o, body.ClockIn) <= 0), "clockOut", "Out: use HH:MM, after the time in.")
                .ThrowIfAny();
            t.Attendance.RemoveAll(a => a.EmployeeId == body!.EmployeeId && a.Date == body.Date);
            var rec = new AttendanceRecord(s.NewId("att"), body!.EmployeeId!, body.Date!, body.ClockIn!, body.ClockOut, body.Note);
            t.Attendance.Add(rec);
            return new AttendanceItem { Id = rec.Id, EmployeeId = rec.EmployeeId, Date = rec.Date };
        }));

        api.MapGet("hr/leave-types", (HttpContext h, ServerState s) => s.Run(h, null, c => { c.Need(AnyHr); return c.Tenant.LeaveTypes; }));

        api.MapPost("hr/leave-types", (HttpContext h, ServerState s, LeaveTypeBody? body) => s.Run(h, "hr.leave", c =>
        {
            new Check().Need(body?.Name, "name", "Enter the name of the leave.")
                .If(body?.DaysPerYear is not (>= 0 and <= 366), "daysPerYear", "Days per year: a number from 0 to 366.").ThrowIfAny();
            var type = new LeaveTypeItem { Id = s.NewId("lt"), Name = body!.Name!.Trim(), DaysPerYear = body.DaysPerYear!.Value, Paid = body.Paid ?? true };
            c.Tenant.LeaveTypes.Add(type);
            return type;
        }));

        api.MapGet("hr/leaves", (HttpContext h, ServerState s) => s.Run(h, null, c =>
        {
            c.Need("hr.view", "hr.leave");
            var status = Wire.Q(h, "status");
            return c.Tenant.Leaves.Where(l => status is null || l.Status == status).Select(l => Hr.Item(s, c.Tenant, l)).ToList();
        }));

        api.MapPost("hr/leaves", (HttpContext h, ServerState s, LeaveBody? body) => s.Run(h, "hr.leave", c =>
        {
            var t = c.Tenant;
            var check = new Check().Need(body?.EmployeeId, "employeeId", "Choose the employee.")
                .If(body?.EmployeeId is { } eid && t.Employees.All(e => e.Id != eid), "employeeId", "Unknown employee.")
                .If(t.LeaveTypes.All(x => x.Id != body?.LeaveTypeId || !x.IsActive), "leaveTypeId", "Choose the type of leave.")
                .If(!Hr.IsDay(body?.From) || !Hr.IsDay(body?.To), "from", "Dates: use YYYY-MM-DD.");
            check.ThrowIfAny();
            check.If(string.CompareOrdinal(body!.To, body.From) < 0, "to", "The last day is before the first.")
                .If(t.Leaves.Any(l => l.EmployeeId == body.EmployeeId && l.Status != "rejected"
                    && string.CompareOrdinal(l.From, body.To) <= 0 && string.CompareOrdinal(body.From, l.To) <= 0), "from", "This person already has leave on some of these days.")
                .ThrowIfAny();
            var leave = new LeaveRecord
            {
                Id = s.NewId("lv"), EmployeeId = body.EmployeeId!, LeaveTypeId = body.LeaveTypeId!, From = body.From!, To = body.To!,
                Reason = string.IsNullOrWhiteSpace(body.Reason) ? null : body.Reason.Trim(),
            };
            t.Leaves.Add(leave);
            return Hr.Item(s, t, leave);
        }));

        api.MapPost("hr/leaves/{id}/review", (HttpContext h, ServerState s, string id, ReviewBody? body) => s.Run(h, "hr.leave", c =>
        {
            var leave = c.Tenant.Leaves.FirstOrDefault(l => l.Id == id) ?? throw WireError.NotFound("Leave " + id);
            new Check().If(body?.Status is not ("approved" or "rejected"), "status", "Approve or reject.").ThrowIfAny();
            if (leave.Status != "pending") throw WireError.Conflict("This leave was already " + leave.Status + ".");
            leave.Status = body!.Status!;
            leave.ReviewedBy = c.User.Id;
            leave.ReviewNote = body.Note;
            return Hr.Item(s, c.Tenant, leave);
        }));
    }
}
