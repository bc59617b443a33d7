/*
 * Exercises the HR page's people, attendance and leave tabs through HrViewModel against a running
 * till. Tests seed or alter employees, attendance and leave records directly in the shop state
 * under its Gate lock. They open the page through OpenAsync, which signs the owner in only if
 * nobody is signed in and waits for the first load. Then they drive commands and compare both the
 * page and the stored records. Attendance dates are built relative to today: LastMonth, Weekday
 * and Day turn a month into working-day strings and zero-based sheet columns.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>HR: employees, attendance and leave (issue 16).</summary>
public class HrTests
{
    [AvaloniaFact]
    public async Task Employees_list_searches_and_shows_those_who_left()
    {
        await using var till = await Till.OpenAsync();
        // Marks the second seeded employee as resigned with an exit date before the page loads, so
        // the default list shows only the one still working.
        lock (till.State.Gate) (Sumi(till).Status, Sumi(till).ExitDate) = ("resigned", "2026-01-31");
        var hr = await OpenAsync(till);
        Assert.Equal(["Karim Hossain"], hr.People.Select(p => p.Name));

        // A search only the resigned employee matches empties the list while people who left are
        // hidden.
        hr.Search = "begum";
        await Till.Until(() => hr.People.Count == 0 && !hr.Loading);
        Assert.True(hr.IsEmpty);
        // Showing those who left brings that employee back.
        hr.ShowLeft = true;
        await Till.Until(() => hr.People.Count == 1 && !hr.Loading);
        // Renders the real view in a headless window so the check covers what the row displays,
        // not just the view model.
        var window = new Window { Content = new HrView { DataContext = hr } };
        window.Show();
        // Only text blocks visible on screen count: the name, a sub line joined with " · ", and
        // the status label.
        Assert.Equal(["Sumi Begum", "EMP-000002 · Cashier · Shop floor · 01711000102", "Resigned"],
            window.GetVisualDescendants().OfType<ListBoxItem>().Single(i => i.DataContext is EmployeeRow).GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task A_new_employee_is_added()
    {
        await using var till = await Till.OpenAsync();
        var hr = await OpenAsync(till);

        hr.NewEmployeeCommand.Execute(null);
        (hr.FirstName, hr.LastName, hr.Phone, hr.JoiningDate, hr.BasicSalary) = ("Rafiq", "Islam", "01711000103", "2026-02-01", "12,500");
        (hr.Department, hr.Designation, hr.EmploymentType) = (hr.Departments[0], hr.Designations[0], hr.EmploymentTypes[1]);
        // The salary typed with a thousands separator is stored as a plain two-decimal string, and
        // the second employment type is stored as part_time.
        await hr.SaveEmployeeCommand.ExecuteAsync(null);

        Assert.Contains(hr.People, p => p.Name == "Rafiq Islam");
        lock (till.State.Gate)
        {
            var e = till.State.Shop.Employees.Single(x => x.FirstName == "Rafiq");
            // The editor title carries the generated employee code, the third since two employees
            // are seeded.
            Assert.Equal(("Rafiq Islam · EMP-000003", "Shop floor", "Cashier", "part_time", "2026-02-01", "12500.00"),
                (hr.EditorTitle, e.DepartmentName, e.DesignationName, e.EmploymentType, e.JoiningDate, e.BasicSalary));
        }
    }

    [AvaloniaFact]
    public async Task An_edit_puts_back_every_field_it_loaded()
    {
        await using var till = await Till.OpenAsync();
        string was;
        lock (till.State.Gate)
        {
            // Fills every optional field, allowances and deductions included, so the round trip
            // below covers them all.
            var k = Karim(till);
            (k.Email, k.Nid, k.Notes, k.PayMethod, k.PayAccount, k.UserId, k.PhotoUrl) = ("karim@shop.test", "1990123", "Keys", "bank", "0123456", "usr_x", "p.jpg");
            (k.BranchId, k.ManagerId, k.ShiftId, k.ProbationEnd, k.EmergencyContact) = ("br_x", "emp_x", "sh_x", "2025-06-30", "Wife 017");
            (k.Allowances, k.Deductions) = ([new() { Name = "House", Type = "percent_basic", Value = "40" }], [new() { Name = "Loan", Value = "500" }]);
            // JSON snapshot of the record before the edit.
            was = JsonSerializer.Serialize(k);
        }
        var hr = await OpenAsync(till);
        hr.SelectedPerson = hr.People.Single(p => p.Name == "Karim Hossain");
        await Till.Until(() => hr.EditorOpen);
        // The editor loads stored values: salary shown without decimals, pay method by its label.
        Assert.Equal(("karim@shop.test", "Shop floor", "18000", "Bank"), (hr.Email, hr.Department?.Name, hr.BasicSalary, hr.PayMethod.Label));

        hr.Phone = "01999000000";
        await hr.SaveEmployeeCommand.ExecuteAsync(null);

        Assert.Null(hr.EditorError);
        Assert.Contains(hr.People, p => p.Sub.EndsWith("01999000000"));
        lock (till.State.Gate)
        {
            var k = Karim(till);
            Assert.Equal("01999000000", k.Phone);
            // Putting the phone back and comparing JSON proves the save changed only the phone and
            // kept every other loaded field.
            k.Phone = "01711000101";
            Assert.Equal(was, JsonSerializer.Serialize(k));
        }
    }

    [AvaloniaFact]
    public async Task When_departments_fail_to_load_an_edit_keeps_them()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // Stopping the server before the page opens makes the first load fail, so the department
        // and designation lists stay empty.
        await till.Server.StopAsync();
        var hr = till.Open<HrViewModel>("hr");
        // Waits until loading stops with an error message.
        await Till.Until(() => !hr.Loading && hr.Message != null);
        // A new server on the same scheme, host and port, over the same state, lets the page reach
        // the API again.
        var back = StandIn.Create(new Uri(till.App.Settings.ApiUrl).GetLeftPart(UriPartial.Authority), state: till.State);
        await back.StartAsync();
        try
        {
            // Refreshing loads the people, but the lookups loaded earlier are what this test
            // leaves missing.
            await hr.RefreshCommand.ExecuteAsync(null);
            hr.SelectedPerson = hr.People.Single(p => p.Name == "Karim Hossain");
            await Till.Until(() => hr.EditorOpen);
            hr.Phone = "01999000000";
            await hr.SaveEmployeeCommand.ExecuteAsync(null);

            Assert.Null(hr.EditorError);
            // Saving without the lookup lists must keep the stored department and designation
            // names.
            lock (till.State.Gate) Assert.Equal(("01999000000", "Shop floor", "Cashier"), (Karim(till).Phone, Karim(till).DepartmentName, Karim(till).DesignationName));
        }
        finally { await back.StopAsync(); await back.DisposeAsync(); }
    }

    [AvaloniaFact]
    public async Task A_department_and_a_designation_are_added_inline()
    {
        await using var till = await Till.OpenAsync();
        var hr = await OpenAsync(till);
        hr.NewEmployeeCommand.Execute(null);

        // Adding a department or designation from the editor stores it, selects it and clears the
        // typed name.
        hr.NewDepartment = "Warehouse";
        await hr.AddDepartmentCommand.ExecuteAsync(null);
        hr.NewDesignation = "Packer";
        await hr.AddDesignationCommand.ExecuteAsync(null);

        Assert.Equal(("Warehouse", "Packer", null), (hr.Department?.Name, hr.Designation?.Name, hr.NewDepartment));
        // The selected items carry the ids the store assigned.
        lock (till.State.Gate)
            Assert.Equal((hr.Department!.Id, hr.Designation!.Id), (till.State.Shop.Departments.Single(d => d.Name == "Warehouse").Id, till.State.Shop.Designations.Single(d => d.Name == "Packer").Id));
    }

    [AvaloniaFact]
    public async Task The_attendance_sheet_steps_back_and_forward_a_month()
    {
        await using var till = await Till.OpenAsync();
        // All dates come from last month, so they are in the past whatever today is.
        var month = LastMonth;
        // The first and second non-Friday days of that month.
        var (worked, away) = (Weekday(month, 0), Weekday(month, 1));
        // A full attendance day on the first and an approved one-day leave on the second.
        lock (till.State.Gate) { till.State.Shop.Attendance.Add(new("att_x", Karim(till).Id, worked, "09:00", "18:00", null)); Leave(till, Karim(till), away, "approved"); }
        var hr = await OpenAsync(till, HrViewModel.AttendanceTab);
        // The month the sheet opened on.
        var now = hr.MonthText;

        await hr.PreviousMonthCommand.ExecuteAsync(null);
        Assert.Equal(LastMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture), hr.MonthText);
        // One sheet column per day of that month.
        Assert.Equal(DateTime.DaysInMonth(month.Year, month.Month), hr.SheetDays.Count);
        var karim = hr.Sheet.Single(l => l.Name == "Karim Hossain");
        // Day turns each date into its zero-based column: present shows P, approved leave V.
        Assert.Equal(("P", "V"), (karim.Days[Day(worked)].Code, karim.Days[Day(away)].Code));
        // Present is shown with a slash after the count; only the count before it is checked.
        Assert.Equal(("1", "1"), (karim.Present.Split('/')[0], karim.Leave));

        await hr.NextMonthCommand.ExecuteAsync(null);
        // From last month, two steps forward must land back on the opening month, so the second
        // step does not go past it.
        await hr.NextMonthCommand.ExecuteAsync(null);
        Assert.Equal(now, hr.MonthText);
    }

    [AvaloniaFact]
    public async Task A_day_is_marked_by_hand_and_shows_on_the_sheet()
    {
        await using var till = await Till.OpenAsync();
        var month = LastMonth;
        var hr = await OpenAsync(till, HrViewModel.AttendanceTab);

        hr.MarkEmployee = hr.ActiveEmployees.Single(e => e.FirstName == "Sumi");
        (hr.MarkDate, hr.MarkIn, hr.MarkOut, hr.MarkNote) = (Weekday(month, 2), "09:40", "19:30", "Forgot to clock in");
        // Marks in at 09:40 and out at 19:30 with a note.
        await hr.MarkAttendanceCommand.ExecuteAsync(null);

        Assert.Null(hr.MarkError);
        // Exactly one record, equal field for field; its id is whatever the store assigned.
        lock (till.State.Gate)
            Assert.Equal(new AttendanceRecord(till.State.Shop.Attendance[0].Id, Sumi(till).Id, Weekday(month, 2), "09:40", "19:30", "Forgot to clock in"), Assert.Single(till.State.Shop.Attendance));
        var sumi = hr.Sheet.Single(l => l.Name == "Sumi Begum");
        // After marking, the sheet shows the marked date's month.
        Assert.Equal(LastMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture), hr.MonthText);
        // That day shows L, with one late day and 0.8 hours of overtime.
        Assert.Equal(("L", "1", "0.8 h"), (sumi.Days[Day(Weekday(month, 2))].Code, sumi.Late, sumi.Overtime));
    }

    [AvaloniaFact]
    public async Task The_leave_list_shows_those_waiting_or_all()
    {
        await using var till = await Till.OpenAsync();
        // One approved and one pending leave.
        lock (till.State.Gate) { Leave(till, Karim(till), "2026-03-01", "approved"); Leave(till, Sumi(till), "2026-03-05", "pending"); }
        var hr = await OpenAsync(till, HrViewModel.LeaveTab);
        // The default filter lists only pending leave, shown as Waiting.
        Assert.Equal(("Sumi Begum · Casual leave", "Waiting"), (hr.Leaves[0].Title, hr.Leaves[0].StatusText));

        // "All" adds the approved leave, listed after the waiting one.
        hr.LeaveFilter = "All";
        await Till.Until(() => hr.Leaves.Count == 2);
        Assert.Equal(["Waiting", "Approved"], hr.Leaves.Select(l => l.StatusText));
    }

    [AvaloniaFact]
    public async Task Leave_is_approved_or_rejected_with_a_note()
    {
        await using var till = await Till.OpenAsync();
        lock (till.State.Gate) { Leave(till, Karim(till), "2026-03-01", "pending"); Leave(till, Sumi(till), "2026-03-05", "pending"); }
        var hr = await OpenAsync(till, HrViewModel.LeaveTab);

        // Selecting a leave shows the review panel.
        hr.SelectedLeave = hr.Leaves.Single(l => l.Title.StartsWith("Karim"));
        Assert.True(hr.ShowReview);
        hr.ReviewNote = "Enjoy";
        // Approving drops it from the waiting list, leaving exactly one, which the next Single
        // relies on.
        await hr.ApproveLeaveCommand.ExecuteAsync(null);
        hr.SelectedLeave = hr.Leaves.Single();
        hr.ReviewNote = "Stock count that week";
        await hr.RejectLeaveCommand.ExecuteAsync(null);

        Assert.Null(hr.LeaveError);
        // Both reviewed, so nothing is left waiting.
        Assert.Empty(hr.Leaves);
        // Each review stores the status, the note and the signed-in owner as reviewer.
        lock (till.State.Gate)
            Assert.Equal([("approved", "Enjoy", till.State.Owner.Id), ("rejected", "Stock count that week", till.State.Owner.Id)],
                till.State.Shop.Leaves.Select(l => (l.Status, l.ReviewNote, l.ReviewedBy)));
    }

    [AvaloniaFact]
    public async Task A_leave_type_is_added()
    {
        await using var till = await Till.OpenAsync();
        var hr = await OpenAsync(till, HrViewModel.LeaveTab);

        (hr.NewLeaveType, hr.NewLeaveDays, hr.NewLeavePaid) = ("Sick leave", "14", false);
        // Days per year is typed as text and stored as the number 14; the new type becomes
        // selected and the form clears.
        await hr.AddLeaveTypeCommand.ExecuteAsync(null);

        Assert.Equal(("Sick leave", null, null), (hr.LeaveType?.Name, hr.NewLeaveType, hr.LeaveError));
        lock (till.State.Gate) Assert.Equal((hr.LeaveType!.Id, 14, false), till.State.Shop.LeaveTypes.Where(x => x.Name == "Sick leave").Select(t => (t.Id, t.DaysPerYear, t.Paid)).Single());
    }

    [AvaloniaFact]
    public async Task A_leave_is_filed()
    {
        await using var till = await Till.OpenAsync();
        var hr = await OpenAsync(till, HrViewModel.LeaveTab);

        hr.LeaveEmployee = hr.ActiveEmployees.Single(e => e.FirstName == "Sumi");
        (hr.LeaveFrom, hr.LeaveTo, hr.LeaveReason) = ("2026-04-12", "2026-04-14", "Sister's wedding");
        // With no type chosen, the first leave type is used.
        await hr.FileLeaveCommand.ExecuteAsync(null);

        Assert.Null(hr.LeaveError);
        // Both ends of the span count, so three calendar days show as 3 days.
        Assert.Equal(("Sumi Begum · Casual leave", "2026-04-12 → 2026-04-14 · 3 days · Sister's wedding"), (hr.Leaves.Single().Title, hr.Leaves[0].Sub));
        // Filed leave is stored as pending.
        lock (till.State.Gate)
            Assert.Equal((Sumi(till).Id, till.State.Shop.LeaveTypes[0].Id, "pending", "Sister's wedding"), till.State.Shop.Leaves.Select(l => (l.EmployeeId, l.LeaveTypeId, l.Status, l.Reason)).Single());
    }

    [AvaloniaFact]
    public async Task Staff_who_may_only_edit_people_neither_see_nor_wipe_pay()
    {
        await using var till = await Till.OpenAsync();
        // Cashier permissions plus hr.employees: people may be edited but pay is not granted.
        till.State.SetPermissions("shop", till.State.Both.Id, [.. ServerState.CashierPermissions, "hr.employees"]);
        // A stored pay account, so a save that wrote back the hidden empty fields would wipe it.
        lock (till.State.Gate) Karim(till).PayAccount = "0123456";
        await till.SignInAsync("both@example.test", "both123", "shop");
        var hr = await OpenAsync(till);
        // Only the people tab is offered.
        Assert.Equal([HrViewModel.PeopleTab], hr.Sections);

        hr.SelectedPerson = hr.People.Single(p => p.Name == "Karim Hossain");
        await Till.Until(() => hr.EditorOpen);
        // Pay fields are hidden and left empty in the editor.
        Assert.Equal((false, null, null), (hr.CanSeePay, hr.BasicSalary, hr.PayAccount));
        hr.Notes = "Opens the shop";
        await hr.SaveEmployeeCommand.ExecuteAsync(null);

        Assert.Null(hr.EditorError);
        // Salary and account stay as stored after the save.
        lock (till.State.Gate) Assert.Equal(("Opens the shop", "18000.00", "0123456"), (Karim(till).Notes, Karim(till).BasicSalary, Karim(till).PayAccount));
    }

    [AvaloniaFact]
    public async Task Leave_refuses_overlapping_days_and_a_second_review()
    {
        await using var till = await Till.OpenAsync();
        // An approved one-day leave inside the range about to be filed, and a pending leave for
        // the other employee.
        lock (till.State.Gate) { Leave(till, Sumi(till), "2026-04-13", "approved"); Leave(till, Karim(till), "2026-04-20", "pending"); }
        var hr = await OpenAsync(till, HrViewModel.LeaveTab);

        hr.LeaveEmployee = hr.ActiveEmployees.Single(e => e.FirstName == "Sumi");
        (hr.LeaveFrom, hr.LeaveTo) = ("2026-04-12", "2026-04-14");
        // The overlap with the approved day is refused.
        await hr.FileLeaveCommand.ExecuteAsync(null);
        Assert.Equal("This person already has leave on some of these days.", hr.LeaveError);

        // The pending leave is the only one listed.
        hr.SelectedLeave = hr.Leaves.Single();
        // Rejected in the store behind the page, which still shows it as waiting.
        lock (till.State.Gate) till.State.Shop.Leaves[1].Status = "rejected";
        // Approving now fails, naming the status it already has.
        await hr.ApproveLeaveCommand.ExecuteAsync(null);
        Assert.Equal("This leave was already rejected.", hr.LeaveError);
        // Neither leave's status changed.
        lock (till.State.Gate) Assert.Equal(["approved", "rejected"], till.State.Shop.Leaves.Select(l => l.Status));
    }

    /// <summary>Signs the owner in unless someone is, and opens HR on <paramref name="tab"/>.</summary>
    private static async Task<HrViewModel> OpenAsync(Till till, string tab = HrViewModel.PeopleTab)
    {
        if (till.Shell.Page is LoginViewModel) await till.SignInOwnerAsync();
        var hr = till.Open<HrViewModel>("hr");
        // Every test needs the people list, so the first load is awaited here.
        await Till.Until(() => hr.People.Count > 0 && !hr.Loading);
        // Other tabs load on switching, so this waits again.
        if (tab != HrViewModel.PeopleTab) { hr.Section = tab; await Till.Until(() => !hr.Loading); }
        return hr;
    }

    /// <summary>
    /// Both helpers read the shop state and are called inside the Gate lock; Single throws unless
    /// exactly one employee has that first name.
    /// </summary>
    private static EmployeeItem Karim(Till till) => till.State.Shop.Employees.Single(e => e.FirstName == "Karim");
    private static EmployeeItem Sumi(Till till) => till.State.Shop.Employees.Single(e => e.FirstName == "Sumi");

    /// <summary>
    /// Adds a single-day leave of the first leave type with a fresh id prefixed lv; called inside
    /// the Gate lock.
    /// </summary>
    private static void Leave(Till till, EmployeeItem e, string day, string status) => till.State.Shop.Leaves.Add(new LeaveRecord
        { Id = till.State.NewId("lv"), EmployeeId = e.Id, LeaveTypeId = till.State.Shop.LeaveTypes[0].Id, From = day, To = day, Status = status });

    /// <summary>
    /// First day of the previous month; AddMonths rolls January back to December of the year
    /// before.
    /// </summary>
    private static DateTime LastMonth => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);

    /// <summary>The n-th day of the month that is not the Friday off, as yyyy-MM-dd.</summary>
    private static string Weekday(DateTime month, int n) => Enumerable.Range(0, 28).Select(i => month.AddDays(i))
        .Where(d => d.DayOfWeek != DayOfWeek.Friday).ElementAt(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the day part after yyyy-MM- and makes it zero-based: day 07 gives column 6 in the
    /// sheet's Days list.
    /// </summary>
    private static int Day(string date) => int.Parse(date[8..], CultureInfo.InvariantCulture) - 1;
}
