/*
 * Backs a role-gated HR screen with three tabs: an employee list and editor, a monthly attendance
 * sheet with a manual day-entry form, and a leave list with review and filing forms. ReloadAsync
 * is the single loader; it branches on Section and is rerun by tab, filter, search and month
 * changes and after every successful write. A shared generation counter _gen orders the
 * overlapping async work: reloads, opening a person, starting a new one and saving each bump it,
 * and a load writes its results only if the counter has not moved since it began. Busy gates the
 * five write commands, and every error is turned into text by Problem.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Money;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels
{
    /// <summary>
    /// HRM: the people who work here and the days they did. A list of rows
    /// from the server, a second pane that draws itself only when someone is
    /// there, and Busy so a slow save cannot be pressed twice.
    /// </summary>
    public sealed partial class HrViewModel : ViewModelBase
    {
        // ── what is on screen ──────────────────────────────────────────────

        public const string PeopleTab = "Employees";
        public const string AttendanceTab = "Attendance";
        public const string LeaveTab = "Leave";

        private readonly AppServices _app;
        private readonly MainWindowViewModel _shell;
        /// <summary>
        /// Permission profile that every Can check reads; it is fixed for the life of this screen.
        /// </summary>
        private readonly TillProfile _access;

        /// <summary>
        /// Pending search debounce; each keystroke cancels the previous one and replaces it.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        public HrViewModel(AppServices app, MainWindowViewModel shell, TillProfile access)
        {
            _app = app;
            _shell = shell;
            _access = access;

            // Each tab is added for hr.view or its own permission, and attendance is also offered
            // to hr.payroll. A profile holding only hr.leave gets Sections = ["Leave"] and starts
            // on that tab.
            var tabs = new List<string>();
            if (Can("hr.view") || Can("hr.employees")) tabs.Add(PeopleTab);
            if (Can("hr.view") || Can("hr.attendance") || Can("hr.payroll")) tabs.Add(AttendanceTab);
            if (Can("hr.view") || Can("hr.leave")) tabs.Add(LeaveTab);
            Sections = tabs;
            // With no tab allowed, Section still falls back to the employee tab even though
            // Sections is empty.
            _section = tabs.FirstOrDefault() ?? PeopleTab;

            // _month always holds the first day of a month; NextMonth compares that form against
            // today.
            _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The backing fields are set directly, so no change handlers run during construction.
            _employmentType = EmploymentTypes[0];
            _status = Statuses[0];
            _payMethod = PayMethods[0];
        }

        /// <summary>Its own test: the HR module together with any of its
        /// permissions.</summary>
        public static bool Offered(TillProfile p) =>
            p.Offers("hrm", "hr.view", "hr.employees", "hr.attendance", "hr.leave", "hr.payroll");

        private bool Can(string p) => _access.Can(p);

        /// <summary>The tabs this person is allowed, in order. More than one
        /// shows a tab strip; a tab whose every call would come back 403 is
        /// not drawn.</summary>
        public IReadOnlyList<string> Sections { get; }

        /// <summary>
        /// The visible tab name, compared against the three constants; each change runs
        /// OnSectionChanged.
        /// </summary>
        [ObservableProperty] private string _section;

        public bool ShowSections => Sections.Count > 1;
        public bool OnPeople => Section == PeopleTab;
        public bool OnAttendance => Section == AttendanceTab;
        public bool OnLeave => Section == LeaveTab;

        // What this screen may do: these only switch controls off so no one
        // sees a button that can do nothing.
        public bool CanEditPeople => Can("hr.employees");
        /// <summary>
        /// Also decides whether Body writes the typed salary and pay account or only carries back
        /// the stored ones.
        /// </summary>
        public bool CanSeePay => Can("hr.payroll");
        public bool CanMarkAttendance => Can("hr.attendance");
        public bool CanReviewLeave => Can("hr.leave");

        /// <summary>
        /// Code is what goes to the server and the label is what is shown; Show falls back to the
        /// first entry when a stored code is not in the list.
        /// </summary>
        public IReadOnlyList<CodeChoice> EmploymentTypes { get; } = new[]
        {
            new CodeChoice("full_time", "Full time"),
            new CodeChoice("part_time", "Part time"),
            new CodeChoice("contract", "Contract"),
        };

        /// <summary>
        /// The first entry is the default, and any code other than active makes Leaving true.
        /// </summary>
        public IReadOnlyList<CodeChoice> Statuses { get; } = new[]
        {
            new CodeChoice("active", "Working"),
            new CodeChoice("resigned", "Resigned"),
            new CodeChoice("terminated", "Let go"),
        };

        public IReadOnlyList<CodeChoice> PayMethods { get; } = new[]
        {
            new CodeChoice("cash", "Cash"),
            new CodeChoice("bank", "Bank"),
            new CodeChoice("mfs", "bKash / Nagad"),
        };

        /// <summary>
        /// "Waiting" asks the server for pending leave only, and "All" sends no status filter.
        /// </summary>
        public IReadOnlyList<string> LeaveFilters { get; } = new[] { "Waiting", "All" };

        /// <summary>
        /// Drives the leaving-date check in ValidateEmployee and the exitDate sent by Body;
        /// OnStatusChanged raises its change.
        /// </summary>
        public bool Leaving => Status.Code != "active";

        /// <summary>
        /// Employee tab: only while the editor is open. Attendance tab: only for people who may
        /// mark days. Leave tab: always. Raised from OnSectionChanged and OnEditorOpenChanged.
        /// </summary>
        public bool ShowSide => (OnPeople && EditorOpen) || (OnAttendance && CanMarkAttendance) || OnLeave;

        /// <summary>
        /// ISO text with invariant culture, so an ordinal string comparison against another
        /// yyyy-MM-dd value orders the same way as the dates do.
        /// </summary>
        private static string Today =>
            DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // ── People ─────────────────────────────────────────────────────────

        public ObservableCollection<EmployeeRow> People { get; } = new();

        /// <summary>
        /// Filled once by LoadAsync in name order; entries added in the editor are appended at the
        /// end without re-sorting.
        /// </summary>
        public ObservableCollection<NamedRef> Departments { get; } = new();
        public ObservableCollection<NamedRef> Designations { get; } = new();

        [ObservableProperty] private string? _search;
        /// <summary>
        /// False asks the server only for active people; true passes no status filter.
        /// </summary>
        [ObservableProperty] private bool _showLeft;
        [ObservableProperty] private bool _loading;
        [ObservableProperty] private string? _message;
        [ObservableProperty] private bool _messageIsError;

        /// <summary>
        /// Each change makes those five commands re-query CanRun, so they are disabled while any
        /// one of them is running.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveEmployeeCommand), nameof(MarkAttendanceCommand),
            nameof(ApproveLeaveCommand), nameof(RejectLeaveCommand), nameof(FileLeaveCommand))]
        private bool _busy;

        /// <summary>
        /// The task is dropped here; ReloadAsync catches its own errors.
        /// </summary>
        partial void OnShowLeftChanged(bool value) => ReloadAsync();

        /// <summary>
        /// Picking a row opens that person; going back to null opens nothing.
        /// </summary>
        [ObservableProperty] private EmployeeRow? _selectedPerson;
        [ObservableProperty] private bool _editorOpen;
        [ObservableProperty] private bool _isNew;
        [ObservableProperty] private string _editorTitle = "";
        [ObservableProperty] private string _firstName = "";
        [ObservableProperty] private string? _lastName;
        [ObservableProperty] private string? _phone;
        [ObservableProperty] private string? _email;
        [ObservableProperty] private string? _nid;
        [ObservableProperty] private NamedRef? _department;
        [ObservableProperty] private NamedRef? _designation;
        [ObservableProperty] private CodeChoice _employmentType;
        [ObservableProperty] private string _joiningDate = "";
        [ObservableProperty] private CodeChoice _status;
        [ObservableProperty] private string? _exitDate;
        [ObservableProperty] private string? _basicSalary;
        [ObservableProperty] private CodeChoice _payMethod;
        [ObservableProperty] private string? _payAccount;
        [ObservableProperty] private string? _notes;

        // "Add another" inside the editor: the person being set up is not
        // abandoned to go away and come back.
        [ObservableProperty] private string? _newDepartment;
        [ObservableProperty] private string? _newDesignation;
        [ObservableProperty] private string? _editorError;

        partial void OnSelectedPersonChanged(EmployeeRow? value)
        {
            // Fire-and-forget; OpenAsync checks the generation before it fills the form.
            if (value != null) _ = OpenAsync(value.Item.Id);
        }

        partial void OnEditorOpenChanged(bool value) => OnPropertyChanged(nameof(ShowSide));

        partial void OnStatusChanged(CodeChoice value) => OnPropertyChanged(nameof(Leaving));

        /// <summary>
        /// Nothing raises this automatically when Loading or People changes, so it is raised by
        /// hand at the end of a reload, on a tab change, and where Loading is ended early.
        /// </summary>
        public bool IsEmpty => !Loading && OnPeople && People.Count == 0;

        partial void OnSectionChanged(string value)
        {
            OnPropertyChanged(nameof(OnPeople));
            OnPropertyChanged(nameof(OnAttendance));
            OnPropertyChanged(nameof(OnLeave));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ShowSide));
            // Closing the editor on a tab switch keeps a half-edited person off the other tabs.
            EditorOpen = false;
            _ = ReloadAsync();
        }

        partial void OnSearchChanged(string? value)
        {
            // Debounce: typing two letters inside 300 ms cancels the first delay, so only the last
            // keystroke reloads.
            _searchCts?.Cancel();
            var cts = _searchCts = new CancellationTokenSource();
            _ = Task.Delay(300, cts.Token).ContinueWith(t =>
            {
                // The continuation runs on a pool thread; the reload is posted to the UI thread
                // because it changes bound collections.
                if (!t.IsCanceled) Dispatcher.UIThread.Post(() => _ = ReloadAsync());
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Initial load: the form dates start as today, the name lists are fetched, then the
        /// current tab loads.
        /// </summary>
        public async Task LoadAsync()
        {
            MarkDate = Today;
            LeaveFrom = Today;
            LeaveTo = Today;
            Exception? failed = null;
            try
            {
                var deps = HrApi.DepartmentsAsync(_app.Api);
                var desig = HrApi.DesignationsAsync(_app.Api);
                // Both lists load in parallel. If either request fails, the await throws before
                // anything is added, so both pickers stay empty.
                await Task.WhenAll(deps, desig);
                foreach (var d in deps.Result.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) Departments.Add(d);
                foreach (var d in desig.Result.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) Designations.Add(d);
            }
            catch (Exception e) { failed = e; _namesFailed = true; }
            await ReloadAsync();
            // Shown after the reload, which clears Message as it starts.
            if (failed != null) Fail(failed);
        }

        /// <summary>
        /// True when the departments and job titles failed to load: the pickers then cannot show a
        /// person's own, so saving sends back the stored ids rather than clearing them.
        /// </summary>
        private bool _namesFailed;

        /// <summary>
        /// Generation counter: any bump makes every load still in flight discard its results.
        /// </summary>
        private int _gen;

        private async Task ReloadAsync()
        {
            var gen = ++_gen;
            // Loading is turned on for every tab, but IsEmpty only ever reports true on the
            // employee tab.
            Loading = true;
            Message = null;
            try
            {
                switch (Section)
                {
                    // The sheet and leave loaders check the generation themselves; returning from
                    // inside the try still runs the finally below.
                    case AttendanceTab: await LoadSheetAsync(gen); return;
                    case LeaveTab: await LoadLeavesAsync(gen); return;
                }
                var rows = await HrApi.EmployeesAsync(
                    _app.Api, Search, ShowLeft ? null : "active");
                // A newer reload, open, new form or save has started since this one, so its rows
                // are stale.
                if (gen != _gen) return;
                People.Clear();
                foreach (var e in rows.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
                    People.Add(new EmployeeRow(e));
            }
            catch (Exception e) { if (gen == _gen) Fail(e); }
            finally { if (gen == _gen) { Loading = false; OnPropertyChanged(nameof(IsEmpty)); } }
        }

        [RelayCommand]
        private Task RefreshAsync() => ReloadAsync();

        // ── Open one person ────────────────────────────────────────────────

        private EmployeeItem? _editing;

        private async Task OpenAsync(string id)
        {
            // Opening a person also bumps the generation, which makes any list reload still in
            // flight discard its rows; that reload then no longer ends Loading, so it is ended here.
            var gen = ++_gen;
            Loading = false;
            OnPropertyChanged(nameof(IsEmpty));
            try
            {
                var e = await HrApi.EmployeeAsync(_app.Api, id);
                if (gen == _gen) Show(e);
            }
            catch (Exception e) { if (gen == _gen) Fail(e); }
        }

        /// <summary>
        /// Copies a server record into the editor fields; it is also used after a save, so the form
        /// then holds the server's version.
        /// </summary>
        private void Show(EmployeeItem e)
        {
            _editing = e;
            IsNew = false;
            EditorTitle = $"{e.Name} · {e.Code}";
            FirstName = e.FirstName;
            LastName = e.LastName;
            Phone = e.Phone;
            Email = e.Email;
            Nid = e.Nid;
            // Null when the id is not among the loaded departments, for example if they failed to
            // load (Body then sends back the stored ids).
            Department = Departments.FirstOrDefault(d => d.Id == e.DepartmentId);
            Designation = Designations.FirstOrDefault(d => d.Id == e.DesignationId);
            EmploymentType = EmploymentTypes.FirstOrDefault(t => t.Code == e.EmploymentType) ?? EmploymentTypes[0];
            JoiningDate = e.JoiningDate;
            Status = Statuses.FirstOrDefault(s => s.Code == e.Status) ?? Statuses[0];
            ExitDate = e.ExitDate;
            // The stored salary is reformatted with at most two decimals and no group separators,
            // so a value that parses to 25000.50 shows as 25000.5.
            BasicSalary = e.BasicSalary == null ? null : Dec.Parse(e.BasicSalary).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            PayMethod = PayMethods.FirstOrDefault(m => m.Code == e.PayMethod) ?? PayMethods[0];
            PayAccount = e.PayAccount;
            Notes = e.Notes;
            NewDepartment = null;
            NewDesignation = null;
            EditorError = null;
            EditorOpen = true;
        }

        [RelayCommand]
        private void NewEmployee()
        {
            // The button is already hidden without hr.employees; this also stops the command from
            // running.
            if (!CanEditPeople) return;
            // Bumped so that an open still in flight for a previously clicked person cannot
            // replace this blank form when it answers; a list reload it cuts off no longer ends
            // Loading, so it is ended here.
            _gen++;
            Loading = false;
            OnPropertyChanged(nameof(IsEmpty));
            _editing = null;
            // Clears the list highlight; OnSelectedPersonChanged ignores null, so no open starts.
            SelectedPerson = null;
            IsNew = true;
            EditorTitle = "Add an employee";
            FirstName = "";
            LastName = null;
            Phone = null;
            Email = null;
            Nid = null;
            Department = null;
            Designation = null;
            EmploymentType = EmploymentTypes[0];
            JoiningDate = Today;
            Status = Statuses[0];
            ExitDate = null;
            // Empty text for payroll users to type into; null otherwise, and Body ignores it for
            // anyone else.
            BasicSalary = CanSeePay ? "" : null;
            PayMethod = PayMethods[0];
            PayAccount = null;
            Notes = null;
            EditorError = null;
            EditorOpen = true;
        }

        [RelayCommand]
        private void CloseEditor()
        {
            EditorOpen = false;
            // With the selection cleared, clicking the same row again counts as a change and
            // reopens it.
            SelectedPerson = null;
        }

        [RelayCommand]
        private async Task AddDepartmentAsync()
        {
            // Blank or whitespace-only input does nothing.
            var name = (NewDepartment ?? "").Trim();
            if (name.Length == 0) return;
            try
            {
                // A name already in the list is reused without a server call, ignoring case:
                // typing "sales" when "Sales" exists just selects it.
                var made = Departments.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase))
                    ?? await HrApi.CreateDepartmentAsync(_app.Api, name);
                // Keeps a reused entry from being added a second time.
                if (!Departments.Contains(made)) Departments.Add(made);
                Department = made;
                NewDepartment = null;
            }
            catch (Exception e) { EditorError = Problem(e, "add departments"); }
        }

        [RelayCommand]
        private async Task AddDesignationAsync()
        {
            var name = (NewDesignation ?? "").Trim();
            if (name.Length == 0) return;
            try
            {
                var made = Designations.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase))
                    ?? await HrApi.CreateDesignationAsync(_app.Api, name);
                if (!Designations.Contains(made)) Designations.Add(made);
                Designation = made;
                NewDesignation = null;
            }
            catch (Exception e) { EditorError = Problem(e, "add job titles"); }
        }

        // ── Checking ───────────────────────────────────────────────────────

        private static bool IsDate(string? s) => DateTime.TryParseExact(
            s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);

        /// <summary>
        /// 24-hour hours and minutes only; seconds or an AM/PM suffix fail.
        /// </summary>
        private static bool IsTime(string? s) => DateTime.TryParseExact(
            s, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);

        /// <summary>
        /// Whitespace-only input becomes null, so blank fields are sent as null rather than as
        /// empty text.
        /// </summary>
        private static string? TrimOrNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

        /// <summary>The checks that do not need the server: a name, a valid
        /// joining date, a sane email and pay figure, refused here so the
        /// dialog can keep what was typed.</summary>
        public string? ValidateEmployee()
        {
            // The checks run in order and the first failure is returned; null means everything
            // passed.
            if (string.IsNullOrWhiteSpace(FirstName)) return "Enter the first name.";
            if (!IsDate(JoiningDate)) return $"Joining date: use YYYY-MM-DD, e.g. {Today}.";
            // A blank leaving date is allowed because Body fills in today.
            if (Leaving && TrimOrNull(ExitDate) != null && !IsDate(ExitDate)) return "Leaving date: use YYYY-MM-DD.";
            var email = TrimOrNull(Email);
            if (email != null && (email.IndexOf('@') < 1 || email.IndexOf('.', email.IndexOf('@')) < 0))
                return "Enter an email like name@example.com.";
            // Checked only when the salary field is shown. NumberStyles.Number accepts group
            // commas such as "25,000.50" but no currency symbol, and negative amounts are refused.
            if (CanSeePay && TrimOrNull(BasicSalary) != null)
                if (!decimal.TryParse(BasicSalary, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var s) || s < 0)
                    return "Basic salary: enter an amount.";
            return null;
        }

        // ── Saving ─────────────────────────────────────────────────────────

        /// <summary>The body for the employee put/post: the editor's own
        /// fields, with the fields it does not touch carried back from the
        /// person it opened. Pay is changed only by someone with hr.payroll.</summary>
        private Dictionary<string, object?> Body()
        {
            var e = _editing;
            var body = new Dictionary<string, object?>
            {
                ["firstName"] = FirstName.Trim(),
                ["lastName"] = TrimOrNull(LastName),
                ["phone"] = TrimOrNull(Phone),
                ["email"] = TrimOrNull(Email)?.ToLowerInvariant(),
                ["nid"] = TrimOrNull(Nid),
                ["departmentId"] = Department?.Id ?? (_namesFailed ? e?.DepartmentId : null),
                ["designationId"] = Designation?.Id ?? (_namesFailed ? e?.DesignationId : null),
                ["employmentType"] = EmploymentType.Code,
                ["joiningDate"] = JoiningDate.Trim(),
                ["status"] = Status.Code,
                ["exitDate"] = Leaving ? (TrimOrNull(ExitDate) ?? Today) : null,
                ["payMethod"] = PayMethod.Code,
                ["notes"] = TrimOrNull(Notes),
            };
            // Only for an existing person; a new one sends just the editor fields, plus pay for
            // payroll users.
            if (e != null)
            {
                body["code"] = e.Code;
                body["userId"] = e.UserId;
                body["photoUrl"] = e.PhotoUrl;
                body["branchId"] = e.BranchId;
                body["managerId"] = e.ManagerId;
                body["shiftId"] = e.ShiftId;
                body["probationEnd"] = e.ProbationEnd;
                body["emergencyContact"] = e.EmergencyContact;
                // Pay goes back as loaded; a payroll user's own entries replace it below.
                body["basicSalary"] = e.BasicSalary;
                body["payAccount"] = e.PayAccount;
                body["allowances"] = e.Allowances;
                body["deductions"] = e.Deductions;
            }
            if (CanSeePay)
            {
                // A blank salary from a payroll user becomes "0"; a typed "25,000.50" is sent as
                // "25000.5".
                body["basicSalary"] = TrimOrNull(BasicSalary) == null
                    ? "0" : decimal.Parse(BasicSalary, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                body["payAccount"] = TrimOrNull(PayAccount);
            }
            return body;
        }

        private bool CanRun() => !Busy;

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task SaveEmployeeAsync()
        {
            // The order matters: permission first, then validation, which keeps the form as typed
            // on error, then Busy and a generation bump.
            if (!CanEditPeople) return;
            EditorError = ValidateEmployee();
            if (EditorError != null) return;
            Busy = true;
            // Makes any open or reload still in flight discard its result, so it cannot overwrite
            // the saved form.
            _gen++;
            try
            {
                var e = IsNew
                    ? await HrApi.CreateEmployeeAsync(_app.Api, Body())
                    : await HrApi.SaveEmployeeAsync(_app.Api, _editing!.Id, Body());
                // The returned record becomes _editing and IsNew turns false, so pressing save
                // again updates this person instead of creating another.
                Show(e);
                // The manual-attendance picker reads this list: a person
                // added now should be choosable for a day entry.
                ActiveEmployees.Clear();
                _shell.ShowToast($"{e.Name} saved.");
                // Refreshes the list so a new or renamed person appears in it.
                await ReloadAsync();
            }
            catch (Exception e) { EditorError = Problem(e, "change employees"); }
            finally { Busy = false; }
        }

        // ── Attendance ─────────────────────────────────────────────────────

        public ObservableCollection<AttendanceLine> Sheet { get; } = new();
        public ObservableCollection<string> SheetDays { get; } = new();

        [ObservableProperty] private string _monthText = "";

        /// <summary>
        /// Always the first day of the month shown on the sheet.
        /// </summary>
        private DateTime _month;

        private async Task LoadSheetAsync(int gen)
        {
            // The title uses invariant culture, so month names are English whatever the machine's
            // locale.
            MonthText = _month.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var month = _month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            var rows = await HrApi.AttendanceSheetAsync(_app.Api, month);
            // The picker list is fetched only for people who may mark days; the generation check
            // comes after both awaits.
            if (CanMarkAttendance) await LoadActiveEmployeesAsync();
            if (gen != _gen) return;
            // Every date of the month as ISO text; February in a leap year gives 29 entries.
            var days = Enumerable.Range(1, DateTime.DaysInMonth(_month.Year, _month.Month))
                .Select(d => new DateTime(_month.Year, _month.Month, d).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            SheetDays.Clear();
            // The column header is the day number; the ISO date the line looks
            // up is in the list the cells were built from (same index).
            foreach (var d in days) SheetDays.Add(d.Substring(8));
            Sheet.Clear();
            foreach (var r in rows.OrderBy(r => r.EmployeeName, StringComparer.CurrentCultureIgnoreCase))
                Sheet.Add(new AttendanceLine(r, days));
        }

        [RelayCommand]
        private Task PreviousMonthAsync()
        {
            // There is no lower limit; earlier months can be browsed without end.
            _month = _month.AddMonths(-1);
            return ReloadAsync();
        }

        [RelayCommand]
        private Task NextMonthAsync()
        {
            // Stops at the current month: from the 1st of this month, the 1st of next month is
            // after today, so nothing happens.
            if (_month.AddMonths(1) > DateTime.Today) return Task.CompletedTask;
            _month = _month.AddMonths(1);
            return ReloadAsync();
        }

        // Mark a day by hand: who worked, which day, when they came and left,
        // and why.
        [ObservableProperty] private EmployeeItem? _markEmployee;
        [ObservableProperty] private string _markDate = "";
        /// <summary>
        /// Default times that the form starts with.
        /// </summary>
        [ObservableProperty] private string _markIn = "09:00";
        [ObservableProperty] private string? _markOut = "18:00";
        [ObservableProperty] private string? _markNote;
        [ObservableProperty] private string? _markError;

        /// <summary>
        /// Shared by the attendance and leave employee pickers. It is filled once and refilled only
        /// after a save empties it.
        /// </summary>
        public ObservableCollection<EmployeeItem> ActiveEmployees { get; } = new();

        private async Task LoadActiveEmployeesAsync()
        {
            // Already filled: no request is made.
            if (ActiveEmployees.Count > 0) return;
            var all = await HrApi.EmployeesAsync(_app.Api, null, "active");
            // Checked again: a reload that overlapped this one may have filled the list meanwhile.
            if (ActiveEmployees.Count > 0) return;
            foreach (var e in all.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
                ActiveEmployees.Add(e);
            // The first person is picked only when nothing is chosen yet, so an earlier choice
            // survives a refill.
            MarkEmployee ??= ActiveEmployees.FirstOrDefault();
            LeaveEmployee ??= ActiveEmployees.FirstOrDefault();
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task MarkAttendanceAsync()
        {
            // The checks run in order and the first failing message is shown.
            MarkError = MarkEmployee == null ? "Choose the employee."
                : !IsDate(MarkDate) ? "Date: use YYYY-MM-DD."
                : string.CompareOrdinal(MarkDate.Trim(), Today) > 0 ? "That day has not come yet."
                : !IsTime(MarkIn) ? "In: use HH:MM, e.g. 09:00."
                : TrimOrNull(MarkOut) != null && !IsTime(MarkOut) ? "Out: use HH:MM, e.g. 18:00."
                : (TrimOrNull(MarkNote) ?? "").Length < 3 ? "Add a short note, e.g. forgot to clock in."
                : null;
            if (MarkError != null) return;
            Busy = true;
            try
            {
                // The leaving time may be null when only an arrival time is recorded.
                await HrApi.ManualAttendanceAsync(_app.Api, MarkEmployee!.Id,
                    MarkDate.Trim(), MarkIn.Trim(), TrimOrNull(MarkOut), MarkNote!.Trim());
                _shell.ShowToast($"Attendance saved for {MarkEmployee.Name}.");
                // The note is cleared so the next entry needs a new reason; the employee and date
                // stay for further entries.
                MarkNote = null;
                // The sheet is the month the day fell into, which may be a
                // month back.
                var d = DateTime.ParseExact(MarkDate.Trim(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture);
                _month = new DateTime(d.Year, d.Month, 1);
                await ReloadAsync();
            }
            catch (Exception e) { MarkError = Problem(e, "mark attendance"); }
            finally { Busy = false; }
        }

        // ── Leave ──────────────────────────────────────────────────────────

        public ObservableCollection<LeaveLine> Leaves { get; } = new();
        /// <summary>
        /// Holds only types the server marks active; filled once by LoadLeavesAsync.
        /// </summary>
        public ObservableCollection<LeaveTypeItem> LeaveTypes { get; } = new();

        [ObservableProperty] private string _leaveFilter = "Waiting";
        [ObservableProperty] private LeaveLine? _selectedLeave;
        [ObservableProperty] private string? _reviewNote;
        [ObservableProperty] private string? _leaveError;

        partial void OnLeaveFilterChanged(string value) => _ = ReloadAsync();

        partial void OnSelectedLeaveChanged(LeaveLine? value)
        {
            // A new selection starts the review with an empty note and no old error.
            ReviewNote = null;
            LeaveError = null;
            OnPropertyChanged(nameof(ShowReview));
        }

        /// <summary>
        /// ReviewAsync checks this again, so approve and reject do nothing on a line that is no
        /// longer pending.
        /// </summary>
        public bool ShowReview => SelectedLeave is { Pending: true } && CanReviewLeave;

        [ObservableProperty] private EmployeeItem? _leaveEmployee;
        [ObservableProperty] private LeaveTypeItem? _leaveType;
        [ObservableProperty] private string _leaveFrom = "";
        [ObservableProperty] private string _leaveTo = "";
        [ObservableProperty] private string? _leaveReason;
        [ObservableProperty] private string? _newLeaveType;
        /// <summary>
        /// The add-leave-type form starts with 10 days per year and paid.
        /// </summary>
        [ObservableProperty] private string? _newLeaveDays = "10";
        [ObservableProperty] private bool _newLeavePaid = true;
        /// <summary>
        /// True when no active leave type exists, set after the first load and cleared once one is
        /// added.
        /// </summary>
        [ObservableProperty] private bool _noLeaveTypes;

        private async Task LoadLeavesAsync(int gen)
        {
            var rows = await HrApi.LeavesAsync(_app.Api, LeaveFilter == "Waiting" ? "pending" : null);
            // The employee and leave-type pickers are loaded only for people who may review leave.
            if (CanReviewLeave)
            {
                await LoadActiveEmployeesAsync();
                if (LeaveTypes.Count == 0)
                {
                    foreach (var t in (await HrApi.LeaveTypesAsync(_app.Api)).Where(t => t.IsActive))
                        LeaveTypes.Add(t);
                    LeaveType ??= LeaveTypes.FirstOrDefault();
                    NoLeaveTypes = LeaveTypes.Count == 0;
                }
            }
            if (gen != _gen) return;
            Leaves.Clear();
            // Pending requests come first, since true sorts after false in ascending order; within
            // each group lines follow the ordinal text order of their start dates.
            foreach (var l in rows.OrderByDescending(l => l.Status == "pending").ThenBy(l => l.From, StringComparer.Ordinal))
                Leaves.Add(new LeaveLine(l));
            // Reset after every load, which hides the review pane until a line is picked again.
            SelectedLeave = null;
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private Task ApproveLeaveAsync() => ReviewAsync("approved");

        [RelayCommand(CanExecute = nameof(CanRun))]
        private Task RejectLeaveAsync() => ReviewAsync("rejected");

        private async Task ReviewAsync(string status)
        {
            var line = SelectedLeave;
            // Read once before the await, so the line reviewed is the one selected when the button
            // was pressed.
            if (line == null || !ShowReview) return;
            Busy = true;
            LeaveError = null;
            try
            {
                await HrApi.ReviewLeaveAsync(_app.Api, line.Item.Id, status, TrimOrNull(ReviewNote));
                _shell.ShowToast($"Leave {status} for {line.Item.EmployeeName}.");
                // The reload clears the selection, and with the Waiting filter the reviewed
                // request leaves the list.
                await ReloadAsync();
            }
            catch (Exception e) { LeaveError = Problem(e, "review leave"); }
            finally { Busy = false; }
        }

        [RelayCommand]
        private async Task AddLeaveTypeAsync()
        {
            var name = (NewLeaveType ?? "").Trim();
            if (name.Length == 0) return;
            // Days per year must be a whole number from 0 to 366; "400" or "ten" is refused before
            // any call.
            if (!int.TryParse(NewLeaveDays, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var days) || days is < 0 or > 366)
            { LeaveError = "Days per year: a number from 0 to 366."; return; }
            try
            {
                var made = await HrApi.CreateLeaveTypeAsync(_app.Api, name, days, NewLeavePaid);
                // Unlike departments, no name check is made here; the server's answer is added and
                // selected.
                LeaveTypes.Add(made);
                LeaveType = made;
                NewLeaveType = null;
                NoLeaveTypes = false;
                LeaveError = null;
            }
            catch (Exception e) { LeaveError = Problem(e, "add leave types"); }
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task FileLeaveAsync()
        {
            LeaveError = LeaveEmployee == null ? "Choose the employee."
                : LeaveType == null ? "Choose the type of leave."
                : !IsDate(LeaveFrom) || !IsDate(LeaveTo) ? "Dates: use YYYY-MM-DD."
                : string.CompareOrdinal(LeaveTo.Trim(), LeaveFrom.Trim()) < 0 ? "The last day is before the first."
                : null;
            if (LeaveError != null) return;
            Busy = true;
            try
            {
                var made = await HrApi.FileLeaveAsync(_app.Api, LeaveEmployee!.Id, LeaveType!.Id,
                    LeaveFrom.Trim(), LeaveTo.Trim(), TrimOrNull(LeaveReason));
                // Uses the day count the server returns: 1 gives "1 day" and 3 gives "3 days".
                _shell.ShowToast($"Leave filed for {made.EmployeeName} ({made.Days} day{(made.Days == 1 ? "" : "s")}).");
                LeaveReason = null;
                await ReloadAsync();
            }
            catch (Exception e) { LeaveError = Problem(e, "file leave"); }
            finally { Busy = false; }
        }

        /// <summary>
        /// The 403 case must come before the general API case. For example, what = "file leave"
        /// gives "Your role does not allow you to file leave."
        /// </summary>
        private static string Problem(Exception e, string what) => e switch
        {
            ApiException a when a.Status == 403 => $"Your role does not allow you to {what}.",
            ApiException a => a.Plain,
            System.Net.Http.HttpRequestException => "No internet connection.",
            TaskCanceledException => "Bramemex did not answer in time. Try again.",
            _ => e.Message,
        };

        private void Fail(Exception e)
        {
            // An expired session or a required upgrade is passed to the shell; all other errors
            // are shown in this screen's message line.
            if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
            MessageIsError = true;
            Message = Problem(e, "see HR");
        }
    }
}
