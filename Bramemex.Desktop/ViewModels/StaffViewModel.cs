/*
 * Runs the staff and roles settings screen. The sections shown depend on the signed-in profile's
 * settings.users and settings.roles permissions, and switching section reloads that section's
 * list. People arrive 100 at a time by server cursor, and a list generation number throws away
 * pages from a search that has since been replaced. A second counter throws away replies for a
 * person who is no longer the one open in the editor. Opening a row fills one shared set of editor
 * properties. Saving validates first, sends an edit with the version it was loaded with, and
 * reloads on a 409. Busy disables every command that writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bramemex.Core;
using Bramemex.Desktop.Services;

namespace Bramemex.Desktop.ViewModels;

/// <summary>Settings → staff and their roles. People are added with the password they will use, or with an invite link. Roles are templates: editing one changes every person who has it.</summary>
public sealed partial class StaffViewModel : ViewModelBase
{
    public const string StaffSection = "Staff";
    public const string RolesSection = "Roles";

    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    /// <summary>
    /// Holds the pending delay started by the last keystroke in the search box, so the next
    /// keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// The server's cursor for the next page of people. Null means the next load starts from the
    /// first page.
    /// </summary>
    private string? _cursor;
    /// <summary>
    /// The person loaded into the editor, or null while adding one. Their Version, Roles and
    /// BranchIds are what SavePersonAsync compares against and sends back.
    /// </summary>
    private StaffUser? _user;
    /// <summary>
    /// The role in the editor, or null for a new one. ChosenPermissions reads its stored
    /// permissions to keep the ones this screen does not show.
    /// </summary>
    private RoleItem? _role;
    /// <summary>
    /// The roles from the server. They feed both the role checkboxes in the person editor and the
    /// rows in the Roles section.
    /// </summary>
    private List<RoleItem> _roles = new();
    private List<BranchItem> _branches = new();
    /// <summary>
    /// Raised whenever the person editor gets new contents (open, new, save). OpenPersonAsync shows
    /// its reply only if no newer request came after it.
    /// </summary>
    private int _gen;

    public StaffViewModel(AppServices app, MainWindowViewModel shell, TillProfile access)
    {
        _app = app;
        _shell = shell;
        _access = access;
        var sections = new List<string>();
        if (access.Can("settings.users")) sections.Add(StaffSection);
        if (access.Can("settings.roles")) sections.Add(RolesSection);
        Sections = sections;
        // The field is set directly, so OnSectionChanged does not run and start a load before
        // LoadAsync. With neither permission, Sections is empty, Section falls back to Staff, and
        // the loaders return early.
        _section = sections.FirstOrDefault() ?? StaffSection;
    }

    public IReadOnlyList<string> Sections { get; }
    public bool ShowSections => Sections.Count > 1;
    /// <summary>
    /// Both flags are derived from Section. OnSectionChanged raises their change notifications by
    /// hand.
    /// </summary>
    public bool OnStaff => Section == StaffSection;
    public bool OnRoles => Section == RolesSection;
    /// <summary>
    /// Depends on IsNewPerson, so OnIsNewPersonChanged re-raises it.
    /// </summary>
    public string SavePersonLabel => IsNewPerson ? "Add staff member" : "Save";
    public bool CanManageStaff => _access.Can("settings.users");
    public bool CanManageRoles => _access.Can("settings.roles");

    /// <summary>The people, narrowed by the search box and paged 100 at a time.</summary>
    public ObservableCollection<StaffRow> People { get; } = new();

    /// <summary>All the roles. A role is a template, so changing one changes it for everyone who has it.</summary>
    public ObservableCollection<RoleRow> RoleRows { get; } = new();

    /// <summary>What the open person (or the new one) is given.</summary>
    public ObservableCollection<Choice> RoleChoices { get; } = new();
    public ObservableCollection<Choice> BranchChoices { get; } = new();

    /// <summary>What the open role (or the new one) is allowed to do.</summary>
    public ObservableCollection<PermissionGroupVm> PermissionGroups { get; } = new();

    [ObservableProperty] private string _section;
    [ObservableProperty] private string? _search;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private string? _panelError;
    /// <summary>
    /// Every write command's CanExecute reads Busy. Changing it makes all six commands re-check, so
    /// their buttons stay disabled while a request runs.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(SavePersonCommand), nameof(SetPinCommand), nameof(RemovePinCommand), nameof(SaveRoleCommand), nameof(DeleteRoleCommand), nameof(SendInviteCommand))]
    [ObservableProperty] private bool _busy;

    [ObservableProperty] private StaffRow? _selectedPerson;
    [ObservableProperty] private bool _personOpen;
    [ObservableProperty] private bool _isNewPerson;
    /// <summary>
    /// True only when a non-owner opens the owner. SavePersonAsync then returns without sending
    /// anything.
    /// </summary>
    [ObservableProperty] private bool _personReadOnly;
    [ObservableProperty] private bool _personIsOwner;
    [ObservableProperty] private string _personTitle = "";
    [ObservableProperty] private string? _personNote;
    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string? _lastName;
    [ObservableProperty] private string? _username;
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _password;
    /// <summary>
    /// Maps to the server status. Unticking it sends "disabled", ticking it again sends "active",
    /// and these are sent only when the value changed.
    /// </summary>
    [ObservableProperty] private bool _active = true;
    [ObservableProperty] private bool _allowLogin = true;
    [ObservableProperty] private bool _isWaiter;
    [ObservableProperty] private bool _isServiceStaff;
    /// <summary>
    /// Typed text. ValidatePerson checks it is a percentage from 0 to 100 before it is parsed for
    /// saving.
    /// </summary>
    [ObservableProperty] private string? _maxDiscount;
    /// <summary>
    /// The PIN being typed, cleared whenever a person is shown. HasPin reflects what the server
    /// holds, not this box.
    /// </summary>
    [ObservableProperty] private string? _pin;
    [ObservableProperty] private bool _hasPin;
    [ObservableProperty] private string _pinState = "";
    [ObservableProperty] private string? _inviteUrl;

    [ObservableProperty] private RoleRow? _selectedRole;
    [ObservableProperty] private bool _roleOpen;
    [ObservableProperty] private bool _isNewRole;
    [ObservableProperty] private string _roleTitle = "";
    [ObservableProperty] private string _roleName = "";
    [ObservableProperty] private string? _roleDescription;
    [ObservableProperty] private bool _trustedDevicesOnly;
    [ObservableProperty] private string? _roleNote;

    /// <summary>
    /// The role with key "admin" can never be deleted. The value depends on the _role field, so
    /// ShowRole and NewRole raise it by hand.
    /// </summary>
    public bool CanDeleteRole => !IsNewRole && _role != null && _role.Key != "admin";
    /// <summary>
    /// Shown only for a saved person who is not the owner, may log in and still has status
    /// "invited".
    /// </summary>
    public bool ShowInvite => !IsNewPerson && _user is { IsOwner: false, AllowLogin: true, Status: "invited" };
    public bool ShowAccess => !PersonIsOwner;

    /// <summary>Whether the open section has nothing to show once it has loaded.</summary>
    public bool IsEmpty => !Loading && (OnStaff ? People.Count == 0 : RoleRows.Count == 0);

    /// <summary>
    /// Closes both editors and reloads the list for the new section without waiting for it. Errors
    /// are handled inside the loaders.
    /// </summary>
    partial void OnSectionChanged(string value)
    {
        PersonOpen = false;
        RoleOpen = false;
        PanelError = null;
        OnPropertyChanged(nameof(OnStaff));
        OnPropertyChanged(nameof(OnRoles));
        if (OnStaff) _ = ReloadPeopleAsync();
        else _ = RefreshRolesAsync();
    }

    /// <summary>
    /// Debounces typing. Each keystroke cancels the previous 300 ms delay, so a quick burst such as
    /// "a", "an", "ann" ends in one reload. The continuation runs on the thread pool, so the reload
    /// is posted back to the UI thread, which owns People.
    /// </summary>
    partial void OnSearchChanged(string? value)
    {
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        Task.Delay(300, cts.Token).ContinueWith(t =>
        {
            // A delay cancelled by a later keystroke ends as cancelled, and nothing is reloaded
            // for it.
            if (!t.IsCanceled) Dispatcher.UIThread.Post(() => _ = ReloadPeopleAsync());
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Selecting a row fetches the full person from the server instead of using the row's copy.
    /// Setting the selection to null, as ClosePanel and NewPerson do, loads nothing.
    /// </summary>
    partial void OnSelectedPersonChanged(StaffRow? value)
    {
        if (value is not null) _ = OpenPersonAsync(value.User.Id);
    }

    partial void OnIsNewPersonChanged(bool value) => OnPropertyChanged(nameof(SavePersonLabel));

    /// <summary>
    /// A role opens straight from its list item, with no extra request.
    /// </summary>
    partial void OnSelectedRoleChanged(RoleRow? value)
    {
        if (value is not null) ShowRole(value.Role);
    }

    /// <summary>
    /// Roles and branches are loaded together first, because FillChoices reads both. Only then is
    /// the visible section filled.
    /// </summary>
    public async Task LoadAsync()
    {
        await Task.WhenAll(LoadRolesAsync(), LoadBranchesAsync());
        if (OnStaff) await ReloadPeopleAsync();
        else ShowRoleRows();
    }

    /// <summary>
    /// A 403 here leaves the role list empty rather than showing an error, so the person editor
    /// simply offers no roles.
    /// </summary>
    private async Task LoadRolesAsync()
    {
        if (!CanManageRoles && !CanManageStaff) return;
        try { _roles = await StaffApi.RolesAsync(_app.Api); }
        catch (ApiException e) when (e.Status == 403) { _roles = new(); }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// On any failure it falls back to the branches listed on the signed-in account. The IsActive
    /// filter applies only to the server's list.
    /// </summary>
    private async Task LoadBranchesAsync()
    {
        try
        {
            var page = await StaffApi.BranchesAsync(_app.Api);
            _branches = page.Data.Where(b => b.IsActive).ToList();
        }
        catch (Exception) { _branches = (_app.Api.Me?.Branches ?? new()).Select(b => new BranchItem { Id = b.Id, Name = b.Name }).ToList(); }
    }

    /// <summary>
    /// Starts the list again from the first page, as search and saves need.
    /// </summary>
    private async Task ReloadPeopleAsync()
    {
        _cursor = null;
        // "More" hides until the new list's first page is back, so it cannot fetch that page twice.
        HasMore = false;
        People.Clear();
        // A new list takes a new generation, so a page still in flight for the old one is dropped.
        await LoadPeopleAsync(++_listGen);
    }

    /// <summary>
    /// Continues the current list from the saved cursor, using the same generation so its page is
    /// kept.
    /// </summary>
    [RelayCommand]
    private Task LoadMoreAsync() => LoadPeopleAsync(_listGen);

    private int _listGen;

    /// <summary>
    /// If the generation changed while waiting, a newer list has started. This page is then
    /// dropped, and Loading is left for the newer load to clear. For example, a reply for "a" that
    /// arrives after the search "ab" began never reaches People.
    /// </summary>
    private async Task LoadPeopleAsync(int gen)
    {
        if (!CanManageStaff) return;
        Loading = true;
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var page = await StaffApi.UsersAsync(_app.Api, Search, _cursor, 100);
            if (gen != _listGen) return;
            foreach (var u in page.Data) People.Add(new StaffRow(u));
            _cursor = page.NextCursor;
            HasMore = _cursor is not null;
        }
        catch (Exception e) { if (gen == _listGen) Fail(e); }
        finally { if (gen == _listGen) { Loading = false; OnPropertyChanged(nameof(IsEmpty)); } }
    }

    /// <summary>
    /// Each call takes a new generation. An older call whose reply arrives late neither shows its
    /// person nor reports its error.
    /// </summary>
    private async Task OpenPersonAsync(string id)
    {
        var gen = ++_gen;
        try
        {
            var u = await StaffApi.UserAsync(_app.Api, id);
            if (gen == _gen) ShowPerson(u);
        }
        catch (Exception e) { if (gen == _gen) Fail(e); }
    }

    /// <summary>Whether a role can be handed to someone by you: its every permission has to be one you have yourself.</summary>
    private bool CanAssign(RoleItem r) => _access.IsOwner || r.Permissions.All(_access.Can);

    /// <summary>
    /// Role checkboxes reflect the ids passed in. A role the current user cannot assign is disabled
    /// and shows a hint, but it stays ticked if the person holds it.
    /// </summary>
    private void FillChoices(IEnumerable<string> roleIds, IEnumerable<string> branchIds)
    {
        var held = new HashSet<string>(roleIds);
        RoleChoices.Clear();
        foreach (var r in _roles)
        {
            var ok = CanAssign(r);
            RoleChoices.Add(new Choice(r.Id, r.Name, ok, ok ? null : "Has permissions you do not have") { IsChecked = held.Contains(r.Id) });
        }
        // A role the person has that is not in the list keeps their set.
        foreach (var r in _user?.Roles ?? new())
            if (RoleChoices.All(c => c.Id != r.Id)) RoleChoices.Add(new Choice(r.Id, r.Name, false, null) { IsChecked = true });

        // Branch checkboxes are always enabled. They are ticked for the ids passed in.
        var inBranch = new HashSet<string>(branchIds);
        BranchChoices.Clear();
        foreach (var b in _branches) BranchChoices.Add(new Choice(b.Id, b.Name, true, null) { IsChecked = inBranch.Contains(b.Id) });
    }

    /// <summary>
    /// Copies everything from the server's copy of the person and clears the typed Password, Pin
    /// and invite link. It opens the person editor and closes the role editor.
    /// </summary>
    private void ShowPerson(StaffUser u)
    {
        _user = u;
        IsNewPerson = false;
        PersonIsOwner = u.IsOwner;
        // Owners may edit their own record. Anyone else sees the owner read-only.
        PersonReadOnly = u.IsOwner && !_access.IsOwner;
        PersonTitle = u.FullName;
        PersonNote = u.IsOwner
            ? "The owner has full access to everything."
            : $"Signs in with username {u.Username}{(u.LastLoginAt is null ? " · has not signed in yet" : "")}";
        FirstName = u.FirstName;
        LastName = u.LastName;
        Username = u.Username;
        Phone = u.Phone;
        Email = u.Email;
        Password = null;
        Active = u.Status != "disabled";
        AllowLogin = u.AllowLogin;
        IsWaiter = u.IsWaiter;
        IsServiceStaff = u.IsServiceStaff;
        MaxDiscount = u.MaxDiscountPct;
        Pin = null;
        HasPin = u.HasPin;
        PinState = u.HasPin ? "A till PIN is set." : "No till PIN yet.";
        InviteUrl = null;
        // This must come after _user is set, because FillChoices adds the person's roles that are
        // missing from _roles from _user.Roles.
        FillChoices(u.Roles.Select(r => r.Id), u.BranchIds);
        PanelError = null;
        RoleOpen = false;
        PersonOpen = true;
        OnPropertyChanged(nameof(ShowInvite));
        OnPropertyChanged(nameof(ShowAccess));
    }

    [RelayCommand]
    private void NewPerson()
    {
        if (!CanManageStaff) return;
        ++_gen;
        _user = null;
        SelectedPerson = null;
        IsNewPerson = true;
        PersonIsOwner = false;
        PersonReadOnly = false;
        PersonTitle = "Add a staff member";
        PersonNote = "With a password they can sign in now. Without one, Bramemex makes an invite link (and texts it when a phone is given).";
        FirstName = "";
        LastName = null;
        Username = null;
        Phone = null;
        Email = null;
        Password = null;
        Active = true;
        AllowLogin = true;
        IsWaiter = false;
        IsServiceStaff = false;
        MaxDiscount = null;
        Pin = null;
        HasPin = false;
        PinState = "Optional: a 4–6 digit PIN to unlock the till.";
        InviteUrl = null;
        // When there is exactly one branch, it is ticked in advance. With several branches, or
        // none, nothing is ticked.
        FillChoices(Enumerable.Empty<string>(), _branches.Count == 1 ? _branches.Select(b => b.Id) : Enumerable.Empty<string>());
        PanelError = null;
        RoleOpen = false;
        PersonOpen = true;
        OnPropertyChanged(nameof(ShowInvite));
        OnPropertyChanged(nameof(ShowAccess));
    }

    /// <summary>
    /// Clearing both selections lets the same row be picked again later and fire its change
    /// handler.
    /// </summary>
    [RelayCommand]
    private void ClosePanel()
    {
        PersonOpen = false;
        RoleOpen = false;
        SelectedPerson = null;
        SelectedRole = null;
    }

    /// <summary>Checks what was typed, so nothing sloppy is sent: a bad username, phone or email, a discount of "abc".</summary>
    public string? ValidatePerson()
    {
        // Returns the first problem found, or null when the form is fine. Only the first name is
        // required.
        if (string.IsNullOrWhiteSpace(FirstName)) return "Enter the first name.";
        // The username is checked after lowercasing: "Ann.B" passes as "ann.b", while "ab" is too
        // short.
        var u = TrimOrNull(Username);
        if (u is not null && (u.Length < 3 || u.Length > 60 || !u.ToLowerInvariant().All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-')))
            return "Username: at least 3 English letters, digits, dots, dashes or underscores.";
        // A phone number needs at least six digits, and apart from digits may contain only +,
        // spaces and dashes.
        var ph = TrimOrNull(Phone);
        if (ph is not null && (ph.Count(char.IsDigit) < 6 || ph.Any(ch => !char.IsDigit(ch) && ch is not '+' and not ' ' and not '-')))
            return "Enter a phone number, e.g. 01712 345678.";
        var em = TrimOrNull(Email);
        if (em is not null && (em.IndexOf('@') < 1 || em.IndexOf('.', em.IndexOf('@')) < 0)) return "Enter an email like name@example.com.";
        // A password is checked only when adding a person, and then it needs at least 8
        // characters.
        if (IsNewPerson && TrimOrNull(Password) is not null && Password!.Length < 8) return "The password needs at least 8 characters.";
        // The value is read with invariant culture, so "12.5" passes while "abc" and "150" fail.
        if (TrimOrNull(MaxDiscount) is not null && !(decimal.TryParse(MaxDiscount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) && d is >= 0 and <= 100))
            return "Max discount is a percentage from 0 to 100.";
        if (IsNewPerson && TrimOrNull(Pin) is not null && PinRules.Problem(Pin!) is { } pinProblem) return pinProblem;
        // A role is required only for someone who is active, allowed to log in and not the owner.
        if (!PersonIsOwner && AllowLogin && Active && !RoleChoices.Any(c => c.IsChecked))
            return "Give them at least one role, so they can do something after signing in.";
        return null;
    }

    /// <summary>
    /// Shared CanExecute for every write command.
    /// </summary>
    private bool CanRun() => !Busy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SavePersonAsync()
    {
        if (PersonReadOnly) return;
        PanelError = ValidatePerson();
        if (PanelError is not null) return;
        // Raising _gen drops any OpenPersonAsync reply still on its way, so it cannot overwrite
        // the form during the save.
        ++_gen;
        Busy = true;
        var roleIds = RoleChoices.Where(c => c.IsChecked).Select(c => c.Id).ToList();
        var branchIds = BranchChoices.Where(c => c.IsChecked).Select(c => c.Id).ToList();
        // The discount is normalised to at most two decimals with invariant culture: "20.50" is
        // sent as "20.5", and "20" as "20".
        var max = TrimOrNull(MaxDiscount) is null ? null : decimal.Parse(MaxDiscount!, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            if (IsNewPerson)
            {
                var body = new Dictionary<string, object?>
                {
                    ["firstName"] = FirstName.Trim(), ["lastName"] = TrimOrNull(LastName), ["phone"] = TrimOrNull(Phone), ["email"] = TrimOrNull(Email)?.ToLowerInvariant(),
                    ["allowLogin"] = AllowLogin, ["isWaiter"] = IsWaiter, ["isServiceStaff"] = IsServiceStaff, ["maxDiscountPct"] = max,
                    ["roleIds"] = roleIds, ["branchIds"] = branchIds,
                };
                if (TrimOrNull(Username) is not null) body["username"] = TrimOrNull(Username)!.ToLowerInvariant();
                // A password is sent only when the person may log in. Without one, the server's
                // reply may carry an invite.
                if (TrimOrNull(Password) is not null && AllowLogin) body["password"] = Password;
                if (TrimOrNull(Pin) is not null) body["pin"] = Pin!.Trim();
                var created = await StaffApi.CreateUserAsync(_app.Api, body);
                ShowPerson(created.User);
                if (created.Invite is not null)
                {
                    InviteUrl = created.Invite.Url;
                    PersonNote = created.Invite.SmsSent
                        ? "Invite sent by SMS. You can also share this link (WhatsApp, email)."
                        : "Share this invite link so they can set their password.";
                }
                _shell.ShowToast($"{created.User.FullName} added.");
            }
            else
            {
                // An edit sends the name and contact fields each time. The username is sent only
                // when it differs after lowercasing.
                var u = _user!;
                var body = new Dictionary<string, object?>
                {
                    ["firstName"] = FirstName.Trim(), ["lastName"] = TrimOrNull(LastName), ["phone"] = TrimOrNull(Phone), ["email"] = TrimOrNull(Email)?.ToLowerInvariant(),
                };
                if (TrimOrNull(Username) is not null && TrimOrNull(Username)!.ToLowerInvariant() != u.Username) body["username"] = TrimOrNull(Username)!.ToLowerInvariant();
                // For the owner only name and contact fields are sent. For anyone else, status
                // goes only when it changed, and roles and branches only when the set changed,
                // whatever the order.
                if (!u.IsOwner)
                {
                    body["allowLogin"] = AllowLogin;
                    body["isWaiter"] = IsWaiter;
                    body["isServiceStaff"] = IsServiceStaff;
                    body["maxDiscountPct"] = max;
                    var wasActive = u.Status != "disabled";
                    if (Active != wasActive) body["status"] = Active ? "active" : "disabled";
                    if (!roleIds.OrderBy(x => x).SequenceEqual(u.Roles.Select(r => r.Id).OrderBy(x => x))) body["roleIds"] = roleIds;
                    if (!branchIds.OrderBy(x => x).SequenceEqual(u.BranchIds.OrderBy(x => x))) body["branchIds"] = branchIds;
                }
                // The version the person was loaded with lets the server refuse the save with a
                // 409 if someone else saved in between.
                var saved = await StaffApi.UpdateUserAsync(_app.Api, u.Id, body, u.Version);
                ShowPerson(saved);
                _shell.ShowToast($"{saved.FullName} saved.");
            }
            // The people list and the roles are both reloaded, since names and role counts
            // (UserCount) may have changed.
            await ReloadPeopleAsync();
            await RefreshRolesAsync();
        }
        catch (ApiException e) when (e.Status == 409)
        {
            // After a conflict the person is reopened, so the form shows the server's current data
            // and the user has to redo their edit. The message is set after it, as showing clears it.
            if (_user is not null) await OpenPersonAsync(_user.Id);
            PanelError = "Someone else changed this person just now. It has been reloaded — make your change again.";
        }
        catch (Exception e) { PanelError = Problem(e, "manage staff"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// PinRules checks the typed PIN before anything is sent.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SetPinAsync()
    {
        var u = _user;
        if (u is null) return;
        PanelError = PinRules.Problem(Pin);
        if (PanelError is not null) return;
        Busy = true;
        try
        {
            await StaffApi.SetPinAsync(_app.Api, u.Id, Pin!.Trim());
            Pin = null;
            HasPin = true;
            PinState = "A till PIN is set.";
            _shell.ShowToast($"Till PIN saved for {u.FullName}.");
            // The person and the list are refetched so that HasPin matches the server everywhere.
            await Task.WhenAll(OpenPersonAsync(u.Id), ReloadPeopleAsync());
        }
        catch (Exception e) { PanelError = Problem(e, "set PINs"); }
        finally { Busy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RemovePinAsync()
    {
        var u = _user;
        if (u is null) return;
        Busy = true;
        try
        {
            // Sending null for the PIN removes it.
            await StaffApi.SetPinAsync(_app.Api, u.Id, null);
            HasPin = false;
            PinState = "No till PIN yet.";
            _shell.ShowToast($"Till PIN removed for {u.FullName}.");
            await Task.WhenAll(OpenPersonAsync(u.Id), ReloadPeopleAsync());
        }
        catch (Exception e) { PanelError = Problem(e, "set PINs"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Shows the link the server returns and says whether it also went out by SMS.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SendInviteAsync()
    {
        var u = _user;
        if (u is null) return;
        Busy = true;
        try
        {
            var invite = await StaffApi.InviteAsync(_app.Api, u.Id);
            InviteUrl = invite.Url;
            PersonNote = invite.SmsSent
                ? "Invite sent by SMS. You can also share this link."
                : "Share this invite link so they can set their password.";
        }
        catch (Exception e) { PanelError = Problem(e, "invite staff"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Unlike LoadRolesAsync, this needs settings.roles and treats a 403 as an error. Without that
    /// permission _roles keeps what LoadRolesAsync loaded.
    /// </summary>
    private async Task RefreshRolesAsync()
    {
        if (!CanManageRoles) return;
        Loading = true;
        try
        {
            _roles = await StaffApi.RolesAsync(_app.Api);
            ShowRoleRows();
        }
        catch (Exception e) { Fail(e); }
        finally { Loading = false; OnPropertyChanged(nameof(IsEmpty)); }
    }

    private void ShowRoleRows()
    {
        RoleRows.Clear();
        foreach (var r in _roles) RoleRows.Add(new RoleRow(r));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>The permissions on the screen, narrowed to the modules the till has. The server still decides.</summary>
    private IEnumerable<PermissionGroup> VisibleGroups() => PermissionCatalog.Groups.Where(g => g.Module is null || _access.HasModule(g.Module));

    /// <summary>
    /// With a null role every box starts unticked. A box is enabled only when the current user has
    /// that permission, and saved values are filled in beside their boxes.
    /// </summary>
    private void FillPermissions(RoleItem? r)
    {
        var have = new HashSet<string>(r?.Permissions ?? new());
        var values = r?.PermissionValues ?? new Dictionary<string, string>();
        PermissionGroups.Clear();
        foreach (var block in VisibleGroups())
            PermissionGroups.Add(new PermissionGroupVm(block, block.Permissions.Select(p => new PermissionChoice(p, _access.Can(p))
            {
                IsChecked = have.Contains(p),
                Value = values.TryGetValue(p, out var v) ? v : null,
            })));
    }

    /// <summary>
    /// Roles are edited from the list's copy. Its Version goes with the update.
    /// </summary>
    private void ShowRole(RoleItem r)
    {
        _role = r;
        IsNewRole = false;
        RoleTitle = r.Name;
        RoleName = r.Name;
        RoleDescription = r.Description;
        TrustedDevicesOnly = r.TrustedDevicesOnly;
        // This flag only changes the note. Each box's Enabled state comes from FillPermissions.
        var locked = !_access.IsOwner && !r.Permissions.All(_access.Can);
        RoleNote = locked
            ? "This role has permissions you do not have, so only the owner can change it."
            : $"{(r.UserCount == 1 ? "1 person has this role." : $"{r.UserCount} people have this role.")} Changes apply to them straight away.";
        FillPermissions(r);
        PanelError = null;
        PersonOpen = false;
        RoleOpen = true;
        OnPropertyChanged(nameof(CanDeleteRole));
    }

    /// <summary>
    /// Clears the editor for a role that does not exist yet. With _role null, ChosenPermissions
    /// keeps nothing that is hidden.
    /// </summary>
    [RelayCommand]
    private void NewRole()
    {
        if (!CanManageRoles) return;
        _role = null;
        SelectedRole = null;
        IsNewRole = true;
        RoleTitle = "New role";
        RoleName = "";
        RoleDescription = null;
        TrustedDevicesOnly = false;
        RoleNote = "Tick what people with this role may do.";
        FillPermissions(null);
        PanelError = null;
        PersonOpen = false;
        RoleOpen = true;
        OnPropertyChanged(nameof(CanDeleteRole));
    }

    /// <summary>The tick boxes as the server wants them: the ones on, plus any it made that this screen does not show.</summary>
    public List<string> ChosenPermissions()
    {
        // Permissions of modules the till lacks are never shown, so they are copied over from the
        // stored role unchanged. For example, stored "a" and "b" with only "a" shown and unticked
        // gives "b".
        var shown = new HashSet<string>(PermissionGroups.SelectMany(g => g.Items).Select(i => i.Key));
        var stored = _role?.Permissions ?? new List<string>();
        return PermissionGroups.SelectMany(g => g.Items).Where(i => i.IsChecked).Select(i => i.Key)
            .Concat(stored.Where(p => !shown.Contains(p)))
            .Distinct().ToList();
    }

    /// <summary>Checks the name, that each amount next to a tick is a number of at least 0, and that something is ticked.</summary>
    public string? ValidateRole()
    {
        // The name must be 2 to 60 characters after trimming. A value is checked only beside a
        // ticked box that has text in it, so "-1" or "ten" there fails.
        var name = (RoleName ?? "").Trim();
        if (name.Length is < 2 or > 60) return "Give the role a name (2–60 characters).";
        foreach (var i in PermissionGroups.SelectMany(g => g.Items))
            if (i.IsChecked && i.HasValue && TrimOrNull(i.Value) is not null &&
                !(decimal.TryParse(i.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) && d >= 0))
                return $"{i.Label}: enter a number.";
        // Permissions kept from the stored role count too, so a role whose only permissions are
        // hidden still passes.
        if (ChosenPermissions().Count == 0) return "Tick at least one permission.";
        return null;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SaveRoleAsync()
    {
        PanelError = ValidateRole();
        if (PanelError is not null) return;
        Busy = true;
        var chosen = ChosenPermissions();
        // Only values beside ticked boxes are sent, normalised like the discount. A value left
        // beside an unticked box is dropped.
        var amounts = PermissionGroups.SelectMany(g => g.Items).Where(i => i.IsChecked && i.HasValue && TrimOrNull(i.Value) is not null)
            .ToDictionary(i => i.Key, i => decimal.Parse(i.Value!, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        try
        {
            var body = new { name = RoleName.Trim(), description = TrimOrNull(RoleDescription), trustedDevicesOnly = TrustedDevicesOnly, permissions = chosen, permissionValues = amounts };
            // A new role is created; an existing one is updated with the version it was loaded
            // with.
            RoleItem saved = IsNewRole
                ? await StaffApi.CreateRoleAsync(_app.Api, body)
                : await StaffApi.UpdateRoleAsync(_app.Api, _role!.Id, body, _role.Version);
            // The role is reopened from the refreshed list so its UserCount and Version are
            // current. If it is not there, the copy the server returned is used.
            await RefreshRolesAsync();
            ShowRole(_roles.FirstOrDefault(r => r.Id == saved.Id) ?? saved);
            _shell.ShowToast($"Role {saved.Name} saved.");
        }
        catch (ApiException e) when (e.Status == 409)
        {
            // After a conflict the role is shown again from the fresh list, and the error is set
            // afterwards because ShowRole clears PanelError.
            await RefreshRolesAsync();
            var found = _roles.FirstOrDefault(r => r.Id == _role?.Id);
            if (found is not null) ShowRole(found);
            PanelError = "Someone else changed this role just now. It has been reloaded — make your change again.";
        }
        catch (Exception e) { PanelError = Problem(e, "manage roles"); }
        finally { Busy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task DeleteRoleAsync()
    {
        var r = _role;
        if (r is null || !CanDeleteRole) return;
        // A role still held by anyone is refused here, before any request is sent.
        if (r.UserCount > 0)
        {
            PanelError = $"Take this role off its {(r.UserCount == 1 ? "1 person" : r.UserCount + " people")} first.";
            return;
        }
        Busy = true;
        try
        {
            await StaffApi.DeleteRoleAsync(_app.Api, r.Id);
            RoleOpen = false;
            _role = null;
            _shell.ShowToast($"Role {r.Name} deleted.");
            await RefreshRolesAsync();
        }
        catch (Exception e) { PanelError = Problem(e, "delete roles"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Whitespace-only text counts as empty.
    /// </summary>
    private static string? TrimOrNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// A 403 with no message, or a generic "Request failed" one, becomes a sentence about the
    /// action: Problem(e, "set PINs") gives "Your role does not allow you to set PINs."
    /// </summary>
    private static string Problem(Exception e, string what) => e switch
    {
        ApiException a when a.Status == 403 => string.IsNullOrEmpty(a.Message) || a.Message.StartsWith("Request failed") ? $"Your role does not allow you to {what}." : a.Message,
        ApiException a => a.Plain,
        HttpRequestException => "No internet connection.",
        TaskCanceledException => "Bramemex did not answer in time. Try again.",
        _ => e.Message,
    };

    private void Fail(Exception e)
    {
        // An expired session or a required upgrade goes to the shell. Any other error appears in
        // the screen's Message banner, not in the editor's PanelError.
        if (e is SessionExpiredException or UpgradeRequiredException) _shell.HandleFatal(e);
        else { MessageIsError = true; Message = Problem(e, "view staff"); }
    }
}
