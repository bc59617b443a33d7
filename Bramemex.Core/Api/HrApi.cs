/*
 * Maps the HR endpoints under hr/ to extension methods on ApiClient, alongside small lookup types
 * for departments, designations, pay components and leave types. Reads go through GetAsync, and
 * writes go through SendAsync with a body object. Every POST here passes a newly generated GUID
 * string as the last argument, while the employee save uses PUT without one. Ids placed in the
 * path go through Seg, but query values such as status and period are inserted as given.
 */
using System.Text.Json.Serialization;

namespace Bramemex.Core.Api;

/// <summary>A named department / designation option (id + display name).</summary>
public sealed class NamedRef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Returning Name lets list controls, or any string formatting that falls back on ToString,
    /// show the display name instead of the type name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>A payroll component on an employee: fixed amount, % of basic, or % of gross.</summary>
public sealed class PayComponentItem
{
    public string Name { get; set; } = "";
    /// <summary>"fixed" | "percent_basic" | "percent_gross".</summary>
    public string Type { get; set; } = "fixed";
    /// <summary>Amount (for fixed) or percentage.</summary>
    public string Value { get; set; } = "0";
}

/// <summary>A leave type the company defines (Annual, Sick, …).</summary>
public sealed class LeaveTypeItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int DaysPerYear { get; set; }
    /// <summary>
    /// Paid and IsActive start true, so an instance built without setting them counts as paid and
    /// active.
    /// </summary>
    public bool Paid { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public override string ToString() => Name;
}

/// <summary>HR — employees, departments, designations, attendance, leave types and leaves.</summary>
public static class HrApi
{
    /// <summary>
    /// Escapes an id so it stays one path segment; for example, an id a/b becomes a%2Fb instead of
    /// adding a path level.
    /// </summary>
    private static string Seg(string id) => Uri.EscapeDataString(id);

    // ── Employees ──
    public static Task<List<EmployeeItem>> EmployeesAsync(this ApiClient api, string? q, string? status, CancellationToken ct = default) =>
        api.GetAsync<List<EmployeeItem>>($"hr/employees?{(status is null ? "" : "status=" + status)}{(string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim()))}", ct);

    public static Task<EmployeeItem> EmployeeAsync(this ApiClient api, string id, CancellationToken ct = default) =>
        api.GetAsync<EmployeeItem>($"hr/employees/{Seg(id)}", ct);

    public static Task<EmployeeItem> CreateEmployeeAsync(this ApiClient api, object body, CancellationToken ct = default) =>
        api.SendAsync<EmployeeItem>(HttpMethod.Post, "hr/employees", body, true, ct, Guid.NewGuid().ToString());

    /// <summary>
    /// Uses PUT and passes no GUID, unlike CreateEmployeeAsync; the body is sent exactly as the
    /// caller built it.
    /// </summary>
    public static Task<EmployeeItem> SaveEmployeeAsync(this ApiClient api, string id, object body, CancellationToken ct = default) =>
        api.SendAsync<EmployeeItem>(HttpMethod.Put, $"hr/employees/{Seg(id)}", body, true, ct);

    // ── Shared lookups (departments / designations / leave types) ──
    public static Task<List<NamedRef>> DepartmentsAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<List<NamedRef>>("hr/departments", ct);

    public static Task<List<NamedRef>> DesignationsAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<List<NamedRef>>("hr/designations", ct);

    /// <summary>
    /// The name is wrapped in an object, so the body carries a single name property, and the
    /// created department comes back as a NamedRef with its id.
    /// </summary>
    public static Task<NamedRef> CreateDepartmentAsync(this ApiClient api, string name, CancellationToken ct = default) =>
        api.SendAsync<NamedRef>(HttpMethod.Post, "hr/departments", new { name }, true, ct, Guid.NewGuid().ToString());

    public static Task<NamedRef> CreateDesignationAsync(this ApiClient api, string name, CancellationToken ct = default) =>
        api.SendAsync<NamedRef>(HttpMethod.Post, "hr/designations", new { name }, true, ct, Guid.NewGuid().ToString());

    // ── Attendance ──
    public static Task<List<AttendanceSheetRow>> AttendanceSheetAsync(this ApiClient api, string period, CancellationToken ct = default) =>
        api.GetAsync<List<AttendanceSheetRow>>($"hr/attendance/sheet?period={period}", ct);

    /// <summary>
    /// The date and clock times travel as the caller's strings, with no parsing or formatting here,
    /// so the caller must supply them already formatted.
    /// </summary>
    public static Task<AttendanceItem> ManualAttendanceAsync(this ApiClient api, string employeeId, string date, string clockIn, string clockOut, string? note, CancellationToken ct = default) =>
        api.SendAsync<AttendanceItem>(HttpMethod.Post, "hr/attendance/manual", new { employeeId, date, clockIn, clockOut, note }, true, ct, Guid.NewGuid().ToString());

    // ── Leave types ──
    public static Task<LeaveTypeItem> CreateLeaveTypeAsync(this ApiClient api, string name, int daysPerYear, bool paid, CancellationToken ct = default) =>
        api.SendAsync<LeaveTypeItem>(HttpMethod.Post, "hr/leave-types", new { name, daysPerYear, paid }, true, ct, Guid.NewGuid().ToString());

    public static Task<List<LeaveTypeItem>> LeaveTypesAsync(this ApiClient api, CancellationToken ct = default) =>
        api.GetAsync<List<LeaveTypeItem>>("hr/leave-types", ct);

    // ── Leaves ──
    public static Task<List<LeaveItem>> LeavesAsync(this ApiClient api, string? status, CancellationToken ct = default) =>
        api.GetAsync<List<LeaveItem>>("hr/leaves" + (status is null ? "" : "?status=" + status), ct);

    /// <summary>
    /// The from and to dates are passed through unchanged as strings, and reason may be null.
    /// </summary>
    public static Task<LeaveItem> FileLeaveAsync(this ApiClient api, string employeeId, string leaveTypeId, string from, string to, string? reason, CancellationToken ct = default) =>
        api.SendAsync<LeaveItem>(HttpMethod.Post, "hr/leaves", new { employeeId, leaveTypeId, from, to, reason }, true, ct, Guid.NewGuid().ToString());

    /// <summary>
    /// Posts the decision to the leave's review path with a fresh GUID, so calling again for the
    /// same leave sends a different value.
    /// </summary>
    public static Task<LeaveItem> ReviewLeaveAsync(this ApiClient api, string id, string status, string? note, CancellationToken ct = default) =>
        api.SendAsync<LeaveItem>(HttpMethod.Post, $"hr/leaves/{Seg(id)}/review", new { status, note }, true, ct, Guid.NewGuid().ToString());

}
