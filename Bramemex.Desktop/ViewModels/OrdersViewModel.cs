/*
 * Lists pending orders from the API, opens one to work out how much of the customer's wallet
 * credit covers it, then either hands it over with wallet and cash payments or cancels it.
 * OpenOrderAsync sets Open, _fromCredit and Taking, and HandOverAsync and CancelOrderAsync read
 * them, so those two do nothing until an order has been opened. Busy stops a second hand-over or
 * cancel from starting while one is running. After either succeeds, the list is reloaded and then
 * a result message is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Offline;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money = Bramemex.Core.Money;

namespace Bramemex.Desktop.ViewModels;

/// <summary>
/// One list row with display-ready strings. ReadyOn stays "-" when the sale has no due date.
/// </summary>
public sealed class OrderRow
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Customer { get; set; } = "";
    public string ReadyOn { get; set; } = "-";
    public string Total { get; set; } = "";
    public bool Late { get; set; }
}

/// PENDING sales, and the hand-over: money taken and goods given in one step, then the bill
/// printed. If it cannot finish, it finishes nothing; the order waits.
public sealed partial class OrdersViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly PosViewModel _pos;

    public OrdersViewModel(AppServices app, PosViewModel pos)
    {
        _app = app;
        _pos = pos;
        // IsEmpty depends on Rows.Count, which raises no property change of its own, so every add,
        // remove or clear notifies it here.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
    }

    public ObservableCollection<OrderRow> Rows { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private string? _message;
    [ObservableProperty] private SaleDetail? _open;
    [ObservableProperty] private bool _asksHandOver;
    [ObservableProperty] private string _handOverTitle = "";
    [ObservableProperty] private string _handOverLines = "";
    [ObservableProperty] private string _handOverMoney = "";
    [ObservableProperty] private string? _taking;
    [ObservableProperty] private string? _handOverError;
    [ObservableProperty] private bool _busy;

    /// How much advance the person has on their account, so the rest is what the hand-over asks for.
    private decimal _fromCredit;

    /// <summary>
    /// A message counts as content, so an error such as "Orders need internet." is not shown as an
    /// empty list.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && Message is null;

    public async Task LoadAsync()
    {
        try
        {
            var page = await ContactsApi.OrdersForLaterAsync(_app.Api);
            // Due dates are compared to this string ordinally, so the comparison follows date
            // order only if DueDate uses the same yyyy-MM-dd form.
            var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Rows are cleared only after the fetch succeeded, so on failure the previous rows
            // stay on screen. A missing due date sorts as "9", which comes after any date
            // beginning with a lower digit.
            Rows.Clear();
            // Most overdue first; no ready-date is last.
            foreach (var s in page.Data.OrderBy(x => x.DueDate ?? "9", StringComparer.Ordinal))
            {
                Rows.Add(new OrderRow
                {
                    Id = s.Id,
                    Number = s.Number,
                    Customer = s.CustomerName,
                    ReadyOn = s.DueDate ?? "-",
                    Total = _pos.Money(Money.Dec.Parse(s.Total)),
                    Late = s.DueDate is not null && string.CompareOrdinal(s.DueDate, today) < 0,
                });
            }
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            // No row has changed at this point, so the old list remains under the message.
            Message = "Orders need internet.";
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private async Task OpenOrderAsync(OrderRow row)
    {
        if (row is null)
        {
            return;
        }
        try
        {
            var sale = await ContactsApi.SaleDetailAsync(_app.Api, row.Id);
            // A sale with no customer has no wallet, so the second API call is skipped and credit
            // is zero.
            var credit = sale.CustomerId is null
                ? 0m
                : Money.Dec.Parse((await ContactsApi.WalletAsync(_app.Api, sale.CustomerId)).Balance);
            var unpaid = Money.Dec.Parse(sale.Total); // a PENDING sale has taken nothing
            // Credit 30 on a total of 100 gives _fromCredit 30 and a balance of 70. Credit 150
            // gives _fromCredit 100 and a balance of 0.
            _fromCredit = Math.Min(credit, unpaid);
            var still = unpaid - _fromCredit;
            Open = sale;
            HandOverTitle = sale.CustomerName + " · " + sale.Number;
            HandOverLines = string.Join("\n", sale.Lines.Select(l => FormatQty(l.Qty) + " x " + l.ProductName + (string.IsNullOrEmpty(l.Note) ? "" : " (" + l.Note + ")")));
            HandOverMoney = "Total " + _pos.Money(unpaid)
                            + (_fromCredit > 0 ? "\nAdvance paid " + _pos.Money(_fromCredit) : "")
                            + "\nBalance " + _pos.Money(still);
            // The invariant "0.##" form parses back with the invariant culture in HandOverAsync;
            // 70.5 becomes "70.5". A zero balance leaves the box empty, so no cash is sent.
            Taking = still > 0 ? still.ToString("0.##", CultureInfo.InvariantCulture) : null;
            HandOverError = null;
            // Every dialog field is filled before it is shown. A failed load returns earlier and
            // leaves the previous Open untouched.
            AsksHandOver = true;
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            Message = "Orders need internet.";
        }
    }

    // A line can be 2.5 kg, and someone reading the bill should not see 2.5000.
    private static string FormatQty(string qty) => Money.Dec.Parse(qty).ToString("0.###", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void CloseOrder() => AsksHandOver = false;

    [RelayCommand]
    private async Task HandOverAsync()
    {
        if (Open is null || Busy)
        {
            return;
        }
        // Empty or unparsable input leaves taking at 0, so no cash payment is added.
        decimal.TryParse(Taking ?? "", NumberStyles.Number, CultureInfo.InvariantCulture, out var taking);
        var payments = new System.Collections.Generic.List<SalePaymentInput>();
        // If no method matches "wallet" or the "cash" type, that payment is left out of the list.
        var wallet = _pos.Methods.FirstOrDefault(m => m.Code == "wallet");
        var cash = _pos.Methods.FirstOrDefault(m => m.Type == "cash");
        if (_fromCredit > 0 && wallet is not null)
        {
            payments.Add(new SalePaymentInput { MethodId = wallet.Id, Amount = _fromCredit.ToString(CultureInfo.InvariantCulture) });
        }
        // The cash sent is what was typed, never more than the balance: the rest is change.
        if (taking > 0 && cash is not null)
        {
            // With a total of 100, credit 30 and 100 typed, 70 is sent; the other 30 is change.
            payments.Add(new SalePaymentInput { MethodId = cash.Id, Amount = Math.Min(taking, Money.Dec.Parse(Open.Total) - _fromCredit).ToString(CultureInfo.InvariantCulture) });
        }
        // Set before the call, so repeated clicks stop at the guard above.
        Busy = true;
        HandOverError = null;
        try
        {
            var done = await ContactsApi.HandOverOrderAsync(_app.Api, Open.Id, payments);
            AsksHandOver = false;
            // The reload drops the handed-over order from the list. Message is set afterwards, so
            // the reload does not replace it.
            await LoadAsync();
            Message = "Handed over: " + done.Number + ".";
            // The sale is already recorded, so a printer error becomes a message, not an unsale.
            try
            {
                // The second argument is whether any cash was typed.
                await _app.PrintReceiptAsync(done.Id, taking > 0);
            }
            catch (Exception ex)
            {
                Message += " Bill not printed: " + ex.Message;
            }
        }
        catch (ApiException ex)
        {
            // Nothing was taken; the hand-over stays open.
            HandOverError = ex.Message;
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            HandOverError = "No internet. Nothing was changed.";
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task CancelOrderAsync()
    {
        if (Open is null || Busy)
        {
            return;
        }
        Busy = true;
        try
        {
            await ContactsApi.CancelOrderAsync(_app.Api, Open.Id, "Cancelled at the till");
            AsksHandOver = false;
            await LoadAsync();
            // Open still holds the cancelled sale here, and _fromCredit still holds the value from
            // when it was opened.
            Message = Open.Number + " cancelled." + (_fromCredit > 0 ? " Their advance stays on their account as store credit." : "");
        }
        catch (ApiException ex)
        {
            // The error shows in the dialog, which stays open so the cashier can try again.
            HandOverError = ex.Message;
        }
        catch (Exception ex) when (SyncEngine.IsOffline(ex))
        {
            HandOverError = "No internet. Nothing was changed.";
        }
        finally
        {
            Busy = false;
        }
    }
}
