/*
 * Drives the desktop Sales and register-closing pages end to end against a running till. Each test
 * opens a Till and signs the owner in, rings up sales, then runs HistoryViewModel or
 * CloseRegisterViewModel commands. It checks both what the page shows and what lands in the server
 * state. Printed output is read back as Latin-1 text and searched for headings, and the shop state
 * is only read inside a lock on its Gate. OpenRegisterAsync opens the drawer first wherever cash
 * refunds or counts must be recorded against a register.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Bramemex.Core.Printing;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Issue 6: the Sales page (list, reprint, challan, returns) and closing the register.</summary>
public class HistoryTests
{
    [AvaloniaFact]
    public async Task Sales_lists_sent_and_waiting_sales_and_searches()
    {
        // The till is disposed asynchronously when the test ends, pass or fail, so each test
        // starts from its own fresh till.
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var sent = await till.SellAsync(["2000000000015"]);
        // Sold while offline, so this sale is held locally with no server id yet; the page must
        // still list it.
        await till.SellAsync(["2000000000022"], offline: true);
        await till.SellAsync(["2000000000022"]);

        var page = till.Open<HistoryViewModel>("sales");
        // Three rows: the two sales that were sent plus the one still waiting.
        await Till.Until(() => page.Rows.Count == 3);
        // The waiting sale is listed first.
        Assert.Equal("Waiting to sync", page.Rows[0].State);
        // Only rows for sent sales carry a SaleId; the offline one has none.
        Assert.Equal(2, page.Rows.Count(r => r.SaleId != null));

        page.Query = sent;
        // Searching by the first sale's number narrows the sent rows to that sale but keeps the
        // waiting row, which the next two asserts check.
        await page.SearchCommand.ExecuteAsync(null);
        Assert.Equal([sent], page.Rows.Where(r => r.SaleId != null).Select(r => r.Number));
        Assert.Contains(page.Rows, r => r.State == "Waiting to sync");
    }

    [AvaloniaFact]
    public async Task Sales_reprints_a_duplicate_and_prints_a_challan()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var number = await till.SellAsync(["2000000000015"]);
        var page = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => page.Rows.Count == 1);

        // Reprint takes the row itself as its parameter and marks the copy as a duplicate;
        // checking for the number ties the print to this sale.
        await page.ReprintCommand.ExecuteAsync(page.Rows[0]);
        Assert.Contains("DUPLICATE", Text(till.Printed()));
        Assert.Contains(number, Text(till.Printed()));
        // The challan for the same row lists item names rather than just totals.
        await page.ChallanCommand.ExecuteAsync(page.Rows[0]);
        Assert.Contains("DELIVERY CHALLAN", Text(till.Printed()));
        Assert.Contains("Rice 1kg", Text(till.Printed()));
    }

    [AvaloniaFact]
    public async Task Return_refunds_cash_restocks_and_prints_the_slip()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // Opened with nothing in the drawer so the cash refund below shows as a single paid-out
        // entry on the first register.
        await OpenRegisterAsync(till, "0");
        // Waits for the sync layer's cached units before selling, because the return below picks a
        // serial from the serial-tracked line.
        await Till.Until(() => till.App.Sync!.CachedUnits.Count > 0);
        // Five scans, two of them the same barcode, with a bill discount of 500 spread over the
        // lines.
        var number = await till.SellAsync(["2000000000015", "2000000000015", "2000000000022", "2000000000039", "2000000000046"], discount: "500");
        var page = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => page.Rows.Count == 1);

        // Starting a return on the row opens the return form, flagged by AsksReturn.
        await page.StartReturnCommand.ExecuteAsync(page.Rows[0]);
        Assert.True(page.AsksReturn);
        // The one serial-tracked line; ticking a serial is how a unit of it is returned.
        var phone = page.ReturnLines.Single(l => l.HasSerials);
        phone.Serials.Single(u => u.Serial == "IMEI-1").Picked = true;
        // MoreCommand raises the rice line's returned quantity by one.
        page.ReturnLines.Single(l => l.Name == "Rice 1kg").MoreCommand.Execute(null);
        await page.ConfirmReturnCommand.ExecuteAsync(null);

        Assert.False(page.AsksReturn);
        Assert.Contains("RETURN / REFUND", Text(till.Printed()));
        var s = till.State;
        lock (s.Gate)
        {
            var sale = s.Shop.Sales.Single(x => x.Number == number);
            // Returned quantities in line order: one unit on each of two lines, the two lines
            // between them untouched.
            Assert.Equal([1m, 0m, 0m, 1m], sale.Lines.Select(l => l.ReturnedQty));
            // The bill discount's share taken off, as the program refunds it: no stray cent left due.
            Assert.Equal((14620.76m, 14620.76m), (sale.Returned, s.Shop.Registers[0].PaidOut.Values.Single()));
            // Nothing remains due on the sale after the refund.
            Assert.Equal(0m, sale.Due);
            // Returned units go back into the first warehouse's stock.
            Assert.Equal(3m, StockOf(s, "PHONE-X1"));
            Assert.Equal(39m, StockOf(s, "RICE-1KG"));
        }

        // The sold quantity on the wire less what came back is what can still come back.
        await page.StartReturnCommand.ExecuteAsync(page.Rows.Single(r => r.Number == number));
        // Rice was sold twice and one came back, so a second return offers only "of 1".
        Assert.Equal("of 1", page.ReturnLines.Single(l => l.Name == "Rice 1kg").LeftText);
    }

    [AvaloniaFact]
    public async Task A_return_on_a_bill_still_owed_comes_off_the_due_not_the_drawer()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await OpenRegisterAsync(till, "0");
        // Sold on account to a named customer with no payment, so the whole bill stays owed.
        await till.SellAsync(["2000000000015", "2000000000015"], customer: "Rina Akter");
        var page = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => page.Rows.Count == 1);
        await page.StartReturnCommand.ExecuteAsync(page.Rows[0]);
        // Returning one of the two units.
        page.ReturnLines[0].MoreCommand.Execute(null);
        // Because the bill is still owed, the refund is worded as taken off the due, and exchange
        // is not offered.
        Assert.StartsWith("Takes ", page.RefundText);
        Assert.False(page.CanExchange);
        await page.ConfirmReturnCommand.ExecuteAsync(null);

        Assert.Contains("TAKEN OFF DUE", Text(till.Printed()));
        lock (till.State.Gate)
        {
            // Two units at 95 owed, one returned, leaves the customer owing 95.00.
            Assert.Equal("95.00", till.State.Shop.Contacts.Single(c => c.Name == "Rina Akter").Balance);
            // No cash left the drawer, so the register has no paid-out entry.
            Assert.Empty(till.State.Shop.Registers[0].PaidOut);
        }
    }

    [AvaloniaFact]
    public async Task Exchange_hands_the_refund_to_sell_as_credit()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await till.SellAsync(["2000000000015"]);
        var page = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => page.Rows.Count == 1);
        await page.StartReturnCommand.ExecuteAsync(page.Rows[0]);
        page.ReturnLines[0].MoreCommand.Execute(null);
        // Exchange hands the refund to the sell page as credit instead of paying cash out.
        await page.ExchangeCommand.ExecuteAsync(null);

        // The shell has switched to the POS page.
        var pos = Assert.IsType<PosViewModel>(till.Shell.Page);
        Assert.Contains("refunded", pos.Status);
        pos.Search = "2000000000022";
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        // The new item's price less the 95 credit is what remains to collect, here 90.
        Assert.Equal("Collect: ৳90", pos.Change);
        // The return is still recorded with its full 95 refund.
        lock (till.State.Gate) Assert.Equal(95m, till.State.Shop.SaleReturns.Single().Refund);
    }

    [AvaloniaFact]
    public async Task Register_shows_expected_closes_with_differences_and_prints_the_Z_report()
    {
        await using var till = await Till.OpenAsync();
        // Turns on auto-printing of the register report, so closing prints the Z report with no
        // separate step.
        till.State.SetSetting("shop", "printing", "registerReport", new RegisterReportPrint { AutoPrint = true });
        await till.SignInOwnerAsync();
        await OpenRegisterAsync(till, "500");
        await till.SellAsync(["2000000000015", "2000000000015"]);
        await till.SellAsync(["2000000000022"], method: "Card");
        var sales = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => sales.Rows.Count == 2);
        // Picks the cash sale by its total ending in 190 and returns one unit of it.
        await sales.StartReturnCommand.ExecuteAsync(sales.Rows.Single(r => r.Total.EndsWith("190")));
        sales.ReturnLines[0].MoreCommand.Execute(null);
        await sales.ConfirmReturnCommand.ExecuteAsync(null);

        var page = till.Open<CloseRegisterViewModel>("register");
        await Till.Until(() => page.Rows.Count == 2);
        // Cash expected: 500 opening + 190 cash sale − 95 refund = 595.
        Assert.Equal(595m, page.Rows.Single(r => r.Method == "Cash").Expected);
        // The card row arrives with its counted amount already filled at 185, so only cash is
        // typed by hand.
        Assert.Equal(185m, decimal.Parse(page.Rows.Single(r => r.Method == "Card").Counted!));
        // Counting 590 against 595 expected.
        page.Rows.Single(r => r.Method == "Cash").Counted = "590";
        await page.CloseCommand.ExecuteAsync(null);

        Assert.True(page.Closed);
        // The 5 missing is reported as a shortage.
        Assert.Contains("short by", page.Result);
        Assert.Contains("Z REPORT", Text(till.Printed()));
        lock (till.State.Gate)
        {
            var r = till.State.Shop.Registers.Single();
            Assert.Equal("closed", r.Status);
            // Differences over all methods sum to −5: cash short 5, card exact.
            Assert.Equal(-5m, till.State.Shop.Session(r).Totals.Sum(t => decimal.Parse(t.Difference!)));
        }
    }

    [AvaloniaFact]
    public async Task Closing_refuses_while_sales_wait_to_be_sent()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await OpenRegisterAsync(till, "100");
        var page = till.Open<CloseRegisterViewModel>("register");
        await Till.Until(() => page.Rows.Count == 1);
        page.Rows[0].Counted = "100";

        // Sent on pressing Close: it refuses and shows the new expectation.
        await till.SellAsync(["2000000000015"], offline: true);
        // Close uploads the waiting sale first, then refuses so the new total (100 + 95 = 195) can
        // be counted again.
        await page.CloseCommand.ExecuteAsync(null);
        Assert.Contains("just uploaded", page.Message);
        Assert.Equal(195m, page.Rows[0].Expected);

        // Not sendable: it refuses and the drawer stays open.
        await till.SellAsync(["2000000000015"], offline: true);
        // With the server stopped, the second offline sale cannot be sent.
        await till.Server.StopAsync();
        // 290 is what would be expected with the second sale included, yet closing still refuses
        // while a sale is not uploaded.
        page.Rows[0].Counted = "290";
        await page.CloseCommand.ExecuteAsync(null);
        Assert.Contains("not uploaded yet: 1", page.Message);
        Assert.False(page.Closed);
        lock (till.State.Gate) Assert.Equal("open", till.State.Shop.Registers.Single().Status);
    }

    /// <summary>
    /// Opens the register from the POS page, with the opening cash typed as text; the assert fails
    /// the test if the register did not open.
    /// </summary>
    private static async Task OpenRegisterAsync(Till till, string cash)
    {
        var pos = till.Open<PosViewModel>("sell");
        pos.OpeningCash = cash;
        await pos.OpenRegisterCommand.ExecuteAsync(null);
        Assert.True(pos.RegisterOpen);
    }

    /// <summary>
    /// Finds the variation by SKU across every product, where Single throws unless exactly one
    /// matches, and reads its stock in the first warehouse only.
    /// </summary>
    private static decimal StockOf(ServerState s, string sku)
    {
        var v = s.Shop.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == sku);
        return s.Shop.StockOf(s.Shop.Warehouses[0].Id, v.Id);
    }

    /// <summary>
    /// Latin-1 maps every byte to one character, so any printer output decodes without error and
    /// its ASCII text can be searched.
    /// </summary>
    private static string Text(byte[] bytes) => Encoding.Latin1.GetString(bytes);
}
