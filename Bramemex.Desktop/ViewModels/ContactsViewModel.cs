/*
 * Runs the contacts screen for customers or suppliers; Kind switches between whichever of the two
 * the till profile may view. The list is paged by cursor, and ReloadAsync rebuilds it whenever the
 * kind, the search text (after a 300 ms pause) or the due-only filter changes. Selecting a row
 * opens the detail panel through OpenAsync, which loads the contact and, if permitted, its
 * statement. From the panel the user can save a contact, record a payment, add credit given
 * without a bill, send a statement, or start reminders. Two generation counters let replies that
 * arrive late for an old list or an old contact be dropped. Session-expiry and upgrade errors go
 * to the shell; other errors go to Message or PanelError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bramemex.Core.Live;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Desktop.Services;

namespace Bramemex.Desktop.ViewModels;

/// <summary>
/// Customers and suppliers in one place, with the detail panel: a person's or a
/// business's record, their account, the money they owe, and how to give or take money.
/// </summary>
public sealed partial class ContactsViewModel : ViewModelBase
{
    readonly AppServices _app;
    readonly MainWindowViewModel _shell;
    readonly TillProfile _access;
    readonly Func<decimal, string> _money;
    /// <summary>
    /// Replaced on every search keystroke, so only the latest pending delay can still trigger a
    /// reload.
    /// </summary>
    CancellationTokenSource? _searchCts;
    /// <summary>
    /// Cursor for the next page: null before the first page and after the last one.
    /// </summary>
    string? _cursor;
    /// <summary>
    /// The contact shown in the panel; null while a new contact is being entered.
    /// </summary>
    ContactItem? _editing;
    /// <summary>
    /// Detail-panel generation. OpenAsync, New and SaveAsync all raise it, so an OpenAsync still in
    /// flight stops writing to the panel.
    /// </summary>
    int _gen;

    // The list has its own generation: a reload takes a new one, so a page still on its way for
    // the old kind, search or due filter is dropped.
    int _listGen;

    public ContactsViewModel(AppServices app, MainWindowViewModel shell, TillProfile access, Func<decimal, string> money)
    {
        _app = app;
        _shell = shell;
        _access = access;
        _money = money;
        var kinds = new List<string>();
        if (access.Can("contacts.customers.view")) kinds.Add("Customers");
        if (access.Can("contacts.suppliers.view")) kinds.Add("Suppliers");
        Kinds = kinds;
        // The backing field is set directly, so OnKindChanged does not run during construction.
        // With neither view permission, Kinds is empty and the kind falls back to "Customers".
        _kind = kinds.FirstOrDefault() ?? "Customers";
    }

    public IReadOnlyList<string> Kinds { get; }

    /// <summary>
    /// The kind picker shows only when both kinds are permitted.
    /// </summary>
    public bool ShowKinds => Kinds.Count > 1;
    public ObservableCollection<ContactRow> Rows { get; } = new();
    public ObservableCollection<StatementRow> Statement { get; } = new();
    public ObservableCollection<PaymentMethod> Methods { get; } = new();

    bool Suppliers => Kind == "Suppliers";
    string Type => Suppliers ? "supplier" : "customer";
    /// <summary>
    /// Example: with Kind "Suppliers", Perm("create") gives "contacts.suppliers.create".
    /// </summary>
    string Perm(string action) => (Suppliers ? "contacts.suppliers." : "contacts.customers.") + action;

    public bool CanCreate => _access.Can(Perm("create"));
    public bool CanUpdate => _access.Can(Perm("update"));
    public bool CanSeeStatement => _access.Can("contacts.ledger");

    /// <summary>
    /// Never allowed for an unsaved contact. The general payments permission or the matching sales
    /// or purchase one is enough.
    /// </summary>
    public bool CanPay => !IsNew && (_access.Can("payments.create") || _access.Can(Suppliers ? "purchases.payments" : "sales.payments"));

    public string PayTitle => Suppliers ? "Pay this supplier" : "Receive a payment";
    public string PayButton => Suppliers ? "Record payment made" : "Record payment received";
    public string DueLabel => Suppliers ? "We owe suppliers" : "Customers owe us";
    /// <summary>
    /// Computed, so LoadPageAsync raises its change by hand whenever Loading flips.
    /// </summary>
    public bool IsEmpty => !Loading && Rows.Count == 0;

    public async Task LoadAsync()
    {
        try
        {
            // A failure here is swallowed. Methods then stays as it was, and with Method null,
            // PayAsync asks the user to choose a method.
            foreach (var m in (await _app.Api.PaymentMethodsAsync()).Where(m => m.IsActive)) Methods.Add(m);
            // Cash is preferred as the default. Otherwise the first active method is used, or null
            // when there are none.
            Method = Methods.FirstOrDefault(m => m.Type == "cash") ?? Methods.FirstOrDefault();
        }
        catch (Exception) { }
        // The totals and the first page load at the same time.
        await Task.WhenAll(LoadTotalsAsync(), ReloadAsync());
    }

    async Task LoadTotalsAsync()
    {
        try
        {
            // Payable is used for suppliers and Receivable for customers. On any failure both
            // fields show "–".
            var t = await ContactsApi.DueTotalsAsync(_app.Api);
            DueTotal = _money(Dec.Parse(Suppliers ? t.Payable : t.Receivable));
            DueCount = (Suppliers ? t.SuppliersWithDue : t.CustomersWithDue).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception) { DueTotal = DueCount = "–"; }
    }

    async Task ReloadAsync()
    {
        // Resetting the cursor makes the next fetch start from the first page.
        _cursor = null;
        // "Load more" hides until the new first page is back, so it cannot fetch that page twice.
        HasMore = false;
        Rows.Clear();
        // Raised before fetching, so any page request started earlier finds a different generation
        // when it returns and is dropped.
        _listGen++;
        await LoadPageAsync();
    }

    [RelayCommand]
    Task LoadMoreAsync() => LoadPageAsync();

    async Task LoadPageAsync()
    {
        // LoadMore calls capture the current generation too, so their rows are appended to the
        // same list unless a reload comes in between.
        var gen = _listGen;
        Loading = true;
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // Pages hold 50 rows, filtered by the current type, search text and due-only flag.
            var page = await ContactsApi.ContactsAsync(_app.Api, Type, Search, DueOnly, _cursor, 50);
            if (gen != _listGen) return;
            foreach (var c in page.Data) Rows.Add(Row(c));
            _cursor = page.NextCursor;
            HasMore = _cursor is not null;
        }
        catch (Exception e) { if (gen == _listGen) Fail(e); }
        finally
        {
            // Only the current generation clears Loading, because a newer load has already set it
            // and still owns it.
            if (gen == _listGen)
            {
                Loading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    ContactRow Row(ContactItem c)
    {
        // A positive balance means the contact owes us. Example: "-250" gives the text "we owe"
        // plus money(250), with WeOwe true and TheyOwe false.
        var due = Dec.Parse(c.Balance);
        var note = due == 0 ? "" : due > 0 ? "owes " + _money(due) : "we owe " + _money(-due);
        return new ContactRow(c, note, due > 0, due < 0);
    }

    async Task OpenAsync(string id)
    {
        // Captured and then checked after each await, so a later selection, New or Save makes this
        // call quit without touching the panel.
        var gen = ++_gen;
        DetailLoading = true;
        try
        {
            var c = await ContactsApi.ContactAsync(_app.Api, id);
            if (gen != _gen) return;
            Show(c);
            Statement.Clear();
            // Cleared before the statement fetch so SendStatement cannot use the previous
            // contact's entries.
            _statementShown = null;
            OnPropertyChanged(nameof(CanSendStatement));
            if (CanSeeStatement)
            {
                var s = await ContactsApi.StatementAsync(_app.Api, id);
                if (gen != _gen) return;
                _statementShown = s;
                OnPropertyChanged(nameof(CanSendStatement));
                // The entries are reversed and the first 50 of that order are kept, so the last 50
                // as returned are shown last-first.
                foreach (var l in s.Entries.AsEnumerable().Reverse().Take(50)) Statement.Add(new StatementRow(l, _money));
            }
        }
        catch (Exception e) { if (gen == _gen) Fail(e); }
        finally { if (gen == _gen) DetailLoading = false; }
    }

    void Show(ContactItem c)
    {
        _editing = c;
        IsNew = false;
        PanelTitle = c.Name;
        // FirstName is used when present. Otherwise the contact's Name is used if there is no
        // business name; with a business name, this field is left empty.
        Name = c.FirstName ?? (c.BusinessName is null ? c.Name : "");
        BusinessName = c.BusinessName;
        Phone = c.Phone;
        Email = c.Email;
        Notes = c.Notes;
        var due = Dec.Parse(c.Balance);
        BalanceText = due == 0 ? "Nothing due" : due > 0 ? "Owes " + _money(due) : "We owe " + _money(-due);
        // The payment box is prefilled with the absolute amount due. Example: due -1234.50 becomes
        // "1234.5" under the "0.##" format; nothing due leaves it null.
        Amount = due != 0 ? Math.Abs(due).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : null;
        Reference = null;
        PanelError = null;
        PanelOpen = true;
        // CanPay and CanGave depend on IsNew, which changes here, so both are raised by hand.
        OnPropertyChanged(nameof(CanPay));
        OnPropertyChanged(nameof(CanGave));
    }

    ContactStatement? _statementShown;
    /// <summary>
    /// Allowed only for customers, for a loaded statement with at least one entry, and for a
    /// contact that has a phone number.
    /// </summary>
    public bool CanSendStatement => !Suppliers && _statementShown?.Entries.Count > 0 && !string.IsNullOrWhiteSpace(_editing?.Phone);

    [RelayCommand]
    void SendStatement()
    {
        var c = _editing;
        var s = _statementShown;
        if (c is null || s is null) return;
        // Falls back to "" when the signed-in account is not available.
        var shop = _app.Api.Me?.Tenant.Name ?? "";
        var text = Bramemex.Core.Pos.StatementText.Build(shop, c.Name, s.Entries, s.ClosingBalance, _money, 15);
        var url = Bramemex.Core.Pos.StatementText.WhatsappLink(c.Phone, text);
        // When no link can be built, nothing opens and the user sees no message.
        if (url is not null)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Only for a saved customer whose role may create sales.
    /// </summary>
    public bool CanGave => !IsNew && !Suppliers && _access.Can("sales.create");

    /// <summary>
    /// Raise a person's baki without a bill: type what they took, and that is the debt written down.
    /// </summary>
    [RelayCommand]
    async Task GaveAsync()
    {
        var c = _editing;
        if (c is null) return;
        // Parsed with the invariant culture and NumberStyles.Number, so "1,500" reads as 1500.
        // Zero, negative and unparseable amounts are rejected.
        if (!decimal.TryParse(GaveAmount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            PanelError = "Enter how much they took.";
            return;
        }
        Busy = true;
        try
        {
            // Sent as a two-decimal string. The same key goes with every attempt until one
            // succeeds, so a retry after a failure reuses it.
            await ContactsApi.GaveOnCreditAsync(_app.Api, c.Id, amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), GaveNote, _gaveKey);
            _shell.ShowToast("Added " + _money(amount) + " to " + c.Name + "'s baki");
            // A fresh key is made only after success, so the next entry gets a key of its own.
            _gaveKey = Guid.NewGuid().ToString();
            GaveAmount = null;
            GaveNote = null;
            // The panel is refreshed first, then the totals and the list, which reflect the new
            // debt.
            await OpenAsync(c.Id);
            await Task.WhenAll(LoadTotalsAsync(), ReloadAsync());
        }
        catch (Exception e) { PanelError = Problem(e, "sell on credit"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// The first key is made when the view model is created.
    /// </summary>
    string? _gaveKey = Guid.NewGuid().ToString();

    /// <summary>
    /// Opens the single SMS confirmation prompt.
    /// </summary>
    [ObservableProperty] bool _asksRemindSms;
    /// <summary>
    /// Opens the per-person reminder list, used when SMS is not ready.
    /// </summary>
    [ObservableProperty] bool _asksRemindList;
    [ObservableProperty] string? _remindText = "";
    [ObservableProperty] string? _remindLeftOut = "";
    public ObservableCollection<RemindRow> RemindRows { get; } = new();

    public sealed partial class RemindRow(RemindAllTarget target, string balanceText) : ObservableObject
    {
        public RemindAllTarget Target { get; } = target;
        public string BalanceText { get; } = balanceText;
        public string Name => Target.Name;
        /// <summary>
        /// Set once that person's reminder has been attempted, so the list can show who is done.
        /// </summary>
        [ObservableProperty] bool _done;
    }

    public bool CanRemindAll => !Suppliers;

    [RelayCommand]
    async Task RemindAllAsync()
    {
        try
        {
            // The result of this call only builds the prompt. The sending calls in
            // SendRemindersAsync pass true instead.
            var r = await ContactsApi.RemindAllAsync(_app.Api, false);
            var leftOut = new List<string>();
            if (r.Recent > 0) leftOut.Add("Left out, reminded in the last 3 days: " + r.Recent + ".");
            if (r.NoPhone > 0) leftOut.Add("Left out, no phone number: " + r.NoPhone + ".");
            RemindLeftOut = string.Join(" ", leftOut);
            // When nobody is left, the left-out notes follow the message. The trim removes the
            // trailing space when there are none.
            if (r.Targets.Count == 0)
            {
                Say(("No one to remind right now. " + RemindLeftOut).Trim());
                return;
            }
            // SmsReady decides between one confirmation for sending SMS to everyone and a list for
            // reminding people one at a time.
            if (r.SmsReady)
            {
                RemindText = $"Customers to remind: {r.Targets.Count}. Total owed: {_money(Dec.Parse(r.TotalDue))}. Send the SMS now?";
                AsksRemindSms = true;
            }
            else
            {
                RemindRows.Clear();
                foreach (var t in r.Targets) RemindRows.Add(new RemindRow(t, _money(Dec.Parse(t.Balance))));
                AsksRemindList = true;
            }
        }
        catch (Exception e) { Fail(e); }
    }

    [RelayCommand]
    async Task SendRemindersAsync()
    {
        AsksRemindSms = false;
        try
        {
            // Example: batches sending 20 and then 5, with nothing remaining after the second,
            // report "Sent to 25."
            var sent = 0;
            var failed = 0;
            RemindAllResult r;
            // Sends reminders in batches until nothing is left; it also stops when a batch sends
            // none, so a run of failures cannot loop forever. Sent and failed add up across batches.
            do
            {
                r = await ContactsApi.RemindAllAsync(_app.Api, true);
                sent += r.Sent;
                failed += r.Failed;
            } while (r.Sent != 0 && r.Remaining > 0);

            Say("Sent to " + sent + "." + (failed > 0 ? " " + failed + " could not be sent." : ""));
        }
        catch (Exception e) { Fail(e); }
    }

    [RelayCommand]
    async Task RemindOnWhatsAppAsync(RemindRow? row)
    {
        if (row is null) return;
        try
        {
            // Marked done even when the server returns no WhatsApp link and nothing opens.
            var r = await ContactsApi.RemindAsync(_app.Api, row.Target.Id);
            if (r.WhatsappUrl is not null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(r.WhatsappUrl) { UseShellExecute = true });
            row.Done = true;
        }
        catch (Exception e) { AsksRemindList = false; Fail(e); }
    }

    [RelayCommand]
    void CloseRemind()
    {
        AsksRemindSms = false;
        AsksRemindList = false;
    }

    /// <summary>
    /// Shows a non-error message, clearing any error styling left by Fail.
    /// </summary>
    void Say(string text)
    {
        MessageIsError = false;
        Message = text;
    }

    [ObservableProperty] string _kind;
    [ObservableProperty] string? _search;
    [ObservableProperty] bool _dueOnly;
    [ObservableProperty] bool _hasMore;
    [ObservableProperty] bool _loading;
    [ObservableProperty] string? _dueTotal = "–";
    [ObservableProperty] string? _dueCount = "–";
    [ObservableProperty] string? _message;
    [ObservableProperty] bool _messageIsError;
    [ObservableProperty] ContactRow? _selected;
    [ObservableProperty] bool _panelOpen;
    [ObservableProperty] bool _isNew;
    [ObservableProperty] bool _detailLoading;
    [ObservableProperty] string? _panelTitle = "";
    [ObservableProperty] string? _name = "";
    [ObservableProperty] string? _businessName;
    [ObservableProperty] string? _phone;
    [ObservableProperty] string? _email;
    [ObservableProperty] string? _notes;
    [ObservableProperty] string? _balanceText;
    [ObservableProperty] string? _panelError;
    /// <summary>
    /// Changing it re-checks whether Save and Pay can run, so neither can be started again while a
    /// request is running.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(PayCommand))] bool _busy;
    [ObservableProperty] PaymentMethod? _method;
    [ObservableProperty] string? _amount;
    [ObservableProperty] string? _reference;
    [ObservableProperty] string? _gaveAmount;
    [ObservableProperty] string? _gaveNote;

    /// <summary>
    /// The permission and label properties all read Kind, so they are raised by hand. Totals and
    /// list reload without being awaited.
    /// </summary>
    partial void OnKindChanged(string value)
    {
        PanelOpen = false;
        foreach (var p in new[] { nameof(CanCreate), nameof(CanUpdate), nameof(CanPay), nameof(CanGave), nameof(CanRemindAll), nameof(PayTitle), nameof(PayButton), nameof(DueLabel) })
            OnPropertyChanged(p);
        _ = LoadTotalsAsync();
        _ = ReloadAsync();
    }

    partial void OnSearchChanged(string? value)
    {
        // Each keystroke cancels the previous pending delay, so only a pause of 300 ms reaches the
        // reload.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        _ = Task.Delay(300, cts.Token).ContinueWith(t =>
        {
            // The continuation runs on the thread pool, so the reload is posted back to the UI
            // thread, where Rows may be changed.
            if (!t.IsCanceled) Avalonia.Threading.Dispatcher.UIThread.Post(() => ReloadAsync());
        }, TaskScheduler.Default);
    }

    partial void OnDueOnlyChanged(bool value)
    {
        _ = LoadTotalsAsync();
        _ = ReloadAsync();
    }

    partial void OnSelectedChanged(ContactRow? value)
    {
        // Clearing the selection, as New and ClosePanel do, opens nothing.
        if (value is not null) _ = OpenAsync(value.Item.Id);
    }

    [RelayCommand]
    void New()
    {
        if (!CanCreate) return;
        // Stops any OpenAsync still in flight from overwriting the blank form.
        _gen++;
        DetailLoading = false;
        _editing = null;
        Selected = null;
        IsNew = true;
        PanelTitle = Suppliers ? "New supplier" : "New customer";
        Name = "";
        BusinessName = Phone = Email = Notes = null;
        BalanceText = null;
        Statement.Clear();
        _statementShown = null;
        PanelError = null;
        PanelOpen = true;
        OnPropertyChanged(nameof(CanPay));
        OnPropertyChanged(nameof(CanGave));
        OnPropertyChanged(nameof(CanSendStatement));
    }

    [RelayCommand]
    void ClosePanel()
    {
        PanelOpen = false;
        // Clearing the selection lets the same row be picked again to reopen the panel.
        Selected = null;
    }

    public string? Validate()
    {
        // At least one of name or business name is required.
        if (string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(BusinessName)) return "Enter a name or a business name.";
        var phone = (Phone ?? "").Trim();
        // Needs at least six digits and no characters other than digits, '+', space and '-'.
        // "01712 345678" passes; "(017) 123456" fails on the parentheses.
        if (phone.Length > 0 && (phone.Count(char.IsDigit) < 6 || phone.Any(ch => !char.IsDigit(ch) && ch != '+' && ch != ' ' && ch != '-')))
            return "Enter a phone number, e.g. 01712 345678.";
        var mail = (Email ?? "").Trim();
        if (mail.Length > 0 && (mail.IndexOf('@') < 1 || mail.IndexOf('.', mail.IndexOf('@')) < 0))
            return "Enter an email like name@example.com.";
        return null;
    }

    bool CanRun() => !Busy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    async Task SaveAsync()
    {
        PanelError = Validate();
        if (PanelError is not null) return;
        // Stops a detail load still in flight from overwriting the form while the save runs.
        _gen++;
        Busy = true;
        try
        {
            var fName = TrimOrNull(Name);
            var fBiz = TrimOrNull(BusinessName);
            var fPhone = TrimOrNull(Phone);
            // The email is stored lower-cased.
            var fEmail = TrimOrNull(Email)?.ToLowerInvariant();
            var fNotes = TrimOrNull(Notes);
            // A new contact is created as "individual" when a name is given and "business"
            // otherwise. An update sends every field, nulls included, along with the loaded
            // Version.
            ContactItem saved = IsNew
                ? await ContactsApi.CreateContactAsync(_app.Api, new
                    {
                        type = Type,
                        kind = fName is not null ? "individual" : "business",
                        firstName = fName,
                        businessName = fBiz,
                        phone = fPhone,
                        email = fEmail,
                        notes = fNotes
                    })
                : await ContactsApi.UpdateContactAsync(_app.Api, _editing!.Id, new Dictionary<string, object?>
                    {
                        ["firstName"] = fName,
                        ["businessName"] = fBiz,
                        ["phone"] = fPhone,
                        ["email"] = fEmail,
                        ["notes"] = fNotes
                    }, _editing.Version);

            // Points _editing at the saved contact, so the next edit carries its new Version, and
            // takes the panel out of new mode.
            Show(saved);
            _shell.ShowToast($"{saved.Name} saved.");
            await ReloadAsync();
        }
        catch (ApiException e) when (e.Status == 409)
        {
            // Reloads the contact to get the other user's change and its new version. For a new
            // contact only the message is set.
            if (_editing is not null) await OpenAsync(_editing.Id);
            PanelError = "Someone else changed this contact just now. It has been reloaded — make your change again.";
        }
        catch (Exception e) { PanelError = Problem(e, "change contacts"); }
        finally { Busy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    async Task PayAsync()
    {
        var c = _editing;
        if (c is null) return;
        // The same parsing rules as GaveAsync, so "1,500" is accepted and zero is not.
        if (!decimal.TryParse(Amount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            PanelError = "Enter the amount.";
            return;
        }
        if (Method is null)
        {
            PanelError = "Choose how the money was paid.";
            return;
        }
        Busy = true;
        try
        {
            // "out" is used for suppliers and "in" for customers. The amount goes as an invariant
            // decimal string.
            await ContactsApi.ContactPaymentAsync(_app.Api, Suppliers ? "out" : "in", c.Id, Method.Id, amount.ToString(System.Globalization.CultureInfo.InvariantCulture), Reference, null);
            _shell.ShowToast((Suppliers ? "Paid " : "Received ") + _money(amount) + (Suppliers ? " to " : " from ") + c.Name + ".");
            await OpenAsync(c.Id);
            await Task.WhenAll(LoadTotalsAsync(), ReloadAsync());
        }
        catch (Exception e) { PanelError = Problem(e, "record payments"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Whitespace-only and null both give null; anything else is trimmed.
    /// </summary>
    internal static string? TrimOrNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Example: a 403 reply with what set to "record payments" gives "Your role does not allow you
    /// to record payments."
    /// </summary>
    static string Problem(Exception e, string what) => e switch
    {
        ApiException a when a.Status == 403 => "Your role does not allow you to " + what + ".",
        ApiException a => a.Plain,
        HttpRequestException => "No internet connection.",
        TaskCanceledException => "Bramemex did not answer in time. Try again.",
        _ => e.Message
    };

    void Fail(Exception e)
    {
        // These errors go to the shell and no message is set here.
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        Message = Problem(e, "view contacts");
    }
}
