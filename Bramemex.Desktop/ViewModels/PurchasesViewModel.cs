/*
 * Drives a purchases screen: a paged list of supplier invoices, filtered by search text and a
 * due-only flag, plus a side panel for recording a new purchase. LoadAsync fills the payment
 * methods and then the first page. ReloadAsync resets the cursor and bumps _listGen, so
 * LoadPageAsync drops pages that belong to an older search. The panel collects a supplier, item
 * lines picked from a debounced item search, and an optional payment. SaveAsync runs Validate,
 * posts the purchase, shows a toast through the shell, reloads the list and asks sync to refresh
 * the catalogue, while Problem and Fail turn exceptions into messages.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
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

namespace Bramemex.Desktop.ViewModels;

/// Buying / Purchases — the supplier invoices you have bought, and recording a new one.
public sealed partial class PurchasesViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    /// <summary>
    /// Formats a decimal amount for display; used for the panel total, each list row and the amount
    /// still due in the save toast.
    /// </summary>
    private readonly Func<decimal, string> _money;

    /// <summary>
    /// Replaced on every search keystroke, and cancelling the old one stops its pending delay.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// The same for the item search, but its token also cancels the API call in flight and is
    /// checked again before results are shown.
    /// </summary>
    private CancellationTokenSource? _itemCts;
    /// <summary>
    /// Cursor for the next page; null means the next load starts from the top, and a page without a
    /// next cursor leaves it null and turns HasMore off.
    /// </summary>
    private string? _cursor;
    // A reload takes a new generation, so a page still on its way for the old search or filter is dropped.
    private int _listGen;

    public ObservableCollection<PurchaseListRow> Rows { get; } = new();
    public ObservableCollection<ContactItem> Suppliers { get; } = new();
    public ObservableCollection<PosItem> ItemResults { get; } = new();
    public ObservableCollection<PurchaseLineVm> Lines { get; } = new();
    public ObservableCollection<PaymentMethod> Methods { get; } = new();

    [ObservableProperty] private string? _search;
    [ObservableProperty] private bool _dueOnly;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    [ObservableProperty] private bool _panelOpen;
    [ObservableProperty] private ContactItem? _supplier;
    [ObservableProperty] private string? _itemSearch;
    [ObservableProperty] private string? _refNo;
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private string? _paidNow;
    [ObservableProperty] private bool _receiveNow = true;
    [ObservableProperty] private PaymentMethod? _method;
    [ObservableProperty] private string? _panelError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _busy;

    public PurchasesViewModel(AppServices app, MainWindowViewModel shell, TillProfile access, Func<decimal, string> money)
    {
        _app = app;
        _shell = shell;
        _access = access;
        _money = money;
    }

    /// Defence in depth — the server is the real gate and returns 403 regardless.
    public bool CanCreate => _access.Can("purchases.create");
    public bool CanChangeStatus => _access.Can("purchases.update_status");
    /// <summary>
    /// Either permission is enough; with neither, SaveAsync sends no payments even when PaidNow
    /// holds an amount.
    /// </summary>
    public bool CanPayNow => _access.Can("purchases.payments") || _access.Can("payments.create");

    /// <summary>
    /// Computed, so LoadPageAsync raises its change by hand when Loading flips.
    /// </summary>
    public bool IsEmpty => !Loading && Rows.Count == 0;
    public bool HasLines => Lines.Count > 0;

    // Search and the due filter reload from the top; search waits for typing to pause.
    partial void OnSearchChanged(string? value)
    {
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        // Only the last change within 300 ms survives: typing "abc" quickly cancels the delays for
        // "a" and "ab". The continuation runs on the thread pool, so the reload is posted to the
        // UI thread because it touches Rows; ReloadAsync reads Search when it runs.
        Task.Delay(300, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            Dispatcher.UIThread.Post(() => _ = ReloadAsync());
        }, TaskScheduler.Default);
    }

    partial void OnDueOnlyChanged(bool value) => _ = ReloadAsync();
    partial void OnSupplierChanged(ContactItem? value) => PanelError = null;

    partial void OnItemSearchChanged(string? value)
    {
        _itemCts?.Cancel();
        var cts = _itemCts = new CancellationTokenSource();
        // An empty box cancels any pending search and clears the results at once.
        if (string.IsNullOrWhiteSpace(value))
        {
            ItemResults.Clear();
            return;
        }

        Task.Delay(250, cts.Token).ContinueWith(async t =>
        {
            if (t.IsCanceled) return;
            try
            {
                var items = await _app.Api.SearchAsync(value!.Trim(), cts.Token);
                Dispatcher.UIThread.Post(() =>
                {
                    // A newer keystroke may have cancelled after the results arrived; checking
                    // again on the UI thread keeps stale results off the list.
                    if (cts.IsCancellationRequested) return;
                    ItemResults.Clear();
                    // Only the first eight matches are offered.
                    foreach (var i in items.Take(8)) ItemResults.Add(i);
                });
            }
            catch (Exception) { }
        }, TaskScheduler.Default);
    }

    public async Task LoadAsync()
    {
        try
        {
            // Only active methods are kept. The default is the first cash method, else the first
            // method, else null.
            foreach (var m in (await _app.Api.PaymentMethodsAsync()).Where(m => m.IsActive)) Methods.Add(m);
            Method = Methods.FirstOrDefault(m => m.Type == "cash") ?? Methods.FirstOrDefault();
        }
        catch (Exception) { }

        // Runs even when the methods could not be fetched.
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _cursor = null;
        // "Load more" hides until the new first page is back, so it cannot fetch that page twice.
        HasMore = false;
        Rows.Clear();
        _listGen++;
        await LoadPageAsync();
    }

    [RelayCommand]
    private Task LoadMoreAsync() => LoadPageAsync();

    private async Task LoadPageAsync()
    {
        // If ReloadAsync starts meanwhile, this call skips adding rows, reporting errors and
        // clearing Loading, because the newer load owns them.
        var gen = _listGen;
        Loading = true;
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // Search, DueOnly and _cursor are read at call time.
            var page = await BuyingApi.PurchasesAsync(_app.Api, Search, DueOnly, _cursor);
            if (gen != _listGen) return;
            foreach (var r in page.Data) Rows.Add(new PurchaseListRow(r, _money, CanChangeStatus));
            _cursor = page.NextCursor;
            HasMore = _cursor is not null;
        }
        catch (Exception e) { if (gen == _listGen) Fail(e); }
        finally
        {
            if (gen == _listGen)
            {
                Loading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    // --- new purchase ------------------------------------------------------------

    [RelayCommand]
    private async Task NewAsync()
    {
        // Without create permission the panel does not open.
        if (!CanCreate) return;

        Lines.Clear();
        ItemResults.Clear();
        // Clearing these also runs their change handlers: ItemSearch = null cancels any pending
        // item search, and Supplier = null clears PanelError.
        Supplier = null;
        ItemSearch = null;
        RefNo = null;
        PaidNow = null;
        ReceiveNow = true;
        PanelError = null;
        // Shows the zero total of the now empty line list before the panel opens.
        Recalc();
        PanelOpen = true;

        try
        {
            Suppliers.Clear();
            // Up to 200 suppliers, fetched each time the panel opens; the list is cleared first so
            // repeated opens do not duplicate entries.
            foreach (var c in (await ContactsApi.ContactsAsync(_app.Api, "supplier", null, false, null, 200)).Data) Suppliers.Add(c);
        }
        catch (Exception e) { PanelError = Problem(e, "see suppliers"); }
    }

    [RelayCommand]
    private void ClosePanel() => PanelOpen = false;

    /// Picking an item the purchase already carries just adds one more unit.
    [RelayCommand]
    private void AddItem(PosItem? item)
    {
        if (item is null) return;

        var existing = Lines.FirstOrDefault(l => l.Item.VariationId == item.VariationId);
        if (existing is not null)
        {
            // Qty is text, and unparsable text counts as 0, so it becomes "1". "3" becomes "4",
            // and "1,250" (thousands separators are allowed) becomes "1251".
            existing.Qty = ((decimal.TryParse(existing.Qty, NumberStyles.Number, CultureInfo.InvariantCulture, out var q) ? q : 0m) + 1m).ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            Lines.Add(new PurchaseLineVm(this, item));
        }

        ItemSearch = null;
        ItemResults.Clear();
        PanelError = null;
        Recalc();
    }

    public void RemoveLine(PurchaseLineVm l)
    {
        Lines.Remove(l);
        Recalc();
    }

    /// Totals are the server's to make — this only lets you see what you are about to send.
    public void Recalc()
    {
        // Sums each line's Total and formats it; HasLines is computed, so its change is raised
        // here too.
        TotalText = _money(Lines.Sum(l => l.Total));
        OnPropertyChanged(nameof(HasLines));
    }

    /// <summary>
    /// Returns the first problem found as a message for the panel, or null when the purchase can be
    /// sent. The checks run in order, so the supplier is checked before the lines and the lines
    /// before the payment.
    /// </summary>
    public string? Validate()
    {
        if (Supplier is null) return "Choose the supplier.";
        if (Lines.Count == 0) return "Add at least one item.";

        foreach (var l in Lines)
        {
            // For tracked items, the serial count must match the trimmed Qty text exactly, so Qty
            // "3" needs three serials. This runs before the quantity parse.
            if (l.Tracked && l.Serials.Count.ToString(CultureInfo.InvariantCulture) != l.Qty.Trim())
                return $"{l.Name}: enter {l.Qty.Trim()} IMEI / serial numbers, one for each unit.";

            if (!decimal.TryParse(l.Qty, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                return $"Enter a quantity for {l.Name}.";
            // A cost of zero is accepted; a negative cost is not.
            if (!decimal.TryParse(l.UnitCost, NumberStyles.Number, CultureInfo.InvariantCulture, out var cost) || cost < 0)
                return $"Enter the cost of {l.Name}.";
        }

        // A blank amount means nothing paid now. A positive amount needs a method; zero does not.
        if (!string.IsNullOrWhiteSpace(PaidNow))
        {
            if (!decimal.TryParse(PaidNow, NumberStyles.Number, CultureInfo.InvariantCulture, out var paid) || paid < 0)
                return "The amount paid must be a number.";
            if (paid > 0 && Method is null) return "Choose how it was paid.";
        }

        // The purchase is booked to this warehouse, taken from local settings.
        if (_app.Settings.WarehouseId is null)
            return "This PC has no warehouse yet. Open Sell once while online.";

        return null;
    }

    /// <summary>
    /// Busy is true while a save runs, and NotifyCanExecuteChangedFor disables Save so one click
    /// cannot post twice.
    /// </summary>
    private bool CanSave() => !Busy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        PanelError = Validate();
        if (PanelError is not null) return;

        Busy = true;
        try
        {
            // Validate has already checked this text; blank text leaves paid at 0.
            decimal.TryParse(PaidNow, NumberStyles.Number, CultureInfo.InvariantCulture, out var paid);

            // A payment goes out only for a positive amount and when the role may pay; the amount
            // is sent as an invariant string.
            object[] payments = paid > 0 && CanPayNow
                ? new object[] { new { methodId = Method!.Id, amount = paid.ToString(CultureInfo.InvariantCulture) } }
                : Array.Empty<object>();

            // status "received" adds stock now; "ordered" waits for ReceiveAsync.
            var created = await BuyingApi.CreatePurchaseAsync(_app.Api, new
            {
                contactId = Supplier!.Id,
                warehouseId = _app.Settings.WarehouseId,
                refNo = string.IsNullOrWhiteSpace(RefNo) ? null : RefNo.Trim(),
                status = ReceiveNow ? "received" : "ordered",
                lines = Lines.Select(l => new
                {
                    variationId = l.Item.VariationId,
                    // Validate accepted "1,250"; the numbers go out invariant ("1250").
                    qty = decimal.Parse(l.Qty, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                    unitCost = decimal.Parse(l.UnitCost, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                    serials = l.Tracked ? l.Serials : null,
                }).ToArray(),
                payments,
            });

            // DueTotal comes back as text. With due at 0 the toast says "paid in full"; with due
            // above 0 it shows the formatted amount still owed.
            var due = Dec.Parse(created.DueTotal);
            _shell.ShowToast(ReceiveNow
                ? $"{created.Number} saved — stock added{(due > 0 ? ", " + _money(due) + " still due." : ", paid in full.")}"
                : $"{created.Number} ordered — mark it received when the goods arrive.");
            PanelOpen = false;
            // Reloads from the top so the new purchase appears in the list.
            await ReloadAsync();
            // Sync may be null, and the refresh is started without waiting for it.
            _app.Sync?.RefreshCatalogAsync(); // stock and cost changed — refresh the local catalogue
        }
        catch (Exception e) { PanelError = Problem(e, "record purchases"); }
        finally { Busy = false; }
    }

    /// Ordered -> received; the server moves the stock.
    [RelayCommand]
    private async Task ReceiveAsync(PurchaseListRow? row)
    {
        // Rows that cannot be received are ignored.
        if (row is null || !row.CanReceive) return;
        try
        {
            await BuyingApi.SetPurchaseStatusAsync(_app.Api, row.Row.Id, "received");
            _shell.ShowToast($"{row.Row.Number} received — stock added.");
            await ReloadAsync();
            _app.Sync?.RefreshCatalogAsync();
        }
        catch (Exception e)
        {
            // Shown on the list message rather than in PanelError, since receiving happens from
            // the list.
            MessageIsError = true;
            Message = Problem(e, "receive purchases");
        }
    }

    // --- errors ------------------------------------------------------------------

    private static string Problem(Exception e, string what) => e switch
    {
        ApiException api => api.Status == 403 ? $"Your role does not allow you to {what}." : api.Plain,
        System.Net.Http.HttpRequestException => "No internet connection.",
        TaskCanceledException => "Bramemex did not answer in time. Try again.",
        _ => e.Message,
    };

    /// A dead session or an old client is handed to the shell instead of shown here.
    private void Fail(Exception e)
    {
        // Used for list loading. Other errors go through Problem, which turns a 403 into a role
        // message naming the action, another API error into its plain text, a failed request into
        // "No internet connection", a timeout into a retry hint, and anything else into its own
        // message.
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        Message = Problem(e, "view purchases");
    }
}
