/*
 * Runs the restaurant till screen against the server API, which owns all order state: the view
 * model only mirrors what each call returns. LoadAsync fetches the menu and printers, then
 * RefreshAsync rebuilds the table tiles and the list of open orders that are not dine-in, and
 * reloads the order on screen; a 10-second timer repeats the refresh while the shell still shows
 * this page. Every call that returns an order passes it to Show, the one place that fills Order,
 * Lines and Subtotal and decides whether the bill summary is stale. Send, Bill and Settle print
 * kitchen tickets, the pre-bill and receipts after the server call succeeds. A print failure is
 * reported in Status without undoing that call, while server or connection errors go through Fail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core;
using Bramemex.Core.Api;
using Bramemex.Core.Pos;
using Bramemex.Core.Printing;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money = Bramemex.Core.Money;

namespace Bramemex.Desktop.ViewModels;

/// <summary>The restaurant terminal: a floor plan, the open orders and one order's bill.</summary>
public sealed partial class RestaurantViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly PosViewModel _pos;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Item waiting for its modifier choice; set by PickItemAsync and cleared by
    /// ConfirmOptionsAsync or CancelOptions.
    /// </summary>
    private PosItem? _pending;

    public RestaurantViewModel(AppServices app, MainWindowViewModel shell, PosViewModel pos)
    {
        _app = app;
        _shell = shell;
        _pos = pos;
        // HasLines is computed, so it needs a manual change notice whenever Lines changes.
        Lines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLines));
        // The till's method list lives on the POS view model and can be reloaded there, so the
        // picker is re-chosen each time it changes.
        _pos.Methods.CollectionChanged += (_, _) => KeepMethod();
    }

    public bool HasLines => Lines.Count > 0;

    // The till's payment methods.
    public ObservableCollection<PaymentMethod> Methods => _pos.Methods;

    /// <summary>
    /// Empty until LoadAsync succeeds, so an item picked before then has no modifier sets and is
    /// added directly.
    /// </summary>
    private RestaurantMenu _menu = new();
    /// <summary>
    /// Stays empty if PrintersAsync failed; every ticket then goes to the app's default kitchen
    /// printer.
    /// </summary>
    private List<PrinterInfo> _printers = [];

    // The floor: every table, with a tile coloured by what is happening at it.
    public ObservableCollection<TableTile> Tables { get; } = [];
    /// <summary>
    /// Open takeaway and other orders that are not dine-in, which have no table tile.
    /// </summary>
    public ObservableCollection<CounterOrder> Counter { get; } = [];

    // The open order bill.
    [ObservableProperty] private RestaurantOrder? _order;
    [ObservableProperty] private string? _orderTitle;

    public bool HasOrder => Order is not null;

    public ObservableCollection<ResultViewModel> Results { get; } = [];
    public ObservableCollection<OrderLineRow> Lines { get; } = [];

    [ObservableProperty] private string? _search;
    [ObservableProperty] private string _subtotal = "";
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _statusIsError;

    // Modifiers are chosen before the row is made, and only when the item has any.
    [ObservableProperty] private bool _choosingOptions;
    [ObservableProperty] private string? _optionsTitle;
    public ObservableCollection<OptionChoice> Options { get; } = [];

    // The bill, and how Settle is paid.
    [ObservableProperty] private string? _billText;
    [ObservableProperty] private PaymentMethod? _method;
    /// <summary>
    /// Kept separately from Method so the last choice survives Method being reset to null.
    /// </summary>
    private string? _methodId;
    /// <summary>
    /// Stored by BillAsync but never read by SettleAsync, which fetches a fresh total.
    /// </summary>
    private PreBill? _preBill;

    /// <summary>
    /// Parsed when a table is opened; text that is not a number gives 1 guest, and 0 or a negative
    /// number is raised to 1.
    /// </summary>
    [ObservableProperty] private string _guests = "2";

    partial void OnOrderChanged(RestaurantOrder? value) => OnPropertyChanged(nameof(HasOrder));

    /// <summary>
    /// Results are rebuilt on every change, with at most 24 hits; the price shown is SellPrice for
    /// items whose tax type is "exclusive" and SellPriceIncTax otherwise.
    /// </summary>
    partial void OnSearchChanged(string? value)
    {
        Results.Clear();
        if (string.IsNullOrWhiteSpace(value) || _app.Sync is null) return;
        foreach (PosItem item in _app.Sync.Search(value, 24))
            Results.Add(new ResultViewModel(new ShelfRow(item, null),
                _pos.Money(Money.Dec.Parse(item.TaxType == "exclusive" ? item.SellPrice : item.SellPriceIncTax))));
    }

    // Tracks the picker by id, so a refresh does not wipe the choice the cashier just made.
    partial void OnMethodChanged(PaymentMethod? value)
    {
        if (value is not null) _methodId = value.Id;
    }

    /// <summary>
    /// Acts only when nothing is chosen. If the remembered id is no longer in the list,
    /// FirstOrDefault yields null and the picker stays empty rather than jumping to another method.
    /// </summary>
    private void KeepMethod()
    {
        if (Method is null && Methods.Count > 0)
            Method = _methodId is null
                ? Methods.First()
                : Methods.FirstOrDefault(m => m.Id == _methodId);
    }

    public async Task LoadAsync()
    {
        // Picks the first method before any awaits, so the picker is filled even if the load
        // fails.
        Method = Methods.FirstOrDefault();
        try
        {
            _menu = await _app.Api.MenuAsync();
            // Only an ApiException from the printer list is ignored; any other exception skips
            // RefreshAsync and reaches Fail.
            try { _printers = await _app.Api.PrintersAsync(); } catch (ApiException) { }
            await RefreshAsync();
        }
        catch (Exception e) { Fail(e); }
        // The timer starts even when the first load failed, so the floor keeps retrying every 10
        // seconds, and stops once the shell shows another page.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // The tick stops the timer once the shell has moved to another page, so a hidden screen
        // stops polling.
        _timer.Tick += async (_, _) => { if (_shell.Page != this) _timer?.Stop(); else await RefreshAsync(); };
        _timer.Start();
    }

    // Reports how a call to the server failed, so a dead connection can be told apart from
    // a refusal by the server.
    private void Fail(Exception e)
    {
        // Leaves any earlier message replaced, so the latest failure is the one shown.
        StatusIsError = true;
        if (e is ApiException)
            Status = e.Message;
        else
            Status = "No internet connection. Restaurant orders need the internet.";
    }

    /// <summary>
    /// Tables and Counter are cleared and rebuilt on every call. If the floor plan loads but the
    /// open orders call throws, the tiles are new while Counter keeps its old entries. A table
    /// status such as "bill_printed" is shown as "bill printed". An order with 3 guests and 2 ready
    /// lines shows "3 guests · subtotal · 2 ready".
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            FloorPlan plan = await _app.Api.FloorPlanAsync();
            Tables.Clear();
            foreach (PlanTable t in plan.Floors.SelectMany(f => f.Tables))
                Tables.Add(new TableTile
                {
                    Table = t,
                    Status = t.Status.Replace('_', ' '),
                    Detail = t.Order is null
                        ? $"{t.Seats} seats"
                        : $"{t.Order.Guests} guests · {_pos.Money(Money.Dec.Parse(t.Order.Subtotal))}"
                            + (t.Order.ReadyCount > 0 ? $" · {t.Order.ReadyCount} ready" : ""),
                });

            var open = await _app.Api.OpenOrdersAsync();
            Counter.Clear();
            foreach (RestaurantOrder o in open.Where(o => o.OrderType != "dine_in"))
                Counter.Add(new CounterOrder
                {
                    Order = o,
                    Title = $"#{o.Number} {o.OrderType}",
                    Total = _pos.Money(Money.Dec.Parse(o.Subtotal)),
                });

            // Reloading the shown order picks up changes made from other terminals; Show drops it
            // if it is no longer open.
            if (Order is not null) Show(await _app.Api.OrderAsync(Order.Id));
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Order is read before being replaced so the version check below can compare the old and new
    /// orders. If there was no previous order, the id comparison is already true and the version is
    /// never read.
    /// </summary>
    private void Show(RestaurantOrder o)
    {
        RestaurantOrder? before = Order;
        // A paid or void order no longer needs a bill, so the till goes back to the floor.
        if (o.Status != "open")
        {
            Order = null;
            Lines.Clear();
            return;
        }
        Order = o;
        OrderTitle = (o.TableName is null ? o.OrderType : $"Table {o.TableName}") + $"  #{o.Number}";
        Lines.Clear();
        // Cancelled lines are hidden; a "new" line is labelled "not sent".
        foreach (RestaurantOrderLine l in o.Lines.Where(l => l.Status != "cancelled"))
            Lines.Add(new OrderLineRow
            {
                Line = l,
                Total = _pos.Money(Money.Dec.Parse(l.LineTotal)),
                State = l.Status == "new" ? "not sent" : l.Status,
            });
        Subtotal = _pos.Money(Money.Dec.Parse(o.Subtotal));
        // The previous bill summary is cleared when the lines it was built from may have
        // changed: another order, or a new version of this one.
        if (before?.Id != o.Id || before.Version != o.Version) BillText = null;
    }

    // ----- Floor ------------------------------------------------------- //

    [RelayCommand]
    private async Task OpenTableAsync(TableTile? tile)
    {
        if (tile is null) return;
        try
        {
            // A table that already has an order reopens it instead of starting a second one.
            if (tile.Table.CurrentOrderId is not null)
            {
                Show(await _app.Api.OrderAsync(tile.Table.CurrentOrderId));
                return;
            }
            // "4" gives 4 guests, "0" gives 1 and "abc" gives 1.
            int guests = int.TryParse(Guests, out int g) ? Math.Max(1, g) : 1;
            Show(await _app.Api.OpenOrderAsync("dine_in", tile.Table.Id, guests));
            // Refreshing turns the tile from free to occupied straight away instead of at the next
            // tick.
            await RefreshAsync();
        }
        catch (Exception e) { Fail(e); }
    }

    [RelayCommand]
    private async Task NewTakeawayAsync()
    {
        try
        {
            // Takeaway orders have no table and one guest; after the refresh they appear in
            // Counter.
            Show(await _app.Api.OpenOrderAsync("takeaway", null, 1));
            await RefreshAsync();
        }
        catch (Exception e) { Fail(e); }
    }

    [RelayCommand]
    private async Task OpenCounterAsync(CounterOrder? c)
    {
        if (c is null) return;
        try { Show(await _app.Api.OrderAsync(c.Order.Id)); }
        catch (Exception e) { Fail(e); }
    }

    // ----- Picking items: modifiers first, then the line ---------------- //

    [RelayCommand]
    private async Task PickItemAsync(PosItem? item)
    {
        // Lines can only be added to an open order shown on screen.
        if (item is null || Order is null) return;

        // The item's modifier sets, from the menu the till downloaded.
        List<ModifierSet> sets = _menu.ModifierSets
            .Where(s => s.ProductIds.Contains(item.ProductId)).ToList();

        // Items without modifier sets skip the picker.
        if (sets.Count == 0)
        {
            await AddAsync(item, []);
            return;
        }

        // Only active options are offered, defaults start selected, and a priced option reads like
        // "Size: Large +money".
        _pending = item;
        Options.Clear();
        foreach (ModifierSet s in sets)
            foreach (ModifierOption o in s.Options.Where(o => o.IsActive))
                Options.Add(new OptionChoice
                {
                    Set = s,
                    Option = o,
                    Selected = o.IsDefault,
                    Label = s.Name + ": " + o.Name
                        + (Money.Dec.Parse(o.Price) > 0 ? $" +{_pos.Money(Money.Dec.Parse(o.Price))}" : ""),
                });
        OptionsTitle = item.Name;
        // The line is not created yet; it waits for ConfirmOptionsAsync.
        ChoosingOptions = true;
    }

    [RelayCommand]
    private async Task ConfirmOptionsAsync()
    {
        if (_pending is null) return;
        // Each set is checked against its own limits. MaxSelect 1 gives "Choose one from Size",
        // MinSelect 2 with no maximum gives "Choose 2+", MinSelect 0 with MaxSelect 3 gives
        // "Choose 0–3". A set with no active options has no group here and is never checked.
        foreach (var group in Options.GroupBy(o => o.Set.Id))
        {
            ModifierSet set = group.First().Set;
            int chosen = group.Count(o => o.Selected);
            if (chosen < set.MinSelect
                || (set.MaxSelect is { } max && chosen > max))
            {
                StatusIsError = true;
                Status = $"Choose {(set.MaxSelect == 1 ? "one" : set.MinSelect + (set.MaxSelect is null ? "+" : "–" + set.MaxSelect))} from {set.Name}.";
                return;
            }
        }
        // The picker closes before the add; _pending is cleared afterwards even when AddAsync
        // reported an error.
        ChoosingOptions = false;
        await AddAsync(_pending, [.. Options.Where(o => o.Selected).Select(o => o.Option.Id)]);
        _pending = null;
    }

    [RelayCommand]
    private void CancelOptions()
    {
        ChoosingOptions = false;
        _pending = null;
    }

    /// <summary>
    /// Assumes an order is shown, which PickItemAsync checked before calling.
    /// </summary>
    private async Task AddAsync(PosItem item, List<string> optionIds)
    {
        try
        {
            RestaurantOrder o = await _app.Api.AddLinesAsync(Order!.Id, new[]
            {
                new OrderLineInput { VariationId = item.VariationId, ModifierOptionIds = optionIds },
            });
            Show(o);
            // Clearing the search also empties Results through OnSearchChanged.
            Search = null;
            Status = null;
            await RefreshAsync();
        }
        catch (Exception e) { Fail(e); }
    }

    // ----- Quantities --------------------------------------------------- //

    // Only a line that has not gone out: a sent ticket is cancelled, never edited.
    [RelayCommand]
    private async Task LessAsync(OrderLineRow? row)
    {
        // Only unsent lines can change. A quantity of 1 drops to 0 and the line is cancelled with
        // a reason; 3 drops to 2 and is set.
        if (row is null || Order is null || !row.IsNew) return;
        try
        {
            decimal q = Money.Dec.Parse(row.Line.Qty) - 1;
            Show(q <= 0
                ? await _app.Api.CancelLineAsync(Order.Id, row.Line.Id, "Removed before sending")
                : await _app.Api.SetLineQtyAsync(Order.Id, row.Line.Id, q.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        catch (Exception e) { Fail(e); }
    }

    [RelayCommand]
    private async Task MoreAsync(OrderLineRow? row)
    {
        if (row is null || Order is null || !row.IsNew) return;
        try
        {
            // The quantity is sent as invariant-culture text, so "2.5" keeps its dot on any
            // locale.
            Show(await _app.Api.SetLineQtyAsync(Order.Id, row.Line.Id,
                (Money.Dec.Parse(row.Line.Qty) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        catch (Exception e) { Fail(e); }
    }

    // ----- Ship, print, pre-bill, settle -------------------------------- //

    /// <summary>Send the order to the kitchens, printing a ticket for each.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        if (Order is null) return;
        try
        {
            // The status reports the ticket count, such as "2 tickets", before printing starts.
            SendResult r = await _app.Api.SendToKitchenAsync(Order.Id);
            Show(r.Order);
            StatusIsError = false;
            Status = $"Sent to the kitchen ({r.Tickets.Count} ticket{(r.Tickets.Count == 1 ? "" : "s")}).";

            // A dead printer must not undo a send the kitchen is cooking from.
            try { await PrintTicketsAsync(r.Tickets, r.Order); }
            catch (Exception e) { StatusIsError = true; Status = "Sent, but a kitchen ticket did not print: " + e.Message; }
        }
        catch (Exception e) { Fail(e); }
    }

    // Once per station printer: a kitchen only ever gets its own lines.
    public async Task PrintTicketsAsync(IEnumerable<Kot> tickets, RestaurantOrder? order = null)
    {
        // Unit price per line is LineTotal divided by Qty, e.g. 15 over 3 gives "5"; zero-quantity
        // lines are skipped to avoid dividing by zero, and without an order the map is null.
        RestaurantOrder? o = order ?? Order;
        var linePrices = o?.Lines.Where(l => Money.Dec.Parse(l.Qty) != 0)
            .ToDictionary(l => l.Id, l => (Money.Dec.Parse(l.LineTotal) / Money.Dec.Parse(l.Qty))
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        PrintPlanner planner = _app.Planner();
        foreach (Kot k in tickets)
        {
            // Only an active printer whose id matches the ticket gets its own network connection,
            // on port 9100 unless the printer sets one; otherwise the app's kitchen printer is
            // used. Tickets print one at a time, and an exception stops the tickets after it.
            PrinterInfo? station = _printers.FirstOrDefault(p => p.Id == k.PrinterId && p.IsActive);
            IReceiptPrinter? printer = station?.Host is null
                ? _app.KitchenPrinter()
                : new NetworkPrinter(station.Host, station.Port ?? 9100);
            await AppServices.SendAsync(printer, planner.Kot(k, station?.Paper, linePrices));
        }
    }

    [RelayCommand]
    private async Task BillAsync()
    {
        if (Order is null) return;
        try
        {
            // Only the first bill in the pre-bill is used for the summary and the printout.
            _preBill = await _app.Api.PreBillAsync(Order.Id);
            BillPreview b = _preBill.Bills[0];
            // Print errors are caught inside PrintPreBillAsync, so the summary below is still
            // shown.
            await PrintPreBillAsync(Order, _preBill);
            // Service and VAT appear only when above zero, e.g. "Subtotal 20.00 · VAT 4.00  →
            // Total 24.00".
            BillText = $"Subtotal {_pos.Money(Money.Dec.Parse(b.Subtotal))}"
                + (Money.Dec.Parse(b.ServiceCharge) > 0 ? $" · Service {_pos.Money(Money.Dec.Parse(b.ServiceCharge))}" : "")
                + (Money.Dec.Parse(b.Tax) > 0 ? $" · VAT {_pos.Money(Money.Dec.Parse(b.Tax))}" : "")
                + $"  →  Total {_pos.Money(Money.Dec.Parse(_preBill.GrandTotal))}";
        }
        catch (Exception e) { Fail(e); }
    }

    // Print the bill on the counter receipt printer: restaurant, table and the lines.
    private async Task PrintPreBillAsync(RestaurantOrder order, PreBill bill)
    {
        try
        {
            // Cancelled lines are left off the printout; the print time is UTC in round-trip "o"
            // format.
            BillPreview b = bill.Bills[0];
            var doc = new PreBillDoc
            {
                BusinessName = _pos.BusinessName,
                TableName = order.TableName,
                OrderNumber = order.Number,
                PrintedAt = DateTimeOffset.UtcNow.ToString("o",
                    System.Globalization.CultureInfo.InvariantCulture),
                Lines = [.. order.Lines
                    .Where(l => l.Status != "cancelled")
                    .Select(l => new PreBillLine
                    {
                        Name = l.Name, Qty = l.Qty, Total = l.LineTotal,
                    })],
                Subtotal = b.Subtotal, ServiceCharge = b.ServiceCharge,
                Tax = b.Tax, Total = bill.GrandTotal,
            };
            await AppServices.SendAsync(_app.Printer(), _app.Planner().PreBill(doc));
        }
        catch (Exception e) { StatusIsError = true; Status = "The bill did not print: " + e.Message; }
    }

    /// <summary>Pay the order. A cash payment opens the drawer.</summary>
    [RelayCommand]
    private async Task SettleAsync()
    {
        if (Order is null) return;
        PaymentMethod? method = Method;
        if (method is null) { StatusIsError = true; Status = "Choose how the customer paid."; return; }

        try
        {
            // The amount charged is this order's total as the server has it now, so a pre-bill
            // printed earlier (for another table, or before more lines) cannot set it.
            string amount = (await _app.Api.PreBillAsync(Order.Id)).GrandTotal;

            // The same fresh total is passed for both amount arguments.
            SettleResult r = await _app.Api.SettleAsync(Order.Id, method.Id, amount, amount);
            StatusIsError = false;
            Status = $"Order #{r.Order.Number} paid ({_pos.Money(Money.Dec.Parse(amount))}).";
            // The paid order is cleared directly instead of through Show.
            Order = null;
            Lines.Clear();

            // One receipt per sale.
            foreach (string saleId in r.SaleIds)
            {
                // One receipt per sale id; the flag is true only for a method of type "cash".
                // Failures are appended so the paid message stays visible.
                try { await _app.PrintReceiptAsync(saleId, method.Type == "cash"); }
                catch (Exception e) { StatusIsError = true; Status += " Receipt did not print: " + e.Message; }
            }
            // Refreshing shows the table as no longer occupied by this order.
            await RefreshAsync();
        }
        catch (Exception e) { Fail(e); }
    }

    [RelayCommand]
    private void Back()
    {
        // Stopping the timer here ends polling at once rather than at the next tick.
        _timer?.Stop();
        _shell.Show(_pos);
    }
}
