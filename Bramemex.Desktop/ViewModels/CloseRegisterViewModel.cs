/*
 * Drives the register-closing screen. LoadAsync first uploads any waiting sales, then fetches the
 * open register session and builds one CountRow per payment method with its expected amount. The
 * cashier fills in the counts, and CloseAsync sends every non-blank count to the server. On
 * success it shows the cash difference, marks the POS register closed and then tries to print the
 * report. Rows is filled by LoadAsync and read by CloseAsync, so a load must come first. Errors
 * are never thrown to the caller: they land in Message.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Core.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bramemex.Desktop.Services;

namespace Bramemex.Desktop.ViewModels;

/// <summary>One method's expectation and the cashier's count. Non-cash rows start filled with the expected amount.</summary>
public sealed partial class CountRow : ObservableObject
{
    /// <summary>
    /// Sent back to the server paired with the count. The display fields below are for the view
    /// only.
    /// </summary>
    public string MethodId { get; set; } = "";
    public string Method { get; set; } = "";
    public decimal Expected { get; set; }
    public string ExpectedText { get; set; } = "";

    /// <summary>
    /// Free text. A blank or whitespace-only value leaves this method out of the close request. The
    /// value is trimmed before sending but never parsed here.
    /// </summary>
    [ObservableProperty] private string? _counted;
}

public sealed partial class CloseRegisterViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly PosViewModel _pos;

    /// <summary>
    /// Cleared and rebuilt on each successful LoadAsync, one row per session total, in the order
    /// the server returns them.
    /// </summary>
    public ObservableCollection<CountRow> Rows { get; } = [];

    [ObservableProperty] private string? _note;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string _opened = "";
    [ObservableProperty] private string? _result;
    /// <summary>
    /// Set to true only after the server has accepted the close.
    /// </summary>
    [ObservableProperty] private bool _closed;

    public CloseRegisterViewModel(AppServices app, MainWindowViewModel shell, PosViewModel pos)
    {
        _app = app; _shell = shell; _pos = pos;
    }

    /// <summary>
    /// Read fresh from the POS screen on every access; no change notification is raised for it
    /// here.
    /// </summary>
    public bool BillStillOpen => _pos.HasLines;

    public async Task LoadAsync()
    {
        try
        {
            // Expectation includes today's sales; sales not yet uploaded aren't counted,
            // so upload them first.
            if (_app.Sync is { Pending: > 0 }) await _app.Sync.FlushAsync();

            // With no open register, only Message is set, and Rows keeps whatever an earlier load
            // put there.
            var session = await _app.Api.CurrentRegisterAsync();
            if (session == null) { Message = "The register is not open."; return; }

            // Shown as day, short month and 12-hour time in local time. If OpenedAt does not parse
            // as an invariant date-time offset, the raw string is shown instead.
            Opened = "Opened " + (DateTimeOffset.TryParse(session.OpenedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var o)
                             ? o.ToLocalTime().ToString("dd MMM, hh:mm tt", CultureInfo.InvariantCulture) : session.OpenedAt)
                   + " with " + _pos.Money(Dec.Parse(session.OpeningCash));

            Rows.Clear();
            foreach (var t in session.Totals)
            {
                var expected = Dec.Parse(t.Expected);
                // The invariant culture keeps the prefilled non-cash amount in '.' decimal form
                // whatever the machine's locale.
                Rows.Add(new CountRow
                {
                    MethodId = t.MethodId,
                    Method = t.MethodName,
                    Expected = expected,
                    ExpectedText = _pos.Money(expected),
                    // Cash starts empty so the cashier counts it; non-cash starts at the expected amount.
                    Counted = t.MethodType == "cash" ? null : expected.ToString(CultureInfo.InvariantCulture),
                });
            }
        }
        catch (Exception ex)
        {
            // Any other exception, including one thrown by the sales upload, is reported as a lost
            // connection.
            Message = ex is ApiException api ? api.Message : "No internet connection. Close the register when online.";
        }
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        // Cleared first so an earlier error does not stay on screen once the close succeeds.
        Message = null;
        // Non-cash rows start filled, so this list is empty only when there are no rows or the
        // cashier cleared every one.
        var counted = Rows.Where(r => !string.IsNullOrWhiteSpace(r.Counted))
                          .Select(r => (r.MethodId, r.Counted!.Trim())).ToList();
        if (counted.Count == 0) { Message = "Enter the counted cash."; return; }

        // Never close over pending sales: expectations would be understated and a real
        // shortage would be written off against sales that were never counted.
        if (_app.Sync is { Pending: > 0 })
        {
            // The flush reports how many sales are still waiting afterwards.
            var pending = (await _app.Sync.FlushAsync()).Pending;
            if (pending > 0)
            {
                Message = $"Sales not uploaded yet: {pending}. Closing now would show a false shortage. Connect to the internet, then close.";
            }
            else
            {
                // This rebuilds every row, so a cash count typed earlier is emptied again. The
                // method returns, so the cashier must press close a second time.
                await LoadAsync();
                Message = "Waiting sales were just uploaded and the expected amounts changed. Check your count, then close.";
            }
            return;
        }

        try
        {
            var closed = await _app.Api.CloseRegisterAsync(counted, Note);

            // A missing difference counts as zero, and a negative value means short. Example:
            // expected 500 and counted 480 gives -20, shown as "short by" the money text of 20.
            var diff = Dec.Parse(closed.CashDifference ?? "0");
            Result = $"Register closed. Expected cash {_pos.Money(Dec.Parse(closed.ExpectedCash))}, counted {_pos.Money(Dec.Parse(closed.CountedCash ?? "0"))}"
                   + (diff == 0 ? " — no difference." : diff < 0 ? $" — short by {_pos.Money(-diff)}." : $" — over by {_pos.Money(diff)}.");
            // Both flags are set before printing, so a print failure cannot undo the close on
            // screen.
            Closed = true;
            _pos.RegisterOpen = false;

            // Print errors are caught inside, so they never reach the catches below.
            await PrintReportAsync(closed);
        }
        catch (ApiException ex)
        {
            // Each detailed error from the server is appended after the main message, joined by ";
            // ".
            Message = ex.Message + (ex.Errors.Count > 0 ? " — " + string.Join("; ", ex.Errors.Select(x => x.Message)) : "");
        }
        catch (Exception)
        {
            Message = "No internet connection.";
        }
    }

    private async Task PrintReportAsync(RegisterSession closed)
    {
        try
        {
            // onRequest: false marks this as the print that happens on closing, as opposed to one
            // asked for by the user.
            var job = _app.Planner().RegisterReport(new RegisterReportDoc
            {
                BusinessName = _pos.BusinessName,
                CashierName = _app.ActorName,
                Session = closed,
                PrintedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            }, onRequest: false);

            // Printed on closing only when the Z report's auto print is on; otherwise the job is null.
            await AppServices.SendAsync(_app.Printer(), job);
        }
        catch (Exception ex)
        {
            // Shown together with Result, because the register is already closed by this point.
            Message = "Register closed, but the report did not print: " + ex.Message;
        }
    }

    /// <summary>
    /// Hands the shell back to the POS screen; this view's state is left as it is.
    /// </summary>
    [RelayCommand]
    private void Back() => _shell.Show(_pos);
}
