using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bramemex.Core;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Core.Offline;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>
/// The cashier's recent sales. The list is the server's, with the sales this PC sold offline shown
/// until they sync. "Reprint" remakes a sale from the server, so it works on any PC of the till,
/// not only the one that made the sale.
/// </summary>
public sealed partial class HistoryViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly PosViewModel _pos;

    public ObservableCollection<HistoryRow> Rows { get; } = new();

    public ObservableCollection<ReturnLine> ReturnLines { get; } = new();

    [ObservableProperty] private string? _query;
    [ObservableProperty] private string? _message;

    public HistoryViewModel(AppServices app, MainWindowViewModel shell, PosViewModel pos)
    {
        _app = app;
        _shell = shell;
        _pos = pos;
    }

    /// <summary>
    /// Times that cannot be parsed are shown as they came rather than dropped.
    /// </summary>
    private static string Time(string iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToLocalTime().ToString("dd MMM, hh:mm tt", CultureInfo.InvariantCulture)
            : iso;

    public async Task LoadAsync()
    {
        Rows.Clear();
        Message = null;

        // Offline sales come first, newest first. Applied and duplicate entries are skipped
        // because the server list below already holds those sales; they are read apart from the
        // sent ones, which never leave the outbox and would crowd them out of the oldest 500.
        var store = _app.Sync?.Store;
        var customers = _app.Sync?.Customers ?? [];
        foreach (var entry in (store is null ? new List<OutboxEntry>() : store.Outbox("pending", 500).Concat(store.Outbox("rejected", 500)))
                     .Where(x => x.Type == "sale.create" && x.Status != "applied" && x.Status != "duplicate")
                     .OrderByDescending(x => x.CreatedAt))
        {
            // Disposed at the end of each pass; the payload is only read inside the loop.
            using var doc = JsonDocument.Parse(entry.Json);
            var payload = doc.RootElement.GetProperty("payload");
            var total = payload.TryGetProperty("clientTotal", out var t) ? t.GetString() ?? "0" : "0";
            Rows.Add(new HistoryRow
            {
                // The queue entry's number, else the payload's, else one made from the queue id.
                Number = entry.Number ?? (payload.TryGetProperty("number", out var number) ? number.GetString() : null)
                         ?? "OFFLINE-" + entry.Id[^6..].ToUpperInvariant(),
                When = Time(entry.CreatedAt),
                Customer = (payload.TryGetProperty("customerId", out var cid) ? customers.FirstOrDefault(c => c.Id == cid.GetString())?.Name : null) ?? "Walk-in",
                Total = _pos.Money(Dec.Parse(total)),
                State = entry.Status == "pending" ? "Waiting to sync" : "Refused: " + entry.Message,
                IsError = entry.Status == "rejected",
            });
        }

        try
        {
            // A blank or whitespace search is sent as no filter.
            var recent = await _app.Api.RecentSalesAsync(string.IsNullOrWhiteSpace(Query) ? null : Query!.Trim(), 50);
            // Sorted by the raw issue-time text with an ordinal comparer, which orders newest
            // first as long as the server sends one timestamp format.
            foreach (var s in recent.Data.OrderByDescending(x => x.IssuedAt, StringComparer.Ordinal))
            {
                Rows.Add(new HistoryRow
                {
                    SaleId = s.Id,
                    Number = s.Number,
                    When = Time(s.IssuedAt),
                    Customer = s.CustomerName,
                    Total = _pos.Money(Dec.Parse(s.Total)),
                    State = s.Status == "void" ? "Void" : (s.PaymentStatus == "paid" ? "Paid" : "Due"),
                    IsError = s.Status == "void",
                    CanReturn = s.Status != "void" && _shell.Profile?.Can("sales.return") == true,
                });
            }
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            Message = "Offline: showing only sales saved on this PC.";
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private Task SearchAsync() => LoadAsync();

    /// <summary>Remakes a sale's receipt from the server.</summary>
    [RelayCommand]
    private async Task ReprintAsync(HistoryRow? row)
    {
        if (row?.SaleId == null) return;
        try
        {
            if (_app.Printer() == null)
            {
                Message = "No receipt printer is set up (Settings).";
                return;
            }
            await _app.PrintReceiptAsync(row.SaleId, false, null, true);
            Message = row.Number + " sent to the printer.";
        }
        catch (Exception ex)
        {
            Message = "Printing failed: " + ex.Message;
        }
    }

    /// <summary>Prints a challan for a sale.</summary>
    [RelayCommand]
    private async Task ChallanAsync(HistoryRow? row)
    {
        if (row?.SaleId == null) return;
        try
        {
            if (_app.Printer() == null)
            {
                Message = "No receipt printer is set up (Settings).";
                return;
            }

            await _app.PrintChallanAsync(row.SaleId);
            Message = "Challan for " + row.Number + " sent to the printer.";
        }
        catch (Exception ex)
        {
            Message = "Printing failed: " + ex.Message;
        }
    }

    // ---- Returns ----

    [ObservableProperty] private bool _asksReturn;
    [ObservableProperty] private string _returnTitle = "";
    [ObservableProperty] private string? _returnError;
    [ObservableProperty] private string _refundText = "";
    [ObservableProperty] private bool _canConfirmReturn;
    [ObservableProperty] private bool _canExchange;
    [ObservableProperty] private bool _returnBusy;

    /// <summary>The cart's returned value, at each line's share of what was actually paid.</summary>
    private decimal ReturnValue => ReturnLines.Sum(l => l.Qty * l.UnitValue);

    /// <summary>
    /// What the person gets back in cash: never more than the value of what came back, and never more
    /// than what they actually paid of the bill.
    /// </summary>
    private decimal RefundDue()
    {
        if (_returning == null) return 0m;
        var value = ReturnValue;
        // Money paid beyond what stays kept: amount paid minus the bill's total still held
        // after this return. Example: total 1000, paid 600, nothing returned before, returning 300
        // → 600 - (1000 - 0 - 300) = -100, so no cash back; returning 500 → 600 - 500 = 100 back.
        var paidBeyondKept = Dec.Parse(_returning.PaidTotal)
                        - (Dec.Parse(_returning.Total) - Dec.Parse(_returning.ReturnedTotal) - value);
        // Clamped to between zero and the returned value, then rounded half away from zero to two
        // places so the refund sent and printed is a whole amount in cents.
        return Math.Round(Math.Max(0m, Math.Min(paidBeyondKept, value)), 2, MidpointRounding.AwayFromZero);
    }

    private void ReturnChanged()
    {
        var value = ReturnValue;
        var back = RefundDue();
        CanConfirmReturn = value > 0;
        CanExchange = back > 0;
        RefundText = value <= 0 ? "Choose what came back."
            : back > 0 ? "Give back " + _pos.Money(back)
            : "Takes " + _pos.Money(value) + " off their due. No cash changes hands.";
    }

    /// <summary>Brings a sale onto the return screen.</summary>
    [RelayCommand]
    private async Task StartReturnAsync(HistoryRow? row)
    {
        if (row?.SaleId == null) return;
        Message = null;
        try
        {
            // The bill is fetched again by number rather than reused from the row, so returned
            // quantities and payments are current before any refund is worked out.
            var fresh = await _app.Api.FindBillForReturnAsync(row.Number);
            _returning = fresh;

            // Each line's share of the bill after the discount, so a returned line gives back what
            // the person paid for it and not the sticker price.
            var subtotal = Dec.Parse(fresh.Subtotal);
            // Fraction of the subtotal kept after the bill discount. Example: subtotal 200,
            // discount 20 → 0.9, so a line of 2 at 100 total returns 45 each. A zero subtotal
            // falls back to 1 to avoid dividing by zero.
            var afterDiscount = subtotal > 0 ? 1m - Dec.Parse(fresh.DiscountAmount) / subtotal : 1m;

            ReturnLines.Clear();
            foreach (var l in fresh.Lines)
            {
                var qty = Dec.Parse(l.Qty);
                // Lines already fully returned are left out, so the screen only offers what can
                // still come back.
                if (qty - Dec.Parse(l.ReturnedQty) <= 0) continue;
                ReturnLines.Add(new ReturnLine(l, Dec.Parse(l.LineTotal) / qty * afterDiscount, ReturnChanged));
            }
            if (ReturnLines.Count == 0)
            {
                Message = "Everything on " + fresh.Number + " has already come back.";
                return;
            }

            ReturnTitle = "Return from " + fresh.Number;
            ReturnError = null;
            ReturnChanged();
            AsksReturn = true;
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            Message = "A return needs internet: the sale is on the server.";
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private void CancelReturn() => AsksReturn = false;

    [RelayCommand]
    private Task ConfirmReturnAsync() => SendReturnAsync(false);

    [RelayCommand]
    private Task ExchangeAsync() => SendReturnAsync(true);

    private SaleDetail? _returning;

    private async Task SendReturnAsync(bool exchange)
    {
        // The busy flag stops a second tap from sending the same return twice while the first is
        // still in flight.
        if (_returning == null || ReturnBusy) return;

        var cash = _pos.Methods.FirstOrDefault(m => m.Type == "cash");
        // Worked out before the busy flag and the request, so the amount checked against the cash
        // method is the same one sent and printed.
        var refund = RefundDue();
        if (refund > 0 && cash == null)
        {
            ReturnError = "Turn on a cash payment method to give money back.";
            return;
        }

        ReturnBusy = true;
        ReturnError = null;
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["saleId"] = _returning.Id,
                ["lines"] = ReturnLines.Where(l => l.Qty > 0).Select(l =>
                {
                    var row = new Dictionary<string, object?>
                    {
                        ["saleLineId"] = l.Id,
                        ["qty"] = l.Qty.ToString(CultureInfo.InvariantCulture),
                    };
                    var taken = l.Serials.Where(u => u.Picked).Select(u => u.Serial).ToList();
                    if (taken.Count > 0) row["serials"] = taken;
                    return row;
                }).ToList(),
            };
            // Warehouse is added only when the sale screen has one, so the server can choose
            // otherwise.
            if (!string.IsNullOrEmpty(_pos.WarehouseId)) body["warehouseId"] = _pos.WarehouseId;
            if (refund > 0)
                body["refund"] = new Dictionary<string, object?>
                {
                    ["methodId"] = cash!.Id,
                    ["amount"] = refund.ToString(CultureInfo.InvariantCulture),
                };

            var done = await _app.Api.CreateReturnAsync(body);
            // The return is already saved at this point, so the dialog closes even if the slip
            // then fails to print.
            AsksReturn = false;

            // The slip mirrors what went back: the goods that came back, then the cash handed over.
            string? printProblem = null;
            // A printing failure is kept as a note and does not undo or hide the saved return.
            try
            {
                await _app.PrintRefundAsync(done.Number, _returning.Number,
                    ReturnLines.Where(l => l.Qty > 0).Select(l => l.QtyText + " x " + l.Name).ToList(),
                    ReturnValue, refund);
            }
            catch (Exception ex)
            {
                printProblem = " Slip not printed: " + ex.Message;
            }

            // An exchange hands the refund to the sale screen as credit and leaves straight away;
            // the list is not reloaded and the print note is not shown.
            if (exchange)
            {
                _pos.StartExchange(refund, _returning.Number);
                _shell.Show(_pos);
                return;
            }

            // Reloaded before setting the message, because loading clears it.
            await LoadAsync();
            Message = done.Number + " saved." + (refund > 0 ? " Give back " + _pos.Money(refund) + "." : "") + printProblem;
        }
        catch (ApiException ex)
        {
            ReturnError = ex.Message;
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            ReturnError = "No internet. Nothing was changed. Try again when you are back online.";
        }
        finally
        {
            ReturnBusy = false;
        }
    }

    [RelayCommand]
    private void Back() => _shell.Show(_pos);
}
