/*
 * Backs the reports page. It reads sales, VAT, stock valuation and register (shift) data from the
 * server API, parses the decimal strings it receives, and formats them into observable collections
 * and properties that the view binds to. The constructor builds the list of readable sections from
 * the role's grants. Changing Section, Period, Group, StockGroup or SelectedRegister starts a new
 * read. Each read takes a generation number from _gen, and breakdown reads also take one from
 * _breakdownGen; a reply is dropped if a newer read started in the meantime. The last sales, VAT
 * and stock replies are kept so Export can write them as CSV, and a selected shift can be sent to
 * the receipt printer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Money;
using Bramemex.Core.Printing;
using Bramemex.Core.Reports;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>Reports — dashboard, a per-row breakdown, and X/Z shift readings.</summary>
public sealed partial class ReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Each Code is sent as the grouping to SalesReportAsync, and its Label becomes the first CSV
    /// header. The constructor starts on the first entry, "day".
    /// </summary>
    public IReadOnlyList<CodeChoice> Groups { get; } =
    [
        new("day", "Day"), new("product", "Product"), new("category", "Category"),
        new("customer", "Customer"), new("staff", "Staff"),
        new("payment_method", "Payment method"),
    ];

    /// <summary>
    /// The chosen Code is passed to StockValuationAsync and also goes into the stock export's file
    /// name.
    /// </summary>
    public IReadOnlyList<CodeChoice> StockGroups { get; } =
    [
        new("category", "Category"), new("brand", "Brand"), new("item", "Product"),
    ];

    /// <summary>
    /// The dashboard collections are cleared and refilled by ShowDashboard on every dashboard read,
    /// so repeated reads never pile up entries.
    /// </summary>
    public ObservableCollection<KpiCard> Kpis { get; } = [];
    public ObservableCollection<BarItem> Bars { get; } = [];
    public ObservableCollection<NamedAmount> Methods { get; } = [];
    public ObservableCollection<NamedAmount> TopProducts { get; } = [];

    // Breakdown.
    public ObservableCollection<BreakdownRow> Rows { get; } = [];

    // VAT — the NBR monthly return.
    public ObservableCollection<TaxRow> TaxRows { get; } = [];

    // Stock value.
    public ObservableCollection<StockValueLine> StockRows { get; } = [];

    // Registers (shifts) with an X/Z run.
    public ObservableCollection<RegisterLine> Registers { get; } = [];
    /// <summary>
    /// Holds the name/amount lines that ShowRegister builds for the selected shift.
    /// </summary>
    public ObservableCollection<NamedAmount> RegisterDetail { get; } = [];

    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    private readonly Func<decimal, string> _money;
    /// <summary>
    /// The last replies are kept only for Export, which writes their raw server strings rather than
    /// the formatted text on screen.
    /// </summary>
    private SalesReportInfo? _report;
    private TaxReportInfo? _tax;
    private StockValuationInfo? _stock;
    /// <summary>
    /// This is the paging cursor for the register list. Null asks for the first page, and LoadAsync
    /// resets it to null on every Registers read.
    /// </summary>
    private string? _registerCursor;
    /// <summary>
    /// Each full read increments _gen, and each breakdown read increments _breakdownGen. A reply is
    /// used only while its captured number still equals the current one.
    /// </summary>
    private int _gen, _breakdownGen;

    /// <summary>What a shop owner reaches for first sits first. Accountants start where they always
    /// have, on the VAT return.</summary>
    public const string SalesTab = "Sales";
    /// <summary>
    /// These strings are both the tab text listed in Sections and the case labels LoadAsync
    /// switches on, so renaming one changes both.
    /// </summary>
    public const string VatTab = "VAT";
    public const string StockTab = "Stock value";
    public const string RegistersTab = "Registers";

    /// <summary>The section being read, <see cref="SalesTab"/> … <see cref="RegistersTab"/>.</summary>
    [ObservableProperty] private string _section = SalesTab;

    /// <summary>Which sections this role may read at all. A shop owner maintaining products and a
    /// reports grant has three to choose from; an owner still gets all four.</summary>
    public IReadOnlyList<string> Sections { get; }

    /// <summary>The tabs only mean something when there is a choice to make; a user with one report to
    /// read is shown the report, not a selector over a list of one.</summary>
    public bool ShowSections => Sections.Count > 1;

    /// <summary>
    /// Holds a preset name from Periods, which Range turns into a from/to pair of dates.
    /// </summary>
    [ObservableProperty] private string _period = "Today";
    [ObservableProperty] private CodeChoice _group;
    [ObservableProperty] private CodeChoice _stockGroup;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string _rangeText = "";
    [ObservableProperty] private string? _receivable;
    [ObservableProperty] private string? _payable;
    [ObservableProperty] private string? _cashInHand;
    [ObservableProperty] private string? _stockValue;
    [ObservableProperty] private string? _totalsText;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    // VAT columns.
    [ObservableProperty] private string? _vatOutput, _vatInput, _vatPurchases, _vatExpenses, _vatReturns, _vatNet;
    /// <summary>
    /// ShowTax switches this between a payable label and a carry-forward label, depending on the
    /// sign of the net figure.
    /// </summary>
    [ObservableProperty] private string _vatNetLabel = "VAT payable";

    // Stock columns.
    [ObservableProperty] private string? _stockCost, _stockRetail, _stockProfit, _stockQty;

    // Register read.
    [ObservableProperty] private bool _hasMoreRegisters;
    /// <summary>
    /// Setting this to a row opens that shift through OnSelectedRegisterChanged. Setting it to null
    /// leaves the current detail in place.
    /// </summary>
    [ObservableProperty] private RegisterLine? _selectedRegister;
    /// <summary>
    /// ShowRegister sets this last, after the detail lines are built, and it is the session that
    /// PrintRegisterAsync prints.
    /// </summary>
    [ObservableProperty] private RegisterSession? _register;
    [ObservableProperty] private string? _registerTitle;
    [ObservableProperty] private string? _registerNote;

    /// <summary>
    /// The money function turns a decimal into display text. Every amount on the page goes through
    /// it.
    /// </summary>
    public ReportsViewModel(AppServices app, MainWindowViewModel shell,
        TillProfile access, Func<decimal, string> money)
    {
        _app = app;
        _shell = shell;
        _access = access;
        _money = money;
        // The backing fields are assigned directly, so no change handler fires and no load starts
        // while the object is still being built.
        _group = Groups[0];
        _stockGroup = StockGroups[0];

        // The order of the checks fixes the tab order: Sales, VAT, Stock value, Registers. Each
        // tab is added only if the role can read it.
        var sections = new List<string>();
        if (CanSeeDashboard || CanSeeBreakdown) sections.Add(SalesTab);
        if (CanSeeVat) sections.Add(VatTab);
        if (CanSeeStock) sections.Add(StockTab);
        if (CanSeeRegisters) sections.Add(RegistersTab);
        Sections = sections;
        // With no grant at all the section falls back to Sales. Because the field is set directly,
        // nothing loads until LoadAsync is called.
        _section = sections.FirstOrDefault() ?? SalesTab;
    }

    public IReadOnlyList<string> Periods => ReportPeriod.Presets;

    /// <summary>Which block of the page is showing. Period controls apply to the sales and VAT reads;
    /// stock and registers each have their own.</summary>
    public bool OnSales => Section == SalesTab;
    public bool OnVat => Section == VatTab;
    public bool OnStock => Section == StockTab;
    public bool OnRegisters => Section == RegistersTab;
    public bool UsesPeriod => OnSales || OnVat;
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this reads as (OnSales &amp;&amp; CanSeeBreakdown)
    /// || OnVat || OnStock. The dashboard alone has nothing to export.
    /// </summary>
    public bool CanExport => OnSales && CanSeeBreakdown || OnVat || OnStock;

    // What this role can read at all. Each flag is also enforced by the server; the UI hides what a
    // user can never use rather than showing a blank panel.
    private bool Reports => _access.HasModule("reports");
    /// <summary>
    /// Unlike the other reads, the dashboard needs only its permission and not the reports module.
    /// </summary>
    public bool CanSeeDashboard => _access.Can("dashboard.view");
    public bool CanSeeBreakdown => Reports && _access.Can("reports.view");
    public bool CanSeeProfit => _access.Can("reports.profit");
    public bool CanSeeVat => Reports && _access.Can("reports.tax");
    /// <summary>
    /// Stock value can be reached through either the reports grant or the inventory module with its
    /// view permission.
    /// </summary>
    public bool CanSeeStock => (Reports && _access.Can("reports.stock")) ||
                               (_access.HasModule("inventory") && _access.Can("inventory.view"));
    public bool CanSeeRegisters => _access.HasModule("pos") && _access.Can("pos.view_register");
    /// <summary>
    /// The profit grant implies seeing cost, because profit figures reveal cost anyway.
    /// </summary>
    public bool CanSeeCost => CanSeeProfit || _access.Can("products.view_purchase_price");

    /// <summary>Reads the open section with the current period and grouping. Stale responses are
    /// discarded so a quick tab flip never shows the wrong report; the ranges are captured before the
    /// call because a midnight tick must not move the report's dates underneath the reader.</summary>
    public async Task LoadAsync()
    {
        var gen = ++_gen;
        Loading = true;
        Message = null;
        // Range is worked out once, so the caption and the request below use the same dates.
        var (from, to) = Range();
        // A single day shows one date. A span shows "from – to". The stock and register tabs show
        // a fixed caption instead.
        RangeText = UsesPeriod
            ? (from == to ? from : $"{from} – {to}")
            : OnStock ? "Stock right now" : "Shifts, newest first";

        try
        {
            switch (Section)
            {
                case VatTab:
                    var tax = await ReportsApi.TaxReportAsync(_app.Api, from, to);
                    if (gen != _gen) return;
                    ShowTax(tax);
                    break;

                case StockTab:
                    var stock = await ReportsApi.StockValuationAsync(_app.Api, StockGroup.Code, null);
                    if (gen != _gen) return;
                    ShowStock(stock);
                    break;

                case RegistersTab:
                    // The list is rebuilt from the first page, and the previously opened shift is
                    // cleared, so an old shift is not left on show beside a fresh list.
                    _registerCursor = null;
                    Registers.Clear();
                    Register = null;
                    RegisterDetail.Clear();
                    RegisterTitle = RegisterNote = null;
                    // LoadRegistersAsync checks the generation itself before it touches the list.
                    await LoadRegistersAsync(gen);
                    break;

                default:
                    // The default case covers the Sales tab. The dashboard is read only with its
                    // grant, while the breakdown call is always made because LoadBreakdownAsync
                    // returns early without its own grant.
                    if (CanSeeDashboard)
                    {
                        var d = await ReportsApi.DashboardAsync(_app.Api, from, to);
                        if (gen != _gen) return;
                        ShowDashboard(d);
                    }
                    await LoadBreakdownAsync(gen);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the newest read may show an error, so a failure from an abandoned read does not
            // cover a good result.
            if (gen == _gen) Fail(ex);
        }
        finally
        {
            // Only the newest read clears Loading, so an older read that finishes first cannot
            // hide the indicator while a newer one is still running.
            if (gen == _gen) Loading = false;
        }
    }

    /// <summary>
    /// Converts the Period preset into a from/to pair of date strings relative to the current local
    /// time, passing Saturday as the day-of-week argument.
    /// </summary>
    private (string From, string To) Range() => ReportPeriod.Range(Period, DateTime.Now, DayOfWeek.Saturday);

    /// <summary>
    /// Every amount arrives as a string and is parsed with Dec.Parse. The two profit cards appear
    /// only with the profit grant, so the card count varies between five and seven.
    /// </summary>
    private void ShowDashboard(DashboardInfo d)
    {
        var k = d.Kpis;
        Kpis.Clear();
        Kpis.Add(new KpiCard("Sales", _money(Dec.Parse(k.Sales.Value)),
            ReportMath.Change(Dec.Parse(k.Sales.Value), Dec.Parse(k.Sales.Previous)), true));
        // The invoice count is already an integer, so it is printed directly instead of going
        // through the money formatter.
        Kpis.Add(new KpiCard("Invoices", k.Invoices.Value.ToString(CultureInfo.InvariantCulture),
            ReportMath.Change(k.Invoices.Value, k.Invoices.Previous), true));
        Kpis.Add(new KpiCard("Average bill", _money(Dec.Parse(k.AverageTicket.Value)),
            ReportMath.Change(Dec.Parse(k.AverageTicket.Value), Dec.Parse(k.AverageTicket.Previous)), true));
        if (CanSeeProfit)
        {
            Kpis.Add(new KpiCard("Gross profit", _money(Dec.Parse(k.GrossProfit.Value)),
                ReportMath.Change(Dec.Parse(k.GrossProfit.Value), Dec.Parse(k.GrossProfit.Previous)), true));
            Kpis.Add(new KpiCard("Net profit", _money(Dec.Parse(k.NetProfit.Value)),
                ReportMath.Change(Dec.Parse(k.NetProfit.Value), Dec.Parse(k.NetProfit.Previous)), true));
        }
        Kpis.Add(new KpiCard("Expenses", _money(Dec.Parse(k.Expenses.Value)),
            ReportMath.Change(Dec.Parse(k.Expenses.Value), Dec.Parse(k.Expenses.Previous)), false));
        Kpis.Add(new KpiCard("Purchases", _money(Dec.Parse(k.Purchases.Value)),
            ReportMath.Change(Dec.Parse(k.Purchases.Value), Dec.Parse(k.Purchases.Previous)), false));

        Bars.Clear();
        // Heights are relative, so the tallest day of the range fills the track.
        var heights = ReportMath.Bars(d.SalesByDay.Select(x => Dec.Parse(x.Sales)), 110d);
        // The heights list lines up index by index with SalesByDay, so both must keep the same
        // order.
        for (var i = 0; i < d.SalesByDay.Count; i++)
        {
            var x = d.SalesByDay[i];
            // For a date in yyyy-MM-dd form, characters 8 and 9 are the day of the month. Shorter
            // strings are shown whole.
            var day = x.Date.Length >= 10 ? x.Date[8..10] : x.Date;
            Bars.Add(new BarItem(day, $"{x.Date}: {_money(Dec.Parse(x.Sales))} · {x.Invoices} bills",
                heights[i]));
        }

        Methods.Clear();
        // Payment methods are listed from largest to smallest amount.
        foreach (var m in d.ByPaymentMethod.OrderByDescending(m => Dec.Parse(m.Amount)))
            Methods.Add(new NamedAmount { Name = m.Name, Amount = _money(Dec.Parse(m.Amount)) });

        TopProducts.Clear();
        // Only the first eight products are shown, in the order the server sent them. A quantity
        // of 2.50 prints as "2.5 × Name", and 3.000 prints as "3 × Name".
        foreach (var p in d.TopProducts.Take(8))
            TopProducts.Add(new NamedAmount
            {
                Name = Dec.Parse(p.Qty).ToString("0.##", CultureInfo.InvariantCulture) + " × " + p.Name,
                Amount = _money(Dec.Parse(p.Revenue)),
            });

        Receivable = _money(Dec.Parse(d.Receivable));
        Payable = _money(Dec.Parse(d.Payable));
        CashInHand = _money(Dec.Parse(d.CashInHand));
        // Stock value is hidden without the cost grant, in the same way as the cost column.
        StockValue = CanSeeCost ? _money(Dec.Parse(d.StockValue)) : "—";
    }

    /// <summary>
    /// Receives the generation of the read that called it. When OnGroupChanged calls it, it gets
    /// the current generation, so the dashboard is not reloaded.
    /// </summary>
    private async Task LoadBreakdownAsync(int gen)
    {
        if (!CanSeeBreakdown || !OnSales) return;
        // Each breakdown read also takes its own number, so after two quick grouping changes a
        // late reply for the older grouping is dropped rather than drawn over the newer one.
        var mine = ++_breakdownGen;
        // The range is worked out again here, because a grouping change can come long after the
        // dashboard read.
        var (from, to) = Range();
        try
        {
            var r = await ReportsApi.SalesReportAsync(_app.Api, from, to, Group.Code);
            // The reply is dropped if either a whole new read or a newer grouping read has started
            // since.
            if (gen != _gen || mine != _breakdownGen) return;
            _report = r;
            Rows.Clear();
            foreach (var row in r.Rows) Rows.Add(Map(row));
            var t = r.Totals;
            // This gives, for example, "42 bills · <revenue>", with " · profit <profit>" appended
            // only when the role may see profit.
            TotalsText = $"{t.Invoices} bills · {_money(Dec.Parse(t.Revenue))}"
                       + (CanSeeProfit ? $" · profit {_money(Dec.Parse(t.Profit))}" : "");
        }
        catch (Exception ex) { if (gen == _gen && mine == _breakdownGen) Fail(ex); }
    }

    /// <summary>
    /// An empty label shows as "—". Profit and margin stay blank without the profit grant. A null
    /// margin also stays blank, and any other margin is the server's string followed by "%".
    /// </summary>
    private BreakdownRow Map(SalesReportRow x) => new()
    {
        Label = string.IsNullOrEmpty(x.Label) ? "—" : x.Label,
        Invoices = x.Invoices.ToString(CultureInfo.InvariantCulture),
        Qty = Dec.Parse(x.Qty).ToString("0.##", CultureInfo.InvariantCulture),
        Revenue = _money(Dec.Parse(x.Revenue)),
        Profit = CanSeeProfit ? _money(Dec.Parse(x.Profit)) : "",
        Margin = CanSeeProfit && x.Margin != null ? $"{x.Margin}%" : "",
    };

    // ----- VAT -----

    private void ShowTax(TaxReportInfo t)
    {
        _tax = t;
        TaxRows.Clear();
        // Only the output lines become table rows. Input VAT is shown through the separate
        // purchase, expense and return totals.
        foreach (var l in t.Output)
            TaxRows.Add(new TaxRow
            {
                Name = l.Name,
                Rate = Pct(l.RatePct),
                Taxable = _money(Dec.Parse(l.Taxable)),
                Tax = _money(Dec.Parse(l.Tax)),
            });

        VatOutput = _money(Dec.Parse(t.OutputTotal));
        VatInput = _money(Dec.Parse(t.InputTotal));
        VatPurchases = _money(Dec.Parse(t.Input.Purchases));
        VatExpenses = _money(Dec.Parse(t.Input.Expenses));
        VatReturns = _money(Dec.Parse(t.Input.Returns));

        // A net of −150 shows as 150 under the carry-forward label. Zero or more counts as
        // payable.
        var net = Dec.Parse(t.NetPayable);
        VatNetLabel = net >= decimal.Zero ? "VAT payable to NBR" : "VAT to carry forward";
        VatNet = _money(Math.Abs(net));
    }

    /// <summary>
    /// "15.00" becomes "15%", and "7.50" becomes "7.5%".
    /// </summary>
    private static string Pct(string v) => $"{Dec.Parse(v).ToString("0.##", CultureInfo.InvariantCulture)}%";

    // ----- Stock value -----

    private void ShowStock(StockValuationInfo s)
    {
        // Kept for Export, which needs the unformatted row values.
        _stock = s;
        StockRows.Clear();
        foreach (var r in s.Rows)
            StockRows.Add(new StockValueLine
            {
                Name = string.IsNullOrEmpty(r.Name) ? "—" : r.Name,
                Items = r.Items.ToString(CultureInfo.InvariantCulture),
                Qty = Dec.Parse(r.Qty).ToString("0.##", CultureInfo.InvariantCulture),
                Cost = CanSeeCost ? _money(Dec.Parse(r.CostValue)) : "",
                Retail = _money(Dec.Parse(r.RetailValue)),
                Profit = CanSeeProfit ? _money(Dec.Parse(r.PotentialProfit)) : "",
                Margin = CanSeeProfit ? $"{r.MarginPct}%" : "",
                Days = r.DaysOfStock.HasValue ? $"{r.DaysOfStock} d" : "—",
            });

        // Without the cost or profit grant, the totals show "—", while the row cells are left
        // blank.
        StockQty = Dec.Parse(s.Totals.Qty).ToString("0.##", CultureInfo.InvariantCulture);
        StockCost = CanSeeCost ? _money(Dec.Parse(s.Totals.CostValue)) : "—";
        StockRetail = _money(Dec.Parse(s.Totals.RetailValue));
        StockProfit = CanSeeProfit ? _money(Dec.Parse(s.Totals.PotentialProfit)) : "—";
    }

    // ----- Registers -----

    private async Task LoadRegistersAsync(int gen)
    {
        // Asks for up to 30 shifts after the current cursor. The reply's NextCursor becomes the
        // cursor for the next page.
        var page = await ReportsApi.RegistersAsync(_app.Api, _registerCursor, 30);
        if (gen != _gen) return;
        // Rows are appended rather than replacing the list, which is how "more" extends it.
        foreach (var s in page.Data) Registers.Add(new RegisterLine(s, _money));
        _registerCursor = page.NextCursor;
        HasMoreRegisters = _registerCursor != null;
    }

    /// <summary>
    /// Uses the current generation without incrementing it, so the page is dropped if the section
    /// changes while it loads.
    /// </summary>
    [RelayCommand]
    private async Task MoreRegistersAsync()
    {
        try { await LoadRegistersAsync(_gen); }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Captures the generation without incrementing it, so a new section read discards the reply,
    /// but an ordinary list refresh is not affected.
    /// </summary>
    private async Task OpenRegisterAsync(string id)
    {
        var gen = _gen;
        try
        {
            var s = await ReportsApi.RegisterAsync(_app.Api, id);
            if (gen != _gen) return;
            ShowRegister(s);
        }
        catch (Exception ex) { if (gen == _gen) Fail(ex); }
    }

    /// <summary>An open shift's totals are a partial read (X); a closed one's are final figures (Z),
    /// and the page says so rather than presenting a live draft as a printed return.</summary>
    private void ShowRegister(RegisterSession s)
    {
        // Any status other than "open" is treated as a closed shift with final figures.
        var closed = s.Status != "open";
        RegisterTitle = (closed ? "Z report" : "X report (still open)")
                      + (string.IsNullOrEmpty(s.UserName) ? "" : $" · {s.UserName}");

        RegisterDetail.Clear();
        void Add(string name, string amount) => RegisterDetail.Add(new() { Name = name, Amount = amount });
        Add("Opened", RegisterLine.When(s.OpenedAt, "d MMM yyyy, h:mm tt"));
        if (closed) Add("Closed", RegisterLine.When(s.ClosedAt, "d MMM yyyy, h:mm tt"));
        Add("Opening cash", _money(Dec.Parse(s.OpeningCash)));

        foreach (var t in s.Totals)
        {
            Add(t.MethodName + " received", _money(Dec.Parse(t.Received)));
            // Paid-out lines appear only when they are non-zero, and they are shown with a leading
            // minus sign.
            if (Dec.Parse(t.PaidOut) != decimal.Zero)
                Add(t.MethodName + " paid out", "−" + _money(Dec.Parse(t.PaidOut)));
        }
        // Any movement type other than "cash_in" is shown as cash out, with a minus sign.
        foreach (var mv in s.Movements)
            Add((mv.Type == "cash_in" ? "Cash in: " : "Cash out: ") + mv.Reason,
                (mv.Type == "cash_in" ? "" : "−") + _money(Dec.Parse(mv.Amount)));

        Add("Expected cash", _money(Dec.Parse(s.ExpectedCash)));
        if (s.CountedCash != null) Add("Counted cash", _money(Dec.Parse(s.CountedCash)));
        if (s.CashDifference != null)
        {
            var diff = Dec.Parse(s.CashDifference);
            // A difference of −20 shows "Short" with 20, +5 shows "Over" with 5, and 0 shows
            // "Difference" with "None".
            Add(diff < decimal.Zero ? "Short" : diff > decimal.Zero ? "Over" : "Difference",
                diff == decimal.Zero ? "None" : _money(Math.Abs(diff)));
        }
        RegisterNote = string.IsNullOrWhiteSpace(s.ClosingNote) ? null : "Note: " + s.ClosingNote;
        Register = s;
    }

    [RelayCommand]
    private async Task PrintRegisterAsync()
    {
        // The session is captured once, so changing the selection during the print does not mix
        // two shifts.
        var s = Register;
        if (s == null) return;
        try
        {
            // PrintedAt is the current UTC time in the ISO 8601 round-trip "o" format.
            var job = _app.Planner().RegisterReport(new RegisterReportDoc
            {
                BusinessName = _access.BusinessName,
                // The shift's own cashier, as the server names them.
                CashierName = s.UserName,
                Session = s,
                PrintedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            }, onRequest: true);
            // A false result from SendAsync is reported as no printer being set up. An exception
            // takes the catch branch instead.
            if (!await AppServices.SendAsync(_app.Printer(), job))
            {
                MessageIsError = true;
                Message = "Nothing was printed: set up a receipt printer in Settings.";
                return;
            }
            // The toast names X for an open shift and Z for any other status, matching the title
            // in ShowRegister.
            _shell.ShowToast((s.Status == "open" ? "X" : "Z") + " report sent to the printer.");
        }
        catch (Exception ex)
        {
            MessageIsError = true;
            Message = "The report did not print: " + ex.Message;
        }
    }

    /// <summary>
    /// Refresh repeats the full read for the current section, with a new generation.
    /// </summary>
    [RelayCommand] private Task RefreshAsync() => LoadAsync();

    /// <summary>
    /// Every flag bound to the section is raised at once, an old message is cleared, and a new read
    /// starts.
    /// </summary>
    partial void OnSectionChanged(string value)
    {
        // Every flag the page binds to the section changes with it.
        foreach (var name in new[] { nameof(OnSales), nameof(OnVat), nameof(OnStock), nameof(OnRegisters), nameof(UsesPeriod), nameof(CanExport) })
            OnPropertyChanged(name);
        Message = null;
        _ = LoadAsync();
    }
    // Each of these loads on its own, so a control binding them directly must not also
    // call LoadAsync; the dashboard follows the period and a breakdown grouping independently.
    partial void OnPeriodChanged(string value) => _ = LoadAsync();
    /// <summary>
    /// A grouping change reloads only the breakdown, and it does not increment _gen, so a dashboard
    /// read that is in flight is still accepted.
    /// </summary>
    partial void OnGroupChanged(CodeChoice value) => _ = LoadBreakdownAsync(_gen);
    /// <summary>
    /// A stock grouping change starts a full read, which only the Stock tab sends to the server.
    /// </summary>
    partial void OnStockGroupChanged(CodeChoice value) => _ = LoadAsync();
    /// <summary>
    /// Clearing the selection opens nothing.
    /// </summary>
    partial void OnSelectedRegisterChanged(RegisterLine? value)
    {
        if (value != null) _ = OpenRegisterAsync(value.Session.Id);
    }

    /// <summary>The path of the last file saved by the export.</summary>
    public string? LastExport { get; private set; }

    /// <summary>
    /// Exactly one table is chosen, according to the current section. VAT is exported whenever a
    /// tax reply exists, while stock and sales need at least one row.
    /// </summary>
    [RelayCommand]
    private void Export()
    {
        (string Name, List<string> Headers, IEnumerable<IEnumerable<string>> Rows)? table = null;

        if (OnVat && _tax != null)
        {
            var t = _tax;
            // Cells hold the server's raw strings rather than formatted money, so the CSV keeps
            // plain numbers.
            var rows = t.Output.Select(l => (IEnumerable<string>)new[]
                { "Output: " + l.Name, l.RatePct, l.Taxable, l.Tax }).ToList();
            // The input lines fill only the first and last columns. The null cells stand for empty
            // Rate and Taxable columns.
            rows.Add(new[] { "Input: purchases", null, null, t.Input.Purchases });
            rows.Add(new[] { "Input: expenses", null, null, t.Input.Expenses });
            rows.Add(new[] { "Input: returns", null, null, t.Input.Returns });
            rows.Add(new[] { "Net payable", null, null, t.NetPayable });
            table = ($"vat-{t.From}-to-{t.To}",
                ["Line", "Rate %", "Taxable", "VAT"], rows);
        }
        else if (OnStock && _stock is { Rows.Count: > 0 } s)
        {
            // "Cost value" is inserted at index 3, just before "Retail value", matching the
            // cells.Insert(3) below; the two must change together.
            var headers = new List<string> { StockGroup.Label, "Products", "Qty", "Retail value", "Days of stock" };
            if (CanSeeCost) headers.Insert(3, "Cost value");
            if (CanSeeProfit) headers.AddRange(["Potential profit", "Margin %"]);
            var rows = s.Rows.Select(r =>
            {
                var cells = new List<string>
                {
                    r.Name, r.Items.ToString(CultureInfo.InvariantCulture), r.Qty, r.RetailValue,
                    r.DaysOfStock?.ToString(CultureInfo.InvariantCulture)!,
                };
                if (CanSeeCost) cells.Insert(3, r.CostValue);
                if (CanSeeProfit) cells.AddRange([r.PotentialProfit, r.MarginPct]);
                return (IEnumerable<string>)cells;
            });
            // The stock read is always "right now", so the file name carries today's date instead
            // of a period.
            table = ($"stock-value-by-{StockGroup.Code}-{DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}", headers, rows);
        }
        else if (OnSales && _report is { Rows.Count: > 0 } r)
        {
            // The optional profit columns are appended in the same order as the cells below.
            var headers = new List<string> { Group.Label, "Bills", "Qty", "Revenue", "VAT" };
            if (CanSeeProfit) headers.AddRange(["Cost", "Profit", "Margin %"]);
            var rows = r.Rows.Select(x =>
            {
                var cells = new List<string>
                    { x.Label, x.Invoices.ToString(CultureInfo.InvariantCulture), x.Qty, x.Revenue, x.Tax };
                if (CanSeeProfit) cells.AddRange([x.Cost, x.Profit, x.Margin]);
                return (IEnumerable<string>)cells;
            });
            table = ($"sales-by-{Group.Code}-{r.From}-to-{r.To}", headers, rows);
        }
        // Reached on the Registers tab, or when the chosen section has no reply or no rows.
        if (table == null)
        {
            _shell.ShowToast("Nothing to export for this period.");
            return;
        }

        try
        {
            // Files go into a "Bramemex reports" folder under the user's personal folder. The
            // folder is created if it is missing.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "Bramemex reports");
            Directory.CreateDirectory(dir);
            // A second export with the same name overwrites the earlier file, because WriteAllText
            // replaces existing content.
            var path = Path.Combine(dir, table.Value.Name + ".csv");
            // Csv.Build already starts with the byte-order mark, so the encoding adds none.
            File.WriteAllText(
                path,
                Csv.Build(table.Value.Headers, table.Value.Rows),
                new UTF8Encoding(false));

            LastExport = path;
            _shell.ShowToast("Saved to " + path);
            // Opens the folder through the shell. Any failure here is ignored, since the file is
            // already saved.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true }); }
            catch { /* the file is saved; opening the folder is a courtesy */ }
        }
        catch (Exception ex)
        {
            MessageIsError = true;
            Message = "Could not save the file: " + ex.Message;
        }
    }

    /// <summary>
    /// Session-expired and upgrade-required errors go to the shell. A 403 becomes a role message,
    /// other API errors show their own text, an HTTP failure is reported as no connection, and
    /// anything else shows its message.
    /// </summary>
    private void Fail(Exception e)
    {
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        Message = e switch
        {
            ApiException a when a.Status == 403 => "Your role does not allow viewing these reports.",
            ApiException a => a.Message,
            HttpRequestException => "No internet connection. Reports need the internet.",
            _ => e.Message,
        };
    }
}

/// <summary>
/// Each row holds text already formatted for the breakdown grid. Profit and Margin are empty
/// strings when the role may not see profit.
/// </summary>
public sealed class BreakdownRow
{
    public string Label { get; set; } = "";
    public string Invoices { get; set; } = "";
    public string Qty { get; set; } = "";
    public string Revenue { get; set; } = "";
    public string Profit { get; set; } = "";
    public string Margin { get; set; } = "";
}
