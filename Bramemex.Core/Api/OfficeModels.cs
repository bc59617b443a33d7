using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>An employee record as the HR screens read and write it.</summary>
public sealed class EmployeeItem
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string? LastName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Nid { get; set; }
    public string? DepartmentId { get; set; }
    public string? DepartmentName { get; set; }
    public string? DesignationId { get; set; }
    public string? DesignationName { get; set; }
    /// <summary>"full_time", "part_time", …</summary>
    public string EmploymentType { get; set; } = "full_time";
    /// <summary>YYYY-MM-DD.</summary>
    public string? JoiningDate { get; set; }
    /// <summary>"active", "resigned", "terminated", …</summary>
    public string Status { get; set; } = "active";
    public string? ExitDate { get; set; }
    /// <summary>Decimal string; null when the caller may not see pay.</summary>
    public string? BasicSalary { get; set; }
    public string PayMethod { get; set; } = "cash";
    public string? PayAccount { get; set; }
    public string? Notes { get; set; }
    public string? UserId { get; set; }
    public string? PhotoUrl { get; set; }
    public string? BranchId { get; set; }
    public string? ManagerId { get; set; }
    public string? ShiftId { get; set; }
    public string? ProbationEnd { get; set; }
    public string? EmergencyContact { get; set; }
    public List<PayComponentItem>? Allowances { get; set; }
    public List<PayComponentItem>? Deductions { get; set; }
}

/// <summary>One employee's month on the attendance sheet.</summary>
public sealed class AttendanceSheetRow
{
    public string EmployeeId { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    /// <summary>Date (YYYY-MM-DD) → mark for that day.</summary>
    public Dictionary<string, string> Days { get; set; } = new();
    public int WorkingDays { get; set; }
    public int PresentDays { get; set; }
    public int AbsentDays { get; set; }
    public int LeaveDays { get; set; }
    public int LateCount { get; set; }
    public int OvertimeMinutes { get; set; }
}

/// <summary>An attendance record made by hand.</summary>
public sealed class AttendanceItem
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string Date { get; set; } = "";
}

public sealed class LeaveItem
{
    public string Id { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string LeaveTypeName { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Days { get; set; }
    public string? Reason { get; set; }
    /// <summary>pending | approved | rejected | cancelled.</summary>
    public string Status { get; set; } = "pending";
    public string? ReviewedByName { get; set; }
}

/// <summary>An account of the chart of accounts, with its balance.</summary>
public sealed class LedgerAccount
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>asset | liability | equity | income | expense.</summary>
    public string Type { get; set; } = "asset";
    public string? ParentId { get; set; }
    public bool IsGroup { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>"CASH", "BANK", "MFS_WALLET", … for accounts the system keeps.</summary>
    public string? SystemKey { get; set; }
    public string Balance { get; set; } = "0";
}

/// <summary>One entry in an account's ledger.</summary>
public sealed class AccountLedgerRow
{
    public string Date { get; set; } = "";
    public string? Number { get; set; }
    public string? ContactName { get; set; }
    public string? Memo { get; set; }
    public string Debit { get; set; } = "0";
    public string Credit { get; set; } = "0";
    public string Balance { get; set; } = "0";
}
