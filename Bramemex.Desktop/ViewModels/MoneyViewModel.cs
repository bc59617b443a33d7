/*
 * Drives a money screen with up to four sections (payments, accounts, statements and cheques),
 * each shown only if the till profile allows it. Changing the section, period, direction or cheque
 * filter calls LoadAsync. LoadAsync takes a new generation number and fetches only the current
 * section, and results from any older generation are dropped, so the latest choice wins. Payments
 * page through a server cursor. Accounts build money cards and an indented chart, and picking an
 * account loads its ledger under a second counter. The void and cheque commands share Busy and
 * reload afterwards, and errors become user text through Problem.
 */
using Bramemex.Desktop.Services;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Money;
using Bramemex.Core.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Bramemex.Desktop.ViewModels;

public sealed partial class MoneyViewModel : ViewModelBase
{
    /// <summary>
    /// These names are both the labels shown and the Section values that the On* flags compare
    /// against.
    /// </summary>
    public const string PaymentsTab = "Payments", AccountsTab = "Accounts", StatementsTab = "Statements", ChequesTab = "Cheques";
    /// <summary>
    /// These are the SystemKey values of accounts shown as money cards, in this order.
    /// </summary>
    public static readonly string[] MoneyKeys = ["CASH", "BANK", "MFS_WALLET", "CARD_CLEARING", "CHEQUES_IN_HAND"];

    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    private readonly Func<decimal, string> _money;
    /// <summary>
    /// Holds the cursor for the next payments page. Null means a fresh first page, or no further
    /// page after a load.
    /// </summary>
    private string? _cursor;
    /// <summary>
    /// _gen rises with each LoadAsync, and every async result is checked against it before it
    /// touches state. _ledgerGen does the same for ledger loads alone.
    /// </summary>
    private int _gen, _ledgerGen;

    [ObservableProperty] private string _section;
    [ObservableProperty] private string _period = "This month";
    [ObservableProperty] private string _direction = "All";
    [ObservableProperty] private bool _loading, _hasMore;
    /// <summary>
    /// While Busy is true, CanRun is false and the four commands are disabled, so a second action
    /// cannot start mid-request.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(VoidPaymentCommand), nameof(DepositChequeCommand), nameof(ClearChequeCommand), nameof(BounceChequeCommand))]
    private bool _busy;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private string _rangeText = "";
    [ObservableProperty] private string? _totalIn, _totalOut;
    [ObservableProperty] private PaymentLine? _selectedPayment;
    [ObservableProperty] private string? _voidReason;
    [ObservableProperty] private string? _paymentError;
    [ObservableProperty] private AccountLine? _selectedAccount;
    [ObservableProperty] private string? _ledgerTitle, _ledgerSummary;
    [ObservableProperty] private string? _netProfit;
    [ObservableProperty] private bool _netLoss;
    [ObservableProperty] private string? _grossProfit;
    [ObservableProperty] private string? _balanceNote;
    /// <summary>
    /// "Waiting" is filtered on this side to open cheques; the server gets no status for it.
    /// </summary>
    [ObservableProperty] private string _chequeFilter = "Waiting";
    [ObservableProperty] private ChequeLine? _selectedCheque;
    [ObservableProperty] private LedgerAccount? _depositAccount;
    [ObservableProperty] private string? _bounceReason;
    [ObservableProperty] private string? _chequeError;
    [ObservableProperty] private string? _chequeSummary;

    public IReadOnlyList<string> ChequeFilters { get; } = ["Waiting", "Cleared", "Bounced", "All"];

    public IReadOnlyList<string> Directions { get; } = ["All", "Money in", "Money out"];
    public ObservableCollection<PaymentLine> Payments { get; } = [];
    public ObservableCollection<NamedAmount> MoneyCards { get; } = [];
    public ObservableCollection<AccountLine> Accounts { get; } = [];
    public ObservableCollection<LedgerLineVm> Ledger { get; } = [];
    public ObservableCollection<StatementSection> ProfitLoss { get; } = [];
    public ObservableCollection<StatementSection> BalanceSheet { get; } = [];
    public ObservableCollection<ChequeLine> Cheques { get; } = [];
    public ObservableCollection<LedgerAccount> DepositAccounts { get; } = [];

    public MoneyViewModel(AppServices app, MainWindowViewModel shell, TillProfile access, Func<decimal, string> money)
    {
        _app = app;
        _shell = shell;
        _access = access;
        _money = money;

        // Statements and Cheques need the same accounting view right as Accounts.
        var sections = new List<string>();
        if (CanSeePayments) sections.Add(PaymentsTab);
        if (CanSeeAccounts) sections.Add(AccountsTab);
        if (CanSeeAccounts) sections.Add(StatementsTab);
        if (CanSeeAccounts) sections.Add(ChequesTab);
        Sections = sections;
        // This sets the field, not the property, so OnSectionChanged does not run and nothing
        // loads here; the first load needs a LoadAsync call. With no allowed section, the fallback
        // is still Payments.
        _section = sections.FirstOrDefault() ?? PaymentsTab;
    }

    /// <summary>Should the window even show this area?</summary>
    public static bool Offered(TillProfile p) =>
        p.Offers("payments", "payments.view") || p.Offers("accounting", "accounting.view");

    public bool CanSeePayments => _access.Offers("payments", "payments.view");
    public bool CanVoid => _access.Can("payments.delete");
    public bool CanSeeAccounts => _access.Offers("accounting", "accounting.view");
    public bool CanActOnCheques => _access.Can("accounting.journals.create");

    public IReadOnlyList<string> Sections { get; }
    /// <summary>
    /// The section picker is shown only when there is more than one section to choose from.
    /// </summary>
    public bool ShowSections => Sections.Count > 1;

    public bool OnPayments => Section == PaymentsTab;
    public bool OnAccounts => Section == AccountsTab;
    public bool OnStatements => Section == StatementsTab;
    public bool OnCheques => Section == ChequesTab;
    /// <summary>
    /// The cheques list ignores the period, so the period picker is hidden there.
    /// </summary>
    public bool UsesPeriod => !OnCheques;

    public IReadOnlyList<string> Periods => ReportPeriod.Presets;
    public bool ShowVoid => SelectedPayment is { Void: false } && CanVoid;
    public bool ShowChequeActions => SelectedCheque is { Open: true } && CanActOnCheques;
    /// <summary>
    /// Deposit also needs a received cheque whose status is "pending". Clear and bounce need only
    /// ShowChequeActions.
    /// </summary>
    public bool ShowDeposit => ShowChequeActions && SelectedCheque!.Received && SelectedCheque.Item.Status == "pending";

    /// <summary>
    /// Nothing raises this from Loading or Payments, so LoadAsync and OnSectionChanged raise it by
    /// hand.
    /// </summary>
    public bool IsEmpty => !Loading && OnPayments && Payments.Count == 0;

    /// <summary>The date window comes from ReportPeriod, with weeks starting on Saturday.</summary>
    private (string From, string To) Range() => ReportPeriod.Range(Period, DateTime.Now, DayOfWeek.Saturday);

    public async Task LoadAsync()
    {
        // A new number makes every earlier load still running stale. Each await below is followed
        // by a check, so only this call can write results, clear Loading or report an error.
        var gen = ++_gen;
        Loading = true;
        Message = null;
        var (from, to) = Range();
        // If the period covers a single day, from equals to and only that date is shown; otherwise
        // it reads "from – to".
        RangeText = OnCheques ? "Cheques received and given, until they clear" :
            OnAccounts ? $"Balances today · ledger for {Period.ToLowerInvariant()}" :
            from == to ? from : $"{from} – {to}";
        try
        {
            switch (Section)
            {
                case AccountsTab:
                {
                    var all = await MoneyApi.LedgerAccountsAsync(_app.Api);
                    if (gen != _gen) return;
                    ShowAccounts(all);
                    // ShowAccounts restores the selection by id, and the ledger is then fetched
                    // again for the current period.
                    if (SelectedAccount is { } pick) await LoadLedgerAsync(pick.Account);
                    break;
                }
                case ChequesTab:
                {
                    // "Waiting" and "All" both send no status; ShowCheques narrows "Waiting" to
                    // open cheques.
                    var status = ChequeFilter switch { "Cleared" => "cleared", "Bounced" => "bounced", _ => null };
                    // The deposit accounts are fetched once and then kept for later cheque loads,
                    // even if this load turns stale.
                    if (DepositAccounts.Count == 0) ShowDepositAccounts(await MoneyApi.LedgerAccountsAsync(_app.Api));
                    var list = await MoneyApi.ChequesAsync(_app.Api, status);
                    if (gen != _gen) return;
                    ShowCheques(list);
                    break;
                }
                case StatementsTab:
                {
                    // Both requests start before either is awaited, so they run at the same time.
                    // The balance sheet needs only the end date. Task.WhenAll throws if either
                    // request fails, and the catch below handles it.
                    var pl = MoneyApi.ProfitLossAsync(_app.Api, from, to);
                    var bs = MoneyApi.BalanceSheetAsync(_app.Api, to);
                    await Task.WhenAll(pl, bs);
                    if (gen != _gen) return;
                    ShowStatements(pl.Result, bs.Result);
                    break;
                }
                default:
                    // A fresh payments load resets the cursor and the list, and hides "more" until
                    // its first page is back, so "more" cannot fetch that first page a second time.
                    // Paging with "more" keeps both and appends.
                    _cursor = null;
                    HasMore = false;
                    Payments.Clear();
                    SelectedPayment = null;
                    await LoadPaymentsAsync(gen);
                    break;
            }
        }
        catch (Exception e)
        {
            // Errors from a superseded load are dropped so they do not cover the newer load's
            // state.
            if (gen == _gen) Fail(e);
        }
        finally
        {
            if (gen == _gen) { Loading = false; OnPropertyChanged(nameof(IsEmpty)); }
        }
    }

    partial void OnSectionChanged(string value)
    {
        // These flags are computed from Section and have no notification of their own, so they are
        // raised here.
        foreach (var p in new[] { nameof(OnPayments), nameof(OnAccounts), nameof(OnStatements), nameof(OnCheques), nameof(UsesPeriod), nameof(IsEmpty) }) OnPropertyChanged(p);
        _ = LoadAsync();
    }

    partial void OnPeriodChanged(string value) => _ = LoadAsync();

    partial void OnDirectionChanged(string value) => _ = LoadAsync();

    partial void OnSelectedPaymentChanged(PaymentLine? value)
    {
        VoidReason = null;
        PaymentError = null;
        OnPropertyChanged(nameof(ShowVoid));
    }

    partial void OnSelectedAccountChanged(AccountLine? value)
    {
        // Clearing the selection starts no load and leaves the last ledger on screen.
        if (value != null) _ = LoadLedgerAsync(value.Account);
    }

    partial void OnChequeFilterChanged(string value) => _ = LoadAsync();

    partial void OnSelectedChequeChanged(ChequeLine? value)
    {
        BounceReason = null;
        ChequeError = null;
        // The deposit account defaults to the cheque's own deposit account when it is in the list,
        // and to the first entry otherwise. A cheque with no deposit account, or one that is not
        // listed, also gets the first entry.
        DepositAccount = value?.Item.DepositAccountId is { } id
            ? DepositAccounts.FirstOrDefault(a => a.Id == id) ?? DepositAccounts.FirstOrDefault()
            : DepositAccounts.FirstOrDefault();
        OnPropertyChanged(nameof(ShowChequeActions));
        OnPropertyChanged(nameof(ShowDeposit));
    }

    private async Task LoadPaymentsAsync(int gen)
    {
        var (from, to) = Range();
        // DirectionCode is null for "All", meaning no filter. A null _cursor asks for the first
        // page.
        var page = await MoneyApi.PaymentsAsync(_app.Api, DirectionCode, from, to, _cursor);
        if (gen != _gen) return;
        // New rows are appended: a fresh LoadAsync has already cleared the list, so "more" extends
        // it.
        foreach (var p in page.Data) Payments.Add(new PaymentLine(p, _money));
        _cursor = page.NextCursor;
        HasMore = _cursor != null;
        // The totals cover every loaded page, not just this one, and skip void payments. For
        // example, incoming payments of 100 and 50 plus a void one of 30 give a TotalIn of 150.
        var shown = Payments.Where(p => !p.Void).Select(p => p.Item).ToList();
        TotalIn = _money(shown.Where(p => p.Direction == "in").Sum(p => Dec.Parse(p.Amount)));
        TotalOut = _money(shown.Where(p => p.Direction == "out").Sum(p => Dec.Parse(p.Amount)));
    }

    private string? DirectionCode => Direction switch { "Money in" => "in", "Money out" => "out", _ => null };

    [RelayCommand]
    private async Task MorePaymentsAsync()
    {
        // This passes the current generation, so a page that comes back after the section or a
        // filter has changed is discarded. It does not set Loading.
        try { await LoadPaymentsAsync(_gen); }
        catch (Exception e) { Fail(e); }
    }

    private bool CanRun() => !Busy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task VoidPaymentAsync()
    {
        var p = SelectedPayment;
        // ShowVoid is checked again here because the selection can change after the button is
        // shown.
        if (p == null || !ShowVoid) return;
        var reason = (VoidReason ?? "").Trim();
        // The reason is trimmed first, so "  ab " becomes "ab" with length 2 and is refused.
        if (reason.Length < 3) { PaymentError = "Say why it is being voided (at least 3 letters)."; return; }
        Busy = true;
        try
        {
            await MoneyApi.VoidPaymentAsync(_app.Api, p.Item.Id, reason);
            // The reload refreshes the status and totals, and clears the selection through the
            // payments reset.
            _shell.ShowToast($"{p.Item.Number} voided."); await LoadAsync();
        }
        catch (Exception e) { PaymentError = Problem(e, "void payments"); }
        finally { Busy = false; }
    }

    private void ShowAccounts(List<LedgerAccount> all)
    {
        // Inactive accounts appear neither as cards nor in the chart.
        var active = all.Where(a => a.IsActive).ToList();

        MoneyCards.Clear();
        foreach (var key in MoneyKeys)
        {
            var a = active.FirstOrDefault(x => x.SystemKey == key);
            if (a == null) continue;
            // A card adds the account's own balance to those of its direct non-group children, one
            // level deep. For example, BANK at 0 with children at 500 and 250 gives 750.
            var balance = Dec.Parse(a.Balance) + active.Where(x => x.ParentId == a.Id && !x.IsGroup).Sum(x => Dec.Parse(x.Balance));
            // Cash and Bank cards always show; other cards show only when they are not zero.
            if (key is not ("CASH" or "BANK") && balance == 0) continue;
            MoneyCards.Add(new NamedAmount { Name = a.Name, Amount = _money(balance) });
        }

        // Remember which account the user is looking at before the grid is rebuilt.
        var keep = SelectedAccount?.Account.Id;

        // Indent the chart as its tree so a CoA reads as a chart, not a flat list.
        Accounts.Clear();
        // Top-level accounts are grouped under "". Looking up an account with no children gives an
        // empty sequence, which ends the recursion.
        var byParent = active.ToLookup(a => a.ParentId ?? "");
        void Add(LedgerAccount a, int depth)
        {
            // Group rows show no balance.
            Accounts.Add(new AccountLine(a, a.IsGroup ? "" : _money(Dec.Parse(a.Balance)), depth));
            foreach (var c in byParent[a.Id].OrderBy(x => x.Code, StringComparer.Ordinal)) Add(c, depth + 1);
        }
        // Roots include accounts whose parent is not in the active list, so children of an
        // inactive parent stay in the chart. Codes sort ordinally at each level, so "10" comes
        // before "9".
        foreach (var root in active.Where(a => a.ParentId == null || active.All(p => p.Id != a.ParentId))
                                   .OrderBy(a => a.Code, StringComparer.Ordinal))
            Add(root, 0);

        // Setting this raises OnSelectedAccountChanged, which starts a ledger load for the
        // restored row.
        SelectedAccount = keep == null ? null : Accounts.FirstOrDefault(a => a.Account.Id == keep);
    }

    private async Task LoadLedgerAsync(LedgerAccount a)
    {
        // Each ledger load also takes its own number, so an earlier account's ledger that comes
        // back late does not replace the one picked after it.
        var mine = ++_ledgerGen;
        // Group accounts fetch nothing. The counter has already risen, so a pending load for the
        // previous account is still ignored.
        if (a.IsGroup)
        {
            LedgerTitle = a.Name;
            LedgerSummary = "A group: pick one of the accounts under it.";
            Ledger.Clear();
            return;
        }
        // This reads _gen without raising it, so a section or period reload also makes this ledger
        // stale.
        var gen = _gen;
        var (from, to) = Range();
        try
        {
            var led = await MoneyApi.AccountLedgerAsync(_app.Api, a.Id, from, to);
            if (gen != _gen || mine != _ledgerGen) return;
            LedgerTitle = $"{a.Code} · {a.Name}";
            // The opening and closing balances come from the server for the whole range, even when
            // the rows below are cut to 200.
            LedgerSummary = $"Opening {_money(Dec.Parse(led.OpeningBalance))} · closing {_money(Dec.Parse(led.ClosingBalance))}";
            Ledger.Clear();
            // Most recent first, at most 200 rows.
            foreach (var row in led.Rows.AsEnumerable().Reverse().Take(200))
            {
                var dr = Dec.Parse(row.Debit);
                var cr = Dec.Parse(row.Credit);
                Ledger.Add(new LedgerLineVm
                {
                    Date = row.Date,
                    Title = string.Join(" · ", new[] { row.Number, row.ContactName, row.Memo }.Where(x => !string.IsNullOrEmpty(x))),
                    Debit = dr == 0 ? "" : _money(dr),
                    Credit = cr == 0 ? "" : _money(cr),
                    Balance = _money(Dec.Parse(row.Balance)),
                });
            }
        }
        catch (Exception e)
        {
            if (gen == _gen && mine == _ledgerGen) Fail(e);
        }
    }

    private void ShowDepositAccounts(List<LedgerAccount> all)
    {
        // Only active bank and wallet asset accounts, or the ones under them, can take a cheque.
        var active = all.Where(a => a.IsActive && !a.IsGroup && a.Type == "asset").ToList();
        // The root ids come from the unfiltered list, so a BANK or MFS_WALLET account that is a
        // group still lets its direct children in.
        var roots = all.Where(a => a.SystemKey == "BANK" || a.SystemKey == "MFS_WALLET").Select(a => a.Id).ToList();
        DepositAccounts.Clear();
        foreach (var a in active.Where(a => roots.Contains(a.Id) || (a.ParentId != null && roots.Contains(a.ParentId)))
                                .OrderBy(a => a.Code, StringComparer.Ordinal))
            DepositAccounts.Add(a);
    }

    private void ShowCheques(List<ChequeItem> list)
    {
        // Today is written as an invariant yyyy-MM-dd string, the form ChequeLine is given to
        // compare dates against.
        var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var keep = SelectedCheque?.Item.PaymentId;
        Cheques.Clear();
        var lines = list.Select(c => new ChequeLine(c, _money, today));
        if (ChequeFilter == "Waiting") lines = lines.Where(r => r.Open);
        // Cheques due now come first, since true sorts before false when descending. The rest
        // follow by cheque date, or by received date when there is none, compared as ordinal
        // strings.
        foreach (var r in lines.OrderByDescending(r => r.DueNow).ThenBy(r => r.Item.ChequeDate ?? r.Item.ReceivedOn, StringComparer.Ordinal))
            Cheques.Add(r);

        var due = Cheques.Where(r => r.DueNow).ToList();
        // For example, three cheques with none due give "3 cheques", and one gives "1 cheque". Two
        // due cheques of 1000 and 500 give "2 to bank today · " and then 1500 formatted.
        ChequeSummary = due.Count == 0
            ? $"{Cheques.Count} cheque{(Cheques.Count == 1 ? "" : "s")}"
            : $"{due.Count} to bank today · {_money(due.Sum(r => Dec.Parse(r.Item.Amount)))}";

        // The selection is restored by PaymentId. If the cheque left the filtered list, the
        // selection becomes null.
        SelectedCheque = keep == null ? null : Cheques.FirstOrDefault(r => r.Item.PaymentId == keep);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task DepositChequeAsync()
    {
        // A deposit needs an account, while clearing sends one only when one is chosen.
        if (DepositAccount == null) { ChequeError = "Choose the bank or wallet account."; return Task.CompletedTask; }
        return ActOnChequeAsync(new { action = "deposit", deposit_account_id = DepositAccount.Id }, "deposited");
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task ClearChequeAsync()
    {
        // The cast to object lets the two different anonymous types share one conditional
        // expression.
        var action = DepositAccount != null
            ? (object)new { action = "clear", deposit_account_id = DepositAccount.Id }
            : new { action = "clear" };
        return ActOnChequeAsync(action, "cleared");
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task BounceChequeAsync()
    {
        var reason = (BounceReason ?? "").Trim();
        if (reason.Length < 3) { ChequeError = "Say why it bounced, e.g. insufficient funds."; return Task.CompletedTask; }
        return ActOnChequeAsync(new { action = "bounce", reason }, "marked bounced — the amount is due again");
    }

    private async Task ActOnChequeAsync(object action, string done)
    {
        var r = SelectedCheque;
        // The selection and rights are checked again, since the commands can run after they have
        // changed.
        if (r == null || !ShowChequeActions) return;
        Busy = true;
        ChequeError = null;
        try
        {
            await MoneyApi.ChequeActionAsync(_app.Api, r.Item.PaymentId, action);
            _shell.ShowToast($"Cheque {r.Item.ChequeNo ?? r.Item.PaymentNumber} {done}.");
            // After the action, the cheque may drop out of the "Waiting" list and lose its
            // selection.
            await LoadAsync();
        }
        catch (Exception e) { ChequeError = Problem(e, "handle cheques"); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Turns the server's decimal strings for the lines and the total into text formatted by
    /// _money.
    /// </summary>
    private StatementSection Block(string title, IEnumerable<NamedAmount> lines, string total) =>
        new(title, lines.Select(l => new NamedAmount { Name = l.Name, Amount = _money(Dec.Parse(l.Amount)) }), _money(Dec.Parse(total)));

    private void ShowStatements(ProfitLossInfo pl, BalanceSheetInfo bs)
    {
        ProfitLoss.Clear();
        ProfitLoss.Add(Block("Income", pl.Income, pl.TotalIncome));
        ProfitLoss.Add(Block("Cost of goods sold", pl.CostOfSales, pl.TotalCostOfSales));
        ProfitLoss.Add(Block("Expenses", pl.Expenses, pl.TotalExpenses));
        GrossProfit = _money(Dec.Parse(pl.GrossProfit));
        var profit = Dec.Parse(pl.NetProfit);
        // A loss is shown as "Loss " and the absolute value, with NetLoss set for styling. For
        // example, -250 becomes "Loss " and then 250 formatted.
        NetLoss = profit < 0;
        NetProfit = (profit < 0 ? "Loss " : "") + _money(Math.Abs(profit));

        BalanceSheet.Clear();
        BalanceSheet.Add(Block("Assets", bs.Assets, bs.TotalAssets));
        BalanceSheet.Add(Block("Liabilities", bs.Liabilities, bs.TotalLiabilities));
        // Profit the books have earned but not closed out yet belongs to the owner now.
        var equity = bs.Equity.Select(l => new NamedAmount { Name = l.Name, Amount = _money(Dec.Parse(l.Amount)) }).ToList();
        // The line for this year's profit is added only when it is not zero. TotalEquity is still
        // the server's figure.
        if (Dec.Parse(bs.CurrentProfit) != 0)
            equity.Add(new NamedAmount { Name = "Profit this year (not closed yet)", Amount = _money(Dec.Parse(bs.CurrentProfit)) });
        BalanceSheet.Add(new StatementSection("Owner's equity", equity, _money(Dec.Parse(bs.TotalEquity))));

        // The note depends on the server's Balanced flag; this code does no sum of its own.
        BalanceNote = $"As of {bs.AsOf}" + (bs.Balanced ? " · assets = liabilities + equity" : " · does not balance — check the back office");
    }

    [RelayCommand] private Task RefreshAsync() => LoadAsync();

    /// <summary>
    /// The 403 case must come before the general ApiException case, or it would never match.
    /// </summary>
    private static string Problem(Exception e, string what) => e switch
    {
        ApiException a when a.Status == 403 => $"Your role does not allow you to {what}.",
        ApiException a => a.Plain,
        HttpRequestException => "No internet connection.",
        TaskCanceledException => "Bramemex did not answer in time. Try again.",
        _ => e.Message,
    };

    private void Fail(Exception e)
    {
        // An expired session or a required upgrade goes to the shell instead of a local message.
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        Message = Problem(e, "see this");
    }
}
