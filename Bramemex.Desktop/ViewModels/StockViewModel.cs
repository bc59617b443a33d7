/*
 * Lists shelf stock for the configured warehouse a page at a time, with a status filter, a search
 * box that waits before reloading, and summary totals, and lets a permitted user post a manual
 * adjustment. LoadAsync fetches the summary and the first page together. Each reload increments a
 * generation counter, and LoadPageAsync compares it after its await, so pages and errors from a
 * superseded search are dropped. Selecting a row opens the adjust dialog with fresh fields, and a
 * successful save closes it and reloads everything. Load errors go to the status line through
 * Fail, while adjust errors stay in the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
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

/// <summary>
/// One shelf allocation — what the grid shows per variation. Wraps the Core
/// <see cref="Bramemex.Core.Api.StockLevelRow"/> and pre-formats for display.
/// </summary>
public sealed class StockRow
{
    /// <summary>
    /// The caller formats the value text, and passes an empty string when the user may not see
    /// stock value.
    /// </summary>
    public StockRow(StockLevelRow r, string value) { Row = r; ValueText = value; }

    public StockLevelRow Row { get; }

    /// <summary>"Product (Variation)", or just the product name when it has no variation.</summary>
    public string Name => string.IsNullOrEmpty(Row.VariationName) ? Row.ProductName : $"{Row.ProductName} ({Row.VariationName})";
    public string Sku => Row.Sku;
    /// <summary>
    /// Shows up to three decimals with trailing zeros dropped and the unit after a space, so 2.5
    /// with unit "kg" shows "2.5 kg" and 3 with no unit shows "3".
    /// </summary>
    public string QtyText => $"{Dec.Parse(Row.Qty).ToString("0.###", CultureInfo.InvariantCulture)}{(string.IsNullOrEmpty(Row.Unit) ? "" : " " + Row.Unit)}";
    /// <summary>
    /// Low applies only to a positive quantity, so a row is never flagged both low and out.
    /// </summary>
    public bool IsLow => Row.IsLow && Dec.Parse(Row.Qty) > 0;
    /// <summary>
    /// Out covers zero and negative quantities alike.
    /// </summary>
    public bool IsOut => Dec.Parse(Row.Qty) <= 0;
    public string ValueText { get; }
}

/// <summary>A reason-code choice for the adjust dialog.</summary>
public sealed class ReasonChoice
{
    public ReasonChoice(string code, string label) { Code = code; Label = label; }
    public string Code { get; }
    public string Label { get; }
    /// <summary>
    /// Returning the label lets a control that shows items as text display the readable choice.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Stock list + manual adjustment. The search box is debounced.
/// </summary>
public sealed partial class StockViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    private readonly Func<decimal, string> _money;
    /// <summary>
    /// Token of the pending search delay, replaced on every change to the search text.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Cursor for the next page from the last page loaded; null means the next load starts at the
    /// first page.
    /// </summary>
    private string? _cursor;
    // A reload takes a new generation, so a page still on its way for the old search or filter is dropped.
    private int _listGen;

    [ObservableProperty] private string? _search;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private StockRow? _selected;

    public StockViewModel(AppServices app, MainWindowViewModel shell, TillProfile access, Func<decimal, string> money)
    {
        _app = app;
        _shell = shell;
        _access = access;
        _money = money;
        // Starts the reason on the first choice, "Correction", so it is never null.
        _reason = Reasons[0];
    }

    public ObservableCollection<StockRow> Rows { get; } = new();
    public IReadOnlyList<string> Filters { get; } = new[] { "All", "Low", "Out of stock" };
    public IReadOnlyList<ReasonChoice> Reasons { get; } = new[]
    {
        new ReasonChoice("correction", "Correction"),
        new ReasonChoice("found", "Found / returned to shelf"),
        new ReasonChoice("damage", "Damaged"),
        new ReasonChoice("expiry", "Expired"),
        new ReasonChoice("theft", "Lost / theft"),
        new ReasonChoice("internal_use", "Used in the shop"),
        new ReasonChoice("sample", "Sample / free"),
        new ReasonChoice("other", "Other"),
    };

    /// <summary>"All" | "Low" | "Out of stock" — maps onto the API's <c>?status=</c>.</summary>
    [ObservableProperty] private string _filter = "All";

    [ObservableProperty] private string _skuCount = "–";
    [ObservableProperty] private string _stockValue = "–";
    [ObservableProperty] private string _lowCount = "–";
    [ObservableProperty] private string _outCount = "–";

    public bool CanAdjust => _access.Can("inventory.adjust");
    public bool CanSeeValue => _access.Can("products.view_purchase_price") || _access.Can("reports.stock");
    /// <summary>
    /// This is computed rather than observable, so LoadPageAsync raises its change by hand whenever
    /// Loading or Rows change.
    /// </summary>
    public bool IsEmpty => !Loading && Rows.Count == 0;

    /// <summary>"low" | "out" | null — what the API's <c>?status=</c> filter takes.</summary>
    private string? Status => Filter switch { "Low" => "low", "Out of stock" => "out", _ => null };

    public async Task LoadAsync()
    {
        // Both run at once and each handles its own errors, so a failed summary does not stop the
        // list from loading.
        await Task.WhenAll(LoadSummaryAsync(), ReloadAsync());
    }

    private async Task LoadSummaryAsync()
    {
        try
        {
            var s = await ManageApi.StockSummaryAsync(_app.Api, _app.Settings.WarehouseId);
            SkuCount = s.SkuCount.ToString(CultureInfo.InvariantCulture);
            // "—" rather than hiding the card — the owner knows stock value was deliberately hidden.
            StockValue = CanSeeValue ? _money(Dec.Parse(s.StockValue)) : "—";
            LowCount = s.LowCount.ToString(CultureInfo.InvariantCulture);
            OutCount = s.OutCount.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void Debounced()
    {
        // Cancelling the earlier delay means only the last change within 300 ms reloads: typing
        // "a" then "b" 100 ms later cancels the first timer and reloads once, about 400 ms after
        // "a".
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        Task.Delay(300, cts.Token).ContinueWith(t =>
        {
            // The continuation runs on a pool thread, so the reload is posted back to the UI
            // thread because it touches Rows and bound properties.
            if (!t.IsCanceled) Dispatcher.UIThread.Post(() => _ = ReloadAsync());
        }, TaskScheduler.Default);
    }

    private async Task ReloadAsync()
    {
        _cursor = null;
        // "Load more" hides until the new first page is back, so it cannot fetch that page twice.
        HasMore = false;
        Rows.Clear();
        // The generation is bumped after clearing, so any page still in flight carries an older
        // number and is discarded when it arrives.
        _listGen++;
        await LoadPageAsync();
    }

    /// <summary>
    /// Uses the cursor left by the last page under the current generation, appending to the rows
    /// already shown.
    /// </summary>
    [RelayCommand] private Task LoadMoreAsync() => LoadPageAsync();

    private async Task LoadPageAsync()
    {
        var gen = _listGen;
        Loading = true;
        // A load that succeeds leaves no earlier error on screen; one that fails sets it again.
        Message = null;
        // Raised now because Loading turned true, which hides the empty state while fetching.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var page = await ManageApi.StockLevelsAsync(_app.Api,
                string.IsNullOrWhiteSpace(Search) ? null : Search.Trim(),
                Status,
                _app.Settings.WarehouseId,
                _cursor);
            // A stale page is dropped here, and the finally block also leaves Loading alone
            // because the newer load owns it.
            if (gen != _listGen) return;
            foreach (var r in page.Data)
                Rows.Add(new StockRow(r, CanSeeValue ? _money(Dec.Parse(r.StockValue)) : ""));
            _cursor = page.NextCursor;
            // More pages are offered only when the server returned a cursor.
            HasMore = _cursor != null;
        }
        catch (Exception ex) { if (gen == _listGen) Fail(ex); }
        finally
        {
            if (gen == _listGen)
            {
                Loading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    partial void OnSearchChanged(string? value) => Debounced();
    /// <summary>
    /// A filter change reloads at once, unlike search, which waits 300 ms.
    /// </summary>
    partial void OnFilterChanged(string value) => _ = ReloadAsync();

    // ——— Adjust dialog ———

    [ObservableProperty] private bool _adjustOpen;
    /// <summary>True ⇒ adding, false ⇒ removing. Sign is applied on save.</summary>
    [ObservableProperty] private bool _adding = true;
    [ObservableProperty] private string? _adjustQty;
    [ObservableProperty] private ReasonChoice _reason;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private string? _adjustError;
    /// <summary>
    /// Changing Busy refreshes AdjustCommand's can-execute state, so the save cannot start twice
    /// while one is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AdjustCommand))] private bool _busy;

    partial void OnSelectedChanged(StockRow? value)
    {
        // Without adjust permission, selecting a row only selects it, and the dialog stays closed.
        if (value == null || !CanAdjust) return;
        Adding = true;
        AdjustQty = null;
        Reason = Reasons[0];
        Note = null;
        AdjustError = null;
        AdjustOpen = true;
    }

    [RelayCommand] private void SetAdding() => Adding = true;
    [RelayCommand] private void SetRemoving() => Adding = false;
    /// <summary>
    /// Clearing Selected lets the same row be chosen again later, since the change handler runs
    /// only when the value changes.
    /// </summary>
    [RelayCommand] private void CloseAdjust() { AdjustOpen = false; Selected = null; }

    private bool CanRun() => !Busy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task AdjustAsync()
    {
        // The row is captured first because Selected is cleared on success before the reload.
        var row = Selected;
        if (row == null) return;

        // The typed quantity must be a positive number, because direction comes from the
        // add/remove toggle. Zero, negatives and text are rejected.
        if (!decimal.TryParse(AdjustQty, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            AdjustError = "Enter how many to " + (Adding ? "add" : "remove") + ".";
            return;
        }
        if (_app.Settings.WarehouseId == null)
        {
            AdjustError = "This PC has no warehouse yet. Open Sell once while online.";
            return;
        }

        Busy = true;
        try
        {
            // The sign is applied here, so removing 3 sends "-3" as an invariant-culture string.
            var signed = Adding ? qty : -qty;
            var r = await ManageApi.AdjustStockAsync(_app.Api, new StockAdjustmentInput
            {
                WarehouseId = _app.Settings.WarehouseId,
                Reason = Reason.Code,
                Note = string.IsNullOrWhiteSpace(Note) ? null : Note!.Trim(),
                Lines = { new StockAdjustmentLine { VariationId = row.Row.VariationId, Qty = signed.ToString(CultureInfo.InvariantCulture) } },
            });
            _shell.ShowToast($"Stock {(Adding ? "added" : "removed")} for {row.Name} ({r.Number}).");
            AdjustOpen = false;
            Selected = null;
            // Reloading both the summary and the list shows the new levels and totals.
            await LoadAsync();
        }
        catch (ApiException ap)
        {
            // A 403 gets a fixed message. Other API errors show their message followed by each
            // field error, joined with "; ".
            AdjustError = ap.Status == 403
                ? "Your role does not allow stock adjustments."
                : ap.Message + (ap.Errors.Count > 0 ? " — " + string.Join("; ", ErrorMessages(ap)) : "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timed-out requests both land here.
            AdjustError = "No internet connection. Stock can only be adjusted online.";
        }
        finally { Busy = false; }

        static IEnumerable<string> ErrorMessages(ApiException e) { foreach (var x in e.Errors) yield return x.Message; }
    }

    // ——— plumbing ———

    private void Fail(Exception e)
    {
        // An expired session or required upgrade is passed to the shell rather than shown on the
        // status line.
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        // A status line, not a table — the API's field errors don't belong here.
        Message = e is ApiException ap
            ? ap.Status == 403 ? "Your role does not allow viewing stock." : ap.Message
            : "No internet connection.";
    }
}
