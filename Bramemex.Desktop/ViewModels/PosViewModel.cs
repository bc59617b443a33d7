using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Core.Offline;
using Bramemex.Core.Pos;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

public sealed partial class PosViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;

    public PosViewModel(AppServices app, MainWindowViewModel shell)
    {
        _app = app;
        _shell = shell;
        Results.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasResults));
        _app.Scanned += code => Dispatcher.UIThread.Post(() =>
        {
            Search = code;
            SubmitSearchCommand.Execute(null);
        });
    }

    /// <summary>Last catalogue the server sent: the fallback when offline. Essentials only.</summary>
    private SettingsBootstrap _settings = new();

    private PosCart? _cart;
    private CancellationTokenSource? _searchCts;
    private DispatcherTimer? _timer;
    private bool _cartStale;

    public ObservableCollection<ResultViewModel> Results { get; } = [];
    public ObservableCollection<CartLineViewModel> Lines { get; } = [];
    public ObservableCollection<PaymentMethod> Methods { get; } = [];
    public bool HasResults => Results.Count > 0;

    /// <summary>The shop the till is serving, set once the account is read after sign-in.</summary>
    [ObservableProperty] private string _businessName = "";
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string? _search;
    [ObservableProperty] private string _subtotal = "0";
    [ObservableProperty] private string _discount = "0";
    [ObservableProperty] private string _tax = "0";
    [ObservableProperty] private string _total = "0";
    [ObservableProperty] private string _payText = "Pay";
    [ObservableProperty] private bool _hasDiscount;
    [ObservableProperty] private string? _orderDiscountText;
    [ObservableProperty] private PaymentMethod? _selectedMethod;
    [ObservableProperty] private string? _received;
    [ObservableProperty] private string? _reference;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(PayCommand))] private bool _busy;
    [ObservableProperty] private string _change = "";
    [ObservableProperty] private bool _registerOpen = true;
    [ObservableProperty] private string _openingCash = "0";
    /// <summary>Where this till's sales are recorded.</summary>
    [ObservableProperty] private string? _warehouseId;
    [ObservableProperty] private bool _offline;
    [ObservableProperty] private int _pending;
    [ObservableProperty] private string? _syncText;
    public bool HasStatus => Status is not null;
    private SyncEngine? Sync => _app.Sync;
    public bool NeedsReference => SelectedMethod is not null && SelectedMethod.Type != "cash";
    public bool CartIsEmpty => Lines.Count == 0;
    public bool HasLines => Lines.Count > 0;
    public string ItemCountText => Lines.Count == 1 ? "1 item" : Lines.Count + " items";

    public event Action? FocusSearchRequested;
    public void FocusSearch() => FocusSearchRequested?.Invoke();

    public string Money(decimal v)
    {
        // The shop's own currency and precision. The till shows up to the shop's precision
        // and never pads a whole amount with ".00".
        int precision = _settings.General.CurrencyPrecision;
        // A whole amount has no decimals at all: 1500 shows as 1,500, while 12.5 at precision 2
        // shows 12.50.
        return _settings.General.CurrencySymbol + v.ToString("N" + (v == decimal.Truncate(v) ? 0 : precision), CultureInfo.InvariantCulture);
    }
    private string Money(string v) => Money(Dec.Parse(v)); // cart totals and balances come as wire strings

    public async Task LoadAsync()
    {
        UserName = _app.ActorName ?? "";
        BusinessName = _app.Api.Me?.Tenant.Name ?? "";
        if (!Offline)
        {
            try
            {
                var s = await _app.Api.SettingsAsync();
                _settings = s;
                Sync?.SaveSettings(s);  // the catalogue the till keeps for its next start
                _app.Printing = s.Printing;
                _ = CacheReceiptLayoutAsync();
                _ = RefreshServiceStaffAsync();
                _ = RefreshUnitsAsync();

                // The warehouse this till sells from: the one it used last, else the branch's
                // default warehouse, else the first there is.
                var list = await _app.Api.WarehousesAsync(_app.Api.BranchId);
                // The remembered warehouse is kept only if this branch still lists it.
                WarehouseId = list.FirstOrDefault(w => w.Id == _app.Settings.WarehouseId)?.Id
                              ?? list.FirstOrDefault(w => w.IsDefault)?.Id
                              ?? list.FirstOrDefault()?.Id;
                // Remember the chosen one, so a later restart starts where this till left off.
                if (WarehouseId is not null && WarehouseId != _app.Settings.WarehouseId)
                {
                    _app.Settings.WarehouseId = WarehouseId;
                    _app.Settings.Save();
                }

                var methods = (await _app.Api.PaymentMethodsAsync()).Where(m => m.IsActive).ToList();
                Sync?.SaveMethods(methods);
                FillMethods(methods);

                var session = await _app.Api.CurrentRegisterAsync();
                RegisterOpen = session is not null;
            }
            catch (Exception ex) when (SyncEngine.IsOffline(ex) && Sync?.CachedSettings is not null)
            {
                // The cached catalogue is the escape hatch: a dead internet at the busiest hour of the day
                // is not a reason to stop selling.
                Offline = true;
            }
            catch (Exception ex) { Fail(ex); }
        }

        if (Offline)
        {
            // Reached both when the till was already offline and when the online load just failed
            // with a cache.
            _settings = Sync?.CachedSettings ?? new SettingsBootstrap();
            _app.Printing = _settings.Printing;
            WarehouseId = _app.Settings.WarehouseId; // remembered from last online
            FillMethods(Sync?.CachedMethods ?? []);
            RegisterOpen = true; // the till is open until somebody closes it; the server keeps the session
        }

        // The name the shop prefers for itself on screen and on slips; the company name stays on
        // the invoice, which is the law's copy.
        if (!string.IsNullOrEmpty(_settings.General.BusinessName)) BusinessName = _settings.General.BusinessName;

        OnPropertyChanged(nameof(TakesOrders));
        _cart = new PosCart(_settings, Sync?.Pricing) { BranchId = _app.Api.BranchId ?? _app.Api.Me?.CurrentBranchId ?? "" };
        Recalc();
        UpdateSyncText();
        // Subscribed here, once per load, so the count and empty flags follow the lines.
        Lines.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(CartIsEmpty)); OnPropertyChanged(nameof(HasLines)); OnPropertyChanged(nameof(ItemCountText)); };

        // The power watch starts once per run. A second start would write a second shutdown every minute
        // the till is open, which reads as the till powering on and off all day.
        if (Sync is not null  && _app.Settings.DeviceId is not null && _app.Power is null)
        {
            _app.Power = new PowerWatch(Sync.Store, () => DateTimeOffset.UtcNow, PowerInfo.Read, () => PowerInfo.BootTime());
            _app.Power.Start();
        }

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += async (_, _) => { _app.Power?.Tick(); await BackgroundSyncAsync(); };
        _timer.Start();
        _ = BackgroundSyncAsync();
    }

    /// <summary>
    /// Re-reads the catalogue after the back office changes a setting, so a price change there shows here
    /// without signing in again. The cart's own snapshot keeps its rules, because a basket that silently
    /// re-prices while the cashier is looking at it is worse than a stale menu.
    /// </summary>
    public async Task ReloadSetupAsync()
    {
        if (Offline) return;
        try
        {
            var s = await _app.Api.SettingsAsync();
            _settings = s;
            OnPropertyChanged(nameof(TakesOrders));
            Sync?.SaveSettings(s);
            _app.Printing = s.Printing;
            if (!string.IsNullOrEmpty(s.General.BusinessName)) BusinessName = s.General.BusinessName;

            var keep = SelectedMethod?.Id;
            var methods = (await _app.Api.PaymentMethodsAsync()).Where(m => m.IsActive).ToList();
            Sync?.SaveMethods(methods);
            FillMethods(methods);
            SelectedMethod = Methods.FirstOrDefault(m => m.Id == keep) ?? Methods.FirstOrDefault();

            var session = await _app.Api.CurrentRegisterAsync();
            RegisterOpen = session is not null;

            // The open sale is the cashier's work; a setting change does not get to rebuild it.
            if (CartIsEmpty) RebuildCart();
            else _cartStale = true;

            _ = BackgroundSyncAsync(); // anything that waited behind the stale catalogue can go now
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex)) { Offline = true; }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>Recalculates an empty cart under the rules now in force. Called when the catalogue changes.</summary>
    private void RebuildCart()
    {
        _cart = new PosCart(_settings, Sync?.Pricing) { BranchId = _app.Api.BranchId ?? _app.Api.Me?.CurrentBranchId ?? "" };
        _cartStale = false;
        Recalc();
    }

    /// <summary>
    /// How every slip should look, taken from the saved design. A copy is kept in the local
    /// store, so a slip printed with no internet still has the right footer. Best effort:
    /// a slip is never held up for want of the design.
    /// </summary>
    private async Task CacheReceiptLayoutAsync()
    {
        try
        {
            var all = await ManageApi.InvoiceLayoutsAsync(_app.Api);
            // The saved default design wins; with none marked default the first one listed is
            // kept, and with no designs at all the cached copy is left as it was.
            var pick = all.FirstOrDefault(l => l.IsDefault)
                       ?? all.FirstOrDefault();
            if (pick is not null) Sync?.Store.Set("receiptLayout", pick.Config);
        }
        catch (Exception) { /* no internet: the last design used stays on the slips */ }
    }

    private void FillMethods(IEnumerable<PaymentMethod> methods)
    {
        Methods.Clear();
        foreach (var m in methods) Methods.Add(m);
        SelectedMethod = Methods.FirstOrDefault();
    }

    private void UpdateSyncText()
    {
        Pending = Sync?.Pending ?? 0;
        SyncText = Offline
            ? "Offline" + (Pending > 0 ? $" · {Pending} to send" : "")
            : Pending > 0 ? $"{Pending} to send" : null;
    }

    /// <summary>
    /// Runs whenever there is reason to: every half minute and at startup. Idempotent and safe to
    /// call from anywhere. It is also what keeps the till usable when the network is not: failing
    /// quietly, flagging itself offline, and picking up from where it stopped when it returns.
    /// </summary>
    public async Task BackgroundSyncAsync()
    {
        var sync = Sync;
        // The flag keeps a timer tick from starting a second flush while one is still running. It
        // is set before the first await, on the UI thread, so two calls cannot both get past it.
        if (sync is null || _syncing) return;
        _syncing = true;
        try
        {
            // Every sale waiting here is a sale the server has not heard of, and the slip in the
            // cashier's hand says otherwise. Sending is what makes the numbers real.
            var result = await sync.FlushAsync();
            // Nothing further is tried while offline; the next tick starts again from the flush.
            if (result.Offline) { Offline = true; _app.Power?.Network(false); return; }
            if (result.Rejected > 0)
            {
                StatusIsError = true;
                Status = result.Rejected + " offline sale(s) could not be saved. See Sales → Sync report in the back office.";
            }

            // The catalogue comes down once the waiting sales have gone up. An empty queue sends
            // nothing, so only this answer shows the server is reachable.
            await sync.RefreshCatalogAsync();
            _app.Power?.Network(true);

            // Prices update off the server; the open cart takes the new rules and is recalculated.
            try
            {
                var rules = await sync.RefreshPricingAsync();
                // Unlike a settings reload, new pricing is applied to the open cart straight away.
                if (_cart is not null) { _cart.Pricing = rules; Recalc(); }
            }
            catch (ApiException) { /* a stale price is a warning on the report, not a reason to stop the till */ }

            // The offline PIN roster changes day to day and a stale one would leave out a new
            // hire. The till numbers are taken here too, but only on a PC registered as a
            // device; without one there is no device to number under.
            if (_app.Settings.DeviceId is not null)
            {
                try
                {
                    await sync.RefreshRosterAsync();
                    await sync.EnsureNumbersAsync(_app.Settings.DeviceId);
                }
                catch (ApiException) { /* a slightly old roster or numbering is not a reason to stop the till */ }
            }

            // The recovery message shows only when the till was flagged offline before this pass,
            // and never over the warning about refused sales.
            if (Offline) { Offline = false; if (result.Rejected == 0) { StatusIsError = false; Status = "Back online."; } }
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            Offline = true;
            _app.Power?.Network(false);
        }
        catch (SessionExpiredException) { Offline = true; /* nothing to do until someone signs in again */ }
        catch (Exception) { /* The background work may not fail the cashier's till. */ }
        finally
        {
            _syncing = false;
            UpdateSyncText();
        }
    }
    private bool _syncing;

    [RelayCommand]
    private Task SyncNowAsync() => BackgroundSyncAsync();

    private void Fail(Exception e)
    {
        // Either of these means the server will turn back every request this till still means to send.
        // The banner is a detour, not a recovery: everything stays queued and sends itself at sign-in,
        // so the only thing it did was look like the sign-in had gone wrong.
        if (e is SessionExpiredException or UpgradeRequiredException)
        {
            _shell.HandleFatal(e);
            return;
        }

        StatusIsError = true;
        Status = e switch
        {
            ApiException a => a.Message + (a.Errors.Count > 0 ? " — " + string.Join("; ", a.Errors.Select(x => x.Message)) : ""),
            HttpRequestException => "No internet connection.",
            _ => e.Message,
        };
    }

    partial void OnSearchChanged(string? value)
    {
        // Each keystroke cancels the search before it, so a slow earlier reply cannot overwrite
        // newer results.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        if (string.IsNullOrWhiteSpace(value)) { Results.Clear(); return; }

        // A short pause first, so a scanner or a fast typist sends one search, not one per key.
        _ = Task.Delay(220, cts.Token).ContinueWith(async _ =>
        {
            if (cts.IsCancellationRequested) return; // a newer keystroke took over during the pause
            try
            {
                var local = Sync?.Search(value.Trim(), 120);
                // The local list is used whenever it finds something, when offline, or when the
                // till keeps any items at all; the server is asked only when there is no local
                // list or it is empty and online.
                var items = local is not null && (local.Count > 0 || Offline || Sync!.Items.Count > 0)
                    ? local
                    : await _app.Api.SearchAsync(value.Trim(), cts.Token);
                // Checked again after the await: a newer keystroke may have cancelled this search
                // while it was running.
                if (cts.IsCancellationRequested) return;
                Dispatcher.UIThread.Post(() =>
                {
                    Results.Clear();
                    // At most 24 rows are shown, taken from the up to 120 matches the local search
                    // returns.
                    foreach (var row in Shelf.Rows(items).Take(24)) Results.Add(new ResultViewModel(row, PriceOf(row)));
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Dispatcher.UIThread.Post(() => Fail(e)); }
        }, TaskScheduler.Default);
    }

    [RelayCommand]
    private async Task SubmitSearchAsync()
    {
        var term = Search?.Trim();
        if (string.IsNullOrEmpty(term)) return;

        try
        {
            // A barcode that lands on the keyboard while the product list is offline is still met.
            var exact = Sync?.ByCode(term) ?? (Offline ? null : await _app.Api.ByBarcodeAsync(term));
            if (exact is not null) { AddItem(exact); return; }

            // Otherwise the highlighted result, exactly like pressing a row.
            var first = Results.FirstOrDefault();
            if (first is not null) { AddResult(first); return; }

            StatusIsError = true;
            Status = $"No product for \"{term}\".";
        }
        catch (Exception ex) { Fail(ex); }
    }

    private string PriceOf(ShelfRow r) =>
        r.LowPrice == r.HighPrice ? Money(r.LowPrice) : $"{Money(r.LowPrice)} – {Money(r.HighPrice)}";

    [RelayCommand]
    private void AddResult(ResultViewModel? result)
    {
        if (result is null) return;
        if (!result.Row.IsGroup) { AddItem(result.Item); return; }

        // Take every variant the till keeps for the product; the row's own matches only when
        // none is kept locally, since the shelf capped that list.
        var productId = result.Item.ProductId;
        var all = Sync?.Items.Where(i => i.ProductId == productId).ToList();
        var candidates = all is { Count: > 0 } ? (IReadOnlyList<PosItem>)all : result.Row.Matches;
        var matrix = VariantMatrix.Of(candidates);
        var variants = matrix.Rows.SelectMany(r => matrix.Columns.Select(c => matrix.At(r, c))).Where(v => v is not null).ToList();
        // Exactly one distinct price lets the title carry it, and the cells can then show stock
        // alone.
        var samePrice = variants.Select(v => Shelf.Price(v)).Distinct().Count() == 1;

        // variants[0] is read only when samePrice is true, which needs at least one variant.
        VariantTitle = result.Row.Name + (samePrice && !matrix.IsList ? " · " + Money(Shelf.Price(variants[0])) : "");
        VariantHint = "";
        // A catalogue's shapes are often wider than a size grid and would squeeze it to nothing.
        VariantCellWidth = matrix.IsList ? 200 : 84;
        VariantColumns.Clear();
        foreach (var col in matrix.Columns) VariantColumns.Add(col);
        VariantRows.Clear();
        foreach (var r in matrix.Rows)
        {
            var cells = matrix.Columns.Select(c => new VariantCell(matrix.At(r, c))).ToList();
            foreach (var cell in cells) ShowCell(cell, null, samePrice, matrix.IsList);
            VariantRows.Add(new VariantRow(r, cells));
        }
        AsksVariant = true;

        // The quantities come from this till's warehouse, fetched while the picker is already open.
        _variantCts?.Cancel();
        var cts = _variantCts = new CancellationTokenSource();
        _ = LoadVariantStockAsync(productId, samePrice, matrix.IsList, cts.Token);
    }

    private async Task LoadVariantStockAsync(string productId, bool samePrice, bool isList, CancellationToken ct)
    {
        if (Offline || string.IsNullOrEmpty(WarehouseId)) return;
        try
        {
            var stock = await _app.Api.ProductStockAsync(WarehouseId, productId, ct);
            // ToDictionary throws on a repeated VariationId; the catch below then leaves the
            // picker without stock.
            var left = stock.Levels.ToDictionary(l => l.VariationId, l => decimal.Parse(l.Qty, CultureInfo.InvariantCulture));
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return; // the cashier moved on; these numbers are no longer theirs
                foreach (var cell in VariantRows.SelectMany(r => r.Cells)) ShowCell(cell, left, samePrice, isList);
                if (!isList) VariantHint = "Numbers show what is in stock. Click one to add it.";
            });
        }
        catch { /* The picker already works; quantities are a bonus, not the task. */ }
    }

    private void ShowCell(VariantCell cell, Dictionary<string, decimal>? stock, bool samePrice, bool isList)
    {
        if (cell.Item is null) return;
        var price = Money(Shelf.Price(cell.Item));
        // A stock-managed variant missing from the reply counts as 0 left; a variant that is not
        // managed shows no number at all.
        decimal? left = stock is not null && cell.Item.ManageStock
            ? (stock.TryGetValue(cell.Item.VariationId, out var q) ? q : 0) : null;
        string? qty = left?.ToString("0.###", CultureInfo.InvariantCulture);

        cell.Text = isList ? price : qty ?? price;   // in a list the price leads and the stock goes beside it
        cell.Detail = isList ? (qty is null ? "" : qty + " left")
                             : (qty is not null && !samePrice ? price : "");
        // Out-of-stock or negative cells are dimmed, but can still be picked.
        cell.Shade = left is <= 0 ? 0.55 : 1.0;
    }
    [ObservableProperty] private bool _asksVariant;
    private CancellationTokenSource? _variantCts;
    public ObservableCollection<string> VariantColumns { get; } = [];
    public ObservableCollection<VariantRow> VariantRows { get; } = [];
    [ObservableProperty] private string _variantTitle = "";
    [ObservableProperty] private string _variantHint = "";
    [ObservableProperty] private double _variantCellWidth = 84;
    [RelayCommand]
    private void PickVariant(VariantCell cell)
    {
        if (cell?.Item is null) return;
        CancelVariant();
        AddItem(cell.Item);
    }
    [RelayCommand]
    private void CancelVariant()
    {
        _variantCts?.Cancel();
        AsksVariant = false;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AsksSerial), nameof(SerialTitle))]
    private PosItem? _serialFor;
    [ObservableProperty] private string? _serialText;
    [ObservableProperty] private string? _serialError;
    public bool AsksSerial => SerialFor is not null;
    public string SerialTitle => SerialFor?.Name ?? "";
    [RelayCommand]
    private void ConfirmSerial()
    {
        var value = SerialText?.Trim() ?? "";
        // Anything shorter than two characters is taken as a stray key, not a serial.
        if (value.Length < 2) { SerialError = "Scan or type the IMEI / serial."; return; }
        // A scanner can send the same code twice. Counting one unit twice corrupts stock.
        if (Lines.Any(l => l.Line.Serials.Contains(value))) { SerialError = "This IMEI / serial is already on the bill."; return; }
        var item = SerialFor!;
        SerialFor = null;
        AddUnit(item, value);
    }
    [RelayCommand] private void CancelSerial() => SerialFor = null;

    private bool _buyerAsked;
    private bool _payAfterCustomer;
    /// <summary>
    /// Who is buying, and a way to pick them. The bill can belong to a customer: they owe
    /// for it if it is not paid in full, their ledger gets the debit, and their name is what
    /// prints on the slip they will come back to.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomer), nameof(CustomerTitle), nameof(CustomerDetail))]
    private ContactItem? _billCustomer;
    [ObservableProperty] private bool _asksCustomer;
    /// <summary>
    /// On a sale that is already large, leaving the buyer blank is the mistake that ends in an
    /// audit: the value is real, the till cannot say who bought it, and nothing to print on the
    /// invoice. So the till asks once, when the cashier presses Pay, and only once per bill.
    /// </summary>
    [ObservableProperty] private bool _asksBuyer;
    [ObservableProperty] private bool _addingCustomer;
    [ObservableProperty] private string? _customerSearch;
    public bool HasCustomer => BillCustomer is not null;
    public string CustomerTitle => BillCustomer?.Name ?? "Walk-in customer";
    public string CustomerDetail => BillCustomer is null ? "Tap to name a customer (baki, buyer on the bill)"
        : BillCustomer.Phone + (Dec.Parse(BillCustomer.Balance) > 0 ? $"  ·  owes {Money(BillCustomer.Balance)}" : "");
    [ObservableProperty] private string? _customerError;
    public ObservableCollection<ContactItem> CustomerResults { get; } = [];
    [ObservableProperty] private string? _newCustomerName;
    [ObservableProperty] private string? _newCustomerPhone;
    [ObservableProperty] private string? _newCustomerAddress;
    [ObservableProperty] private string? _newCustomerBin;
    /// <summary>
    /// Kept on the till like the product list is: a customer added offline is still a real sale on the
    /// bill and needs naming. The list goes up when the connection comes back.
    /// </summary>
    private List<ContactItem> _knownCustomers = [];

    partial void OnBillCustomerChanged(ContactItem? value)
    {
        if (_cart is null) return;
        _cart.Customer = value;
        Recalc();
    }

    partial void OnCustomerSearchChanged(string? value) => FillCustomers();

    private void FillCustomers()
    {
        CustomerResults.Clear();
        foreach (var c in SyncEngine.FindCustomers(_knownCustomers, CustomerSearch, 40)) CustomerResults.Add(c);
    }

    [RelayCommand]
    private void OpenCustomers()
    {
        _knownCustomers = Sync?.Customers ?? [];
        CustomerError = null;
        AddingCustomer = false;
        CustomerSearch = null;
        FillCustomers();
        AsksCustomer = true;
    }
    [RelayCommand]
    private void CloseCustomers()
    {
        AsksCustomer = false;
        _orderAfterCustomer = false;
        _payAfterCustomer = false;
    }
    [RelayCommand]
    private void PickCustomer(ContactItem? c)
    {
        if (c is null) return;
        BillCustomer = c;
        AsksCustomer = false;
        // An order waiting on a customer goes back to the order screen, not to Pay.
        if (_orderAfterCustomer) { _orderAfterCustomer = false; OrderForLater(); return; }
        // A customer picked to put the bill on their account is being asked, not finishing. Going
        // straight to Pay here stamps the sale as paid in full while the cashier is still on the
        // counter deciding. Pay is what confirms, exactly as it does with the buyer prompt.
        if (!_payAfterCustomer) return;
        _payAfterCustomer = false;
        PayCommand.Execute(null);
    }
    [RelayCommand]
    private void ClearCustomer()
    {
        BillCustomer = null;
    }

    /// <summary>Whether letting this bill go unpaid would take the customer past their credit limit.</summary>
    private bool OverCreditLimit(ContactItem c, decimal due)
    {
        // An empty limit means no limit. The bill is refused only when balance plus this due goes
        // above the limit, not when it reaches it exactly.
        if (string.IsNullOrEmpty(c.CreditLimit) || Dec.Parse(c.Balance) + due <= Dec.Parse(c.CreditLimit)) return false;
        // An owner or a cashier allowed to is never blocked by the rule.
        var me = _app.Api.Me;
        // With no signed-in account read, nobody can override the limit.
        return me is null || !(me.User.IsOwner || me.Permissions.Contains("pos.override_credit_limit"));
    }
    [RelayCommand]
    private void PutOnDue()
    {
        // A 0 in the cash box on a customer means the whole bill is on their account, which
        // is the point of it. The balance stays editable; this is only the quick way in.
        Received = "0";
    }

    [RelayCommand]
    private void StartNewCustomer()
    {
        var typed = CustomerSearch?.Trim() ?? "";
        // Digits with +, space or - read as a phone number and fill the phone field; anything else
        // fills the name.
        var isPhone = typed.Length > 0 && typed.All(ch => char.IsDigit(ch) || ch is '+' or ' ' or '-');
        NewCustomerName = isPhone ? null : typed;
        NewCustomerPhone = isPhone ? typed : null;
        NewCustomerAddress = null;
        NewCustomerBin = null;
        CustomerError = null;
        AddingCustomer = true;
    }
    [RelayCommand]
    private void CancelNewCustomer()
    {
        CustomerError = null;
        AddingCustomer = false;
    }
    [RelayCommand]
    private async Task SaveNewCustomerAsync()
    {
        var name = NewCustomerName?.Trim() ?? "";
        var phone = NewCustomerPhone?.Trim() ?? "";
        if (name.Length == 0) { CustomerError = "Enter the name."; return; }
        // Only digits are counted, so "+880 17..." style numbers with separators pass.
        if (phone.Count(char.IsDigit) < 11) { CustomerError = "Enter an 11-digit mobile number."; return; }
        if (Sync is null) { CustomerError = "This till is not set up for customers yet. Sign in again."; return; }

        // Saved on this till first, always: the bill needs a customer the moment the cashier has one,
        // and a phone signal nowhere near the shop must not decide that. The same reference is queued
        // to go up to the catalogue, so the id stays the same on both sides.
        var created = Sync.AddCustomer(name, phone, NewCustomerAddress, NewCustomerBin,
                                       _app.ActorId, DateTimeOffset.UtcNow);
        AddingCustomer = false;

        if (!Offline)
        {
            try { await Sync.FlushAsync(); }
            catch (Exception ex) when (SyncEngine.IsOffline(ex)) { Offline = true; }
        }
        UpdateSyncText();
        // Picking the new customer continues any Pay or order that was waiting on one.
        PickCustomer(created);
    }

    [RelayCommand]
    private void ChooseBuyer()
    {
        AsksBuyer = false;
        _payAfterCustomer = true;
        OpenCustomers();
    }

    [RelayCommand]
    private void SkipBuyer()
    {
        AsksBuyer = false;
        PayCommand.Execute(null);
    }

    [ObservableProperty] private bool _asksStaff;
    private PosItem? _staffFor;
    private ServiceStaffOption? _servedBy;
    private bool _staffAnswered;

    /// <summary>Whether the shop takes orders for later and this cashier may save them.</summary>
    public bool TakesOrders => _settings.Sales.EnableSalesOrder && (_shell.Profile?.Can("sales.orders") ?? false);
    [ObservableProperty] private bool _asksOrder;
    [ObservableProperty] private DateTime? _orderReady;
    [ObservableProperty] private string? _orderAdvance;
    [ObservableProperty] private string? _orderError;
    [ObservableProperty] private bool _orderBusy;
    public string OrderTitle => $"{CustomerTitle} · {Total}";
    private bool _orderAfterCustomer;

    [RelayCommand]
    private void OrderForLater()
    {
        if (_cart is null || Lines.Count == 0) return;
        if (BillCustomer is null)
        {
            _orderAfterCustomer = true;
            OpenCustomers();
            CustomerError = "An order needs a customer.";
            return;
        }
        OrderReady = DateTime.Today.AddDays(1);
        OrderAdvance = null;
        OrderError = null;
        OnPropertyChanged(nameof(OrderTitle));
        AsksOrder = true;
    }
    [RelayCommand] private void CancelOrder() => AsksOrder = false;

    [RelayCommand]
    private async Task SaveOrderAsync()
    {
        if (_cart is null || WarehouseId is null || BillCustomer is null || OrderBusy) return;
        // An unreadable or blank advance leaves advance at 0, so no wallet top-up is tried.
        decimal.TryParse(OrderAdvance ?? "", NumberStyles.Number, CultureInfo.InvariantCulture, out var advance);
        var ready = (OrderReady ?? DateTime.Today).Date;

        OrderBusy = true;
        OrderError = null;
        try
        {
            // What is waiting at the desk is sent first, so the order does not step over stock or
            // a price that is still in the queue when it reaches the server.
            if (Sync is not null && Sync.Pending > 0) await Sync.FlushAsync();

            var draft = _cart.ToSale(WarehouseId, BillCustomer.Id, []);
            draft.DocType = "sales_order";
            // Days until the ready date, never negative: a past date gives 0.
            draft.PayTermDays = Math.Max(0, (ready - DateTime.Today).Days);
            var order = await _app.Api.CreateSaleAsync(draft, Guid.NewGuid().ToString());

            // Customer, total and items are copied before ClearCart wipes them, for the note and
            // the slip.
            var who = BillCustomer;
            var total = TotalValue;
            var items = Lines.Select(l => l.QtyText + " x " + l.Name).ToList();

            AsksOrder = false;
            ClearCart();

            var note = order.Number + " saved for " + ready.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
            if (advance > 0)
            {
                var cash = Methods.FirstOrDefault(m => m.Type == "cash");
                try
                {
                    await ContactsApi.TopUpWalletAsync(_app.Api, who.Id, advance.ToString(CultureInfo.InvariantCulture),
                                                       cash.Id, "Advance for " + order.Number, "advance-" + order.Id);
                    note += " Advance " + Money(advance) + " taken.";
                }
                catch (Exception)
                {
                    // The order stands; the advance did not go through, and the customer's wallet
                    // must not be short. Take it again from their account.
                    advance = 0;
                    note += " The advance was not recorded: take it again from People.";
                }
            }

            StatusIsError = false;
            Status = note;
            try
            {
                await _app.PrintOrderSlipAsync(order.Number, who.Name,
                    ready.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), items, total, advance);
            }
            catch (Exception ex)
            { Status = note + " Slip not printed: " + ex.Message; }
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            OrderError = "An order needs internet. Nothing was saved.";
        }
        catch (ApiException ex) { OrderError = ex.Message; }
        finally { OrderBusy = false; }
    }
    /// <summary>The service staff kept on the till.</summary>
    private List<ServiceStaffOption> _serviceStaff = [];
    public ObservableCollection<ServiceStaffOption> StaffChoices { get; } = [];
    [ObservableProperty] private string _staffTitle = "";
    public bool CanSkipStaff => !_settings.Pos.ServiceStaffRequired;

    private async Task RefreshServiceStaffAsync()
    {
        try
        {
            _serviceStaff = await _app.Api.ServiceStaffAsync();
            Sync?.SaveServiceStaff(_serviceStaff);
        }
        catch (Exception) { _serviceStaff = Sync?.CachedServiceStaff ?? []; }
    }

    [RelayCommand]
    private void PickStaff(ServiceStaffOption? who)
    {
        var item = _staffFor;
        AsksStaff = false;
        _staffFor = null;
        if (item is null) return;
        _servedBy = who;
        _staffAnswered = true;
        AddItem(item);
    }

    /// <summary>The cashier can serve without a name; the setting decides whether that is allowed.</summary>
    [RelayCommand]
    private void SkipStaff() => PickStaff(null);

    [RelayCommand]
    private void CancelStaff()
    {
        AsksStaff = false;
        _staffFor = null;
    }

    /// <summary>Every unit kept on the till, for choosing what one product is sold in.</summary>
    private List<UnitItem> _units = [];
    public ObservableCollection<UnitChoice> UnitChoices { get; } = [];
    [ObservableProperty] private string _unitTitle = "";
    private bool _unitAnswered;
    private UnitItem? _soldAs;

    /// <summary>One row in the picker: a name and what that unit is quoted at for this product.</summary>
    public sealed class UnitChoice
    {
        public UnitChoice(UnitItem unit, string priceText, bool isBase)
        { Unit = unit; PriceText = priceText; IsBase = isBase; }
        public UnitItem Unit { get; }
        public string Name => Unit.Name;
        public string PriceText { get; }
        public bool IsBase { get; }
    }

    [ObservableProperty] private bool _asksUnit;
    private PosItem? _unitFor;

    private async Task RefreshUnitsAsync()
    {
        // Offline keeps whatever the till already had.
        try
        {
            _units = await ManageApi.UnitsAsync(_app.Api);
            Sync?.SaveUnits(_units);
        }
        catch (Exception) { _units = Sync?.CachedUnits ?? []; }
    }

    [RelayCommand]
    private void PickUnit(UnitChoice? choice)
    {
        var item = _unitFor;
        AsksUnit = false;
        _unitFor = null;
        if (item is null || choice is null) return;
        _soldAs = choice.IsBase ? null : choice.Unit;
        _unitAnswered = true;
        // Staff was already answered before the unit picker opened; without this the staff
        // question would come again.
        _staffAnswered = true;
        AddItem(item);
    }
    [RelayCommand] private void CancelUnit() { AsksUnit = false; _unitFor = null; _servedBy = null; _staffAnswered = false; }

    [RelayCommand]
    private void AddItem(PosItem? item)
    {
        if (_cart is null || item is null) return;
        // Who served, asked per line when the shop's settings call for it: it is what each
        // staff member's commission is counted on.
        if (_serviceStaff.Count == 0 && (_settings.Pos.ServiceStaffRequired || _settings.Pos.InlineServiceStaff))
            _serviceStaff = Sync?.CachedServiceStaff ?? _serviceStaff;
        // _staffAnswered is set by PickStaff or PickUnit, so the re-entered AddItem skips this
        // question.
        if (!_staffAnswered && _serviceStaff.Count > 0)
            // Inline is a faster way of asking, not a looser one.
            if (_settings.Pos.ServiceStaffRequired || _settings.Pos.InlineServiceStaff)
            {
                _staffFor = item;
                StaffTitle = item.Name;
                StaffChoices.Clear();
                foreach (var s in _serviceStaff) StaffChoices.Add(s);
                OnPropertyChanged(nameof(CanSkipStaff));
                AsksStaff = true;
                return;
            }
        // With no question asked, no staff member from an earlier line carries over.
        if (!_staffAnswered) _servedBy = null;
        // Which unit this product is being sold in. A product with no units beyond its base is
        // added at once.
        if (!_unitAnswered && item.SubUnitIds.Count > 0)
        {
            if (_units.Count == 0) _units = Sync?.CachedUnits ?? _units;
            var baseUnit = _units.FirstOrDefault(u => u.Id == item.UnitId);
            var units = item.SubUnitIds.Select(id => _units.FirstOrDefault(u => u.Id == id))
                                       .Where(u => u is not null).Select(u => u!).ToList();
            // If the base unit or every sub-unit is missing from the cached list, the product is
            // added in its base unit without asking.
            if (baseUnit is not null && units.Count > 0)
            {
                _unitFor = item;
                UnitTitle = item.Name;
                UnitChoices.Clear();
                UnitChoices.Add(new UnitChoice(baseUnit, Money(_cart.PriceFor(item)), true));
                foreach (var u in units) UnitChoices.Add(new UnitChoice(u, Money(_cart.PriceFor(item, u)), false));
                AsksUnit = true;
                return;
            }
        }
        if (!_unitAnswered) _soldAs = null;
        // Both flags reset here, so the next product is asked again.
        _staffAnswered = false;
        _unitAnswered = false;
        // A unit with its own identity is counted on its own.
        if (item.TrackSerial)
        {
            // The unit is still on the till: take its number here, where it is scanned.
            SerialText = null;
            SerialError = null;
            SerialFor = item;
            return;
        }
        AddUnit(item, null);
    }

    private void AddUnit(PosItem item, string? serial)
    {
        if (_cart is null) return;
        // A new line ends the chance to bring back a cleared sale.
        _cleared = null;
        CanUndoClear = false;
        var line = _cart.Add(item, 1, _servedBy, _soldAs);
        _servedBy = null;
        _soldAs = null;
        if (serial is not null) line.Serials.Add(serial);
        // The cart may merge this into an existing line; only a new line gets a new row.
        if (!Lines.Any(l => l.Line == line)) Lines.Add(new CartLineViewModel(this, line));
        Search = null;
        Status = null;
        Recalc();
    }

    public void ChangeQty(CartLineViewModel vm, decimal delta)
    {
        // A serial product grows one scanned unit at a time, so a plus goes back through the
        // serial prompt.
        if (delta > 0 && vm.Line.Item.TrackSerial) { AddItem(vm.Line.Item); return; } // counted again, not multiplied
        vm.Line.Qty += delta;
        // A unit taken out of the bill takes its number with it, so what prints is true.
        while (vm.Line.Serials.Count > vm.Line.Qty && vm.Line.Serials.Count > 0) vm.Line.Serials.RemoveAt(vm.Line.Serials.Count - 1);
        if (vm.Line.Qty <= 0) { RemoveLine(vm); return; }
        Recalc();
    }

    private decimal _exchangeCredit;

    /// <summary>
    /// Prepares the till for an exchange: the lines are empty, the refund from the return is held
    /// as credit, and whatever is rung in now is set against it.
    /// </summary>
    public void StartExchange(decimal credit, string fromNumber)
    {
        ClearCart();
        _exchangeCredit = credit;
        SelectedMethod = Methods.FirstOrDefault(m => m.Type == "cash") ?? SelectedMethod;
        StatusIsError = false;
        Status = $"Returned from {fromNumber}, {Money(credit)} refunded. Add what they are taking instead: they pay the difference.";
        UpdateChange();
    }
    public void RemoveLine(CartLineViewModel vm)
    {
        _cart?.Lines.Remove(vm.Line);
        Lines.Remove(vm);
        Recalc();
    }

    private (List<PosCartLine> Lines, ContactItem? Customer, string? Discount, string? Received, string? Reference)? _cleared;
    [ObservableProperty] private bool _canUndoClear;

    [RelayCommand]
    private void ClearSale()
    {
        // Held in memory, not discarded: a mis-tap here throws a whole basket away, and a
        // bill that is one line away from done is expensive to rebuild. The next line added
        // puts it beyond reaching.
        if (_cart is null || Lines.Count == 0) return;
        _cleared = (_cart.Lines.ToList(), BillCustomer, OrderDiscountText, Received, Reference);
        ClearCart();
        StatusIsError = false;
        Status = "Sale cleared.";
        CanUndoClear = true;
    }
    [RelayCommand]
    private void UndoClear()
    {
        if (_cart is null || _cleared is null) return;
        var (lines, customer, discount, received, reference) = _cleared.Value;
        _cleared = null;
        CanUndoClear = false;
        Status = null;
        foreach (var l in lines) { _cart.Lines.Add(l); Lines.Add(new CartLineViewModel(this, l)); }
        BillCustomer = customer;
        OrderDiscountText = discount;
        Received = received;
        Reference = reference;
        Recalc();
    }

    private void ClearCart()
    {
        _exchangeCredit = 0;
        _cart?.Clear();
        Lines.Clear();
        OrderDiscountText = null;
        Received = null;
        Reference = null;
        BillCustomer = null;
        _buyerAsked = false;
        _payAfterCustomer = false;
        // A cart flagged stale by a settings reload is rebuilt here, once it is empty.
        if (_cartStale) { RebuildCart(); return; }
        Recalc();
    }

    partial void OnOrderDiscountTextChanged(string? value)
    {
        if (_cart is null) return;
        // "10%" is a share of the bill; a plain number is an amount off.
        var text = (value ?? "").Trim();
        _cart.OrderDiscountIsPercent = text.EndsWith("%");
        decimal.TryParse(text.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
        // A negative number is taken as no discount; unreadable text is 0.
        _cart.OrderDiscount = amount < 0 ? 0 : amount;
        Recalc();
    }

    partial void OnSelectedMethodChanged(PaymentMethod? value) => OnPropertyChanged(nameof(NeedsReference));

    partial void OnReceivedChanged(string? value) => UpdateChange();

    partial void OnStatusChanged(string? value) => OnPropertyChanged(nameof(HasStatus));

    partial void OnOfflineChanged(bool value) => OnPropertyChanged(nameof(HasRestaurant));

    private void Recalc()
    {
        // The chrome brands itself as the owner would: the till is the back office's face at the counter.
        _app.BusinessName = _settings.General.BusinessName;
        if (_cart is null) return;
        var t = _cart.Totals();
        var byKey = new Dictionary<string, string>(t.Lines.Count);
        foreach (var l in t.Lines) byKey[l.Id] = l.LineTotal;
        foreach (var vm in Lines)
            vm.Refresh(byKey.TryGetValue(vm.Line.Key, out var lt) ? Money(lt) : "");

        Subtotal = Money(t.Subtotal);
        Discount = "-" + Money(t.OrderDiscount);
        HasDiscount = Dec.Parse(t.OrderDiscount) > 0;
        Tax = Money(t.TaxTotal);
        Total = Money(t.Total);
        PayText = Lines.Count == 0 ? "Pay" : "Pay " + Total;
        UpdateChange();

        _app.Customer.ShowBill(Lines.Select(l => new CustomerLine(l.Name, l.QtyText, l.TotalText)), Total,
                               _settings.General.BusinessName);
    }

    private decimal TotalValue => _cart is null ? 0 : Dec.Parse(_cart.Totals().Total);

    private void UpdateChange()
    {
        var got = decimal.TryParse(Received, NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : 0;
        // Exchange credit counts as received once the cashier types what they collected.
        if (!string.IsNullOrWhiteSpace(Received)) got += _exchangeCredit;
        var diff = got - TotalValue;
        // While exchange credit is held and nothing is typed, the box shows the difference against
        // the credit: a 700 bill on 1000 credit reads "Give back: 300".
        if (_exchangeCredit > 0 && string.IsNullOrWhiteSpace(Received) && Lines.Count > 0)
        {
            var owe = TotalValue - _exchangeCredit;
            Change = owe >= 0 ? "Collect: " + Money(owe) : "Give back: " + Money(-owe);
            return;
        }
        // With a buyer picked, a typed 0 puts the whole bill on them and shows as due. A blank
        // field reads as "cash not counted yet".
        var allOnDue = got <= 0 && BillCustomer is not null && !string.IsNullOrWhiteSpace(Received);
        Change = got <= 0 && !allOnDue ? "" : diff >= 0 ? "Change: " + Money(diff) : "Due: " + Money(-diff);
    }

    private bool CanPay() => !Busy;

    private const decimal BuyerRequiredAbove = 25000m;

    [RelayCommand(CanExecute = nameof(CanPay))]
    private async Task PayAsync()
    {
        if (_cart is null || Lines.Count == 0) { StatusIsError = true; Status = "Add something to the bill first."; return; }
        if (WarehouseId is null || SelectedMethod is null)
        { StatusIsError = true; Status = "This till has no warehouse or payment method yet. Connect to the internet and sign in again."; return; }
        if (!RegisterOpen && _settings.Pos.RequireOpenRegister) { StatusIsError = true; Status = "Open the register before selling."; return; }
        // Put the bill on a customer, or say no one is buying it, before the money is taken. Pay
        // is pressed again once there is an answer.
        if (AsksCustomer || AsksBuyer) return;
        var total = TotalValue;
        // Asked once per bill: _buyerAsked stays set until the cart is cleared, so pressing Pay
        // again after skipping goes straight on.
        if (!_buyerAsked && BillCustomer is null && total > BuyerRequiredAbove && _settings.IsMushak()) { _buyerAsked = true; AsksBuyer = true; return; }

        var received = decimal.TryParse(Received, NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : 0m;
        // On an exchange the typed amount is what was collected on top of the credit.
        if (!string.IsNullOrWhiteSpace(Received)) received += _exchangeCredit;
        // A blank cash field means paid in full, and so does 0 with nobody on the bill. A 0 with
        // a customer chosen puts the whole bill on their account.
        if (string.IsNullOrWhiteSpace(Received) || (received <= 0 && BillCustomer is null)) received = total;
        // Anything over the total is change, not payment: 1200 received on a 1000 bill records
        // 1000 paid and 200 change.
        var amount = Math.Min(received, total);
        // Due is what is left unpaid: 600 received on a 1000 bill leaves 400 on the customer.
        var due = total - amount;
        // The 0.01 margin keeps a rounding remainder from counting as a credit sale.
        if (due > 0.01m
            && BillCustomer is null && _settings.Sales.CreditSaleRequiresCustomer)
        { _payAfterCustomer = true; OpenCustomers(); CustomerError = Money(due) + " stays on due. Choose who owes it."; return; }
        if (due > 0.01m && BillCustomer is not null && OverCreditLimit(BillCustomer, due))
        {
            // No internet has been consulted to know this: the till only meets someone's limit when a
            // baki goes through, and the call it makes is on numbers it already holds.
            StatusIsError = true;
            Status = BillCustomer.Name + " has a credit limit of " + Money(BillCustomer.CreditLimit)
                   + " and already owes " + Money(BillCustomer.Balance) + ". Take more money now, or ask a manager.";
            return;
        }
        var dueNote = due > 0.01m && BillCustomer is not null ? $" — {Money(due)} on due for {BillCustomer.Name}" : "";
        Busy = true;
        Status = null;
        try
        {
            var payments = amount > 0
                ? new[] { new SalePaymentInput { MethodId = SelectedMethod.Id, Amount = amount.ToString(CultureInfo.InvariantCulture), Reference = string.IsNullOrWhiteSpace(Reference) ? null : Reference } }
                : [];
            var input = _cart.ToSale(WarehouseId, BillCustomer?.Id, payments);

            // Without a connection the sale is queued on the till and sent later.
            SaleDetail sale;
            try
            {
                // Thrown on purpose so an offline till takes the same queued path as a request
                // that fails on the wire.
                if (Offline) throw new HttpRequestException("offline");
                sale = await _app.Api.CreateSaleAsync(input, Guid.NewGuid().ToString());
            }
            catch (Exception ex) when (SyncEngine.IsOffline(ex) && Sync is not null)
            {
                await SaveOfflineAsync(input, total, received, amount, dueNote);
                return;
            }

            var change = received - total;
            StatusIsError = false;
            Status = sale.Number + " saved" + (change > 0 ? $" — give change {Money(change)}" : "") + dueNote;
            // Printed from the printable the server returns, so a browser, a phone and the till showed,
            // printed and emailed the same figures.
            ClearCart();
            _app.Customer.ShowPaid(Money(total), Money(received), change > 0 ? Money(change) : null);
            if (_app.Settings.Printer.AutoPrint)
            {
                // Whether the method is cash is decided before printing; ClearCart does not reset
                // SelectedMethod, so it still names the method just paid with.
                try { await _app.PrintReceiptAsync(sale.Id, SelectedMethod?.Type == "cash", CashSlip(received, change)); }
                catch (Exception ex) { StatusIsError = true; Status = sale.Number + " saved, but printing failed: " + ex.Message; }
            }
        }
        catch (Exception ex) { Fail(ex); }
        finally { Busy = false; }
    }

    /// <summary>The cash taken and the change given, for the slip; nothing when there is no change.</summary>
    private static PrintCash? CashSlip(decimal received, decimal change)
        => change <= 0 ? null : new PrintCash { Received = received.ToString(CultureInfo.InvariantCulture), Change = change.ToString(CultureInfo.InvariantCulture) };

    private async Task SaveOfflineAsync(SaleCreate input, decimal total, decimal got, decimal amount, string dueNote)
    {
        Offline = true;
        var when = DateTimeOffset.Now;
        var cmd = Sync!.QueueSale(input, total.ToString(CultureInfo.InvariantCulture), _app.ActorId, when);
        // A queued sale with no number from the till's own range gets one from the last six
        // characters of the queue id, upper-cased.
        var number = ((OfflineSale)cmd.Payload).Number ?? ("OFFLINE-" + cmd.Id[^6..].ToUpperInvariant());
        // Built here from the cart, so the slip in the cashier's hand is the one this sale will
        // carry when it is sent.
        var slip = _cart!.ToPrintable(number, when, [(SelectedMethod?.Name ?? "Cash", amount)],
                                      _app.Planner().Paper(null), Sync?.Store.Get<PrintLayoutConfig>("receiptLayout"));
        slip.Cash = CashSlip(got, got - total);
        StatusIsError = false;
        var change = got - total;
        Status = number + " saved offline" + (change > 0 ? $" — give change {Money(change)}" : "") + dueNote;
        ClearCart();
        _app.Customer.ShowPaid(Money(total), Money(got), change > 0 ? Money(change) : null);
        UpdateSyncText();
        if (_app.Settings.Printer.AutoPrint)
        {
            try { await _app.PrintAsync(slip, SelectedMethod is null || SelectedMethod.Type == "cash"); }
            catch (Exception ex) { StatusIsError = true; Status = number + " saved offline, but printing failed: " + ex.Message; }
        }
    }

    [RelayCommand]
    private async Task OpenRegisterAsync()
    {
        try
        {
            await _app.Api.OpenRegisterAsync(string.IsNullOrWhiteSpace(OpeningCash) ? "0" : OpeningCash.Trim());
            RegisterOpen = true;
            StatusIsError = false;
            Status = "Register opened.";
        }
        catch (Exception ex) { Fail(ex); }
    }

    [RelayCommand]
    private void SelectMethod(PaymentMethod? m) => SelectedMethod = m;

    [RelayCommand]
    private void OpenSettings() => _shell.ShowSettings(this);

    public bool HasRestaurant =>
        !Offline && _app.Api.Me is { } me
        && me.Modules.Contains("restaurant")
        && (me.User.IsOwner || me.Permissions.Contains("restaurant.orders"));

    [RelayCommand]
    private async Task OpenRestaurantAsync()
    {
        var vm = new RestaurantViewModel(_app, _shell, this);
        _shell.Show(vm);
        await vm.LoadAsync();
    }

    [RelayCommand]
    private async Task OpenHistoryAsync()
    {
        var vm = new HistoryViewModel(_app, _shell, this);
        _shell.Show(vm);
        await vm.LoadAsync();
    }

    [RelayCommand]
    private async Task OpenCloseRegisterAsync()
    {
        var vm = new CloseRegisterViewModel(_app, _shell, this);
        _shell.Show(vm);
        await vm.LoadAsync();
    }

    [RelayCommand]
    public async Task LogoutAsync()
    {
        _timer?.Stop();
        // The local session goes regardless; a live connection ends the server's too.
        if (!Offline) await _app.Api.LogoutAsync();
        _shell.ShowLogin();
    }
}
