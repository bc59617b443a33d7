/*
 * Checks the reports page: which tabs a role sees, how period presets become a date range, and the
 * figures each tab computes from sales made through the till. Sales are made with till.SellAsync
 * and sometimes backdated by rewriting IssuedAt under the gate. Every expected amount follows from
 * the seeded prices (95 for rice, 185 for oil with 5% VAT included) and the seeded cost prices.
 * Day formats a local date as yyyy-MM-dd, the form used in the range text, the sale timestamps and
 * the CSV export.
 */
using System.Globalization;
using System.Text;
using Avalonia.Headless.XUnit;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Issue 15: Reports (dashboard, breakdown, VAT, stock value, registers, export, refresh).</summary>
public class ReportsTests
{
    /// <summary>
    /// The owner sees all four tabs. A user with a narrower role sees only stock value and
    /// registers, and the stock rows still load without a message.
    /// </summary>
    [AvaloniaFact]
    public async Task Tabs_follow_the_role_and_the_presets_set_the_range()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var page = till.Open<ReportsViewModel>("reports");
        Assert.Equal(["Sales", "VAT", "Stock value", "Registers"], page.Sections);
        Assert.Equal(["Today", "Yesterday", "This week", "This month", "Last month"], page.Periods);
        page.Period = "Yesterday";
        Assert.Equal(Day(-1), page.RangeText);
        page.Period = "This month";
        // This month runs from the first of the current month to today.
        Assert.Equal($"{DateTime.Now:yyyy-MM}-01 – {Day(0)}", page.RangeText);

        // Signing in as another user must rebuild the tab list, so the page is opened again.
        await till.Shell.LogoutCommand.ExecuteAsync(null);
        await till.SignInAsync("both@example.test", "both123", "shop");
        page = till.Open<ReportsViewModel>("reports");
        Assert.Equal(["Stock value", "Registers"], page.Sections);
        await Till.Until(() => page.StockRows.Count == 1);
        Assert.Null(page.Message);
    }

    [AvaloniaFact]
    public async Task Dashboard_compares_with_the_previous_period()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await till.SellAsync(["2000000000015", "2000000000015"]);
        await till.SellAsync(["2000000000015"], customer: "Rina Akter");
        var before = await till.SellAsync(["2000000000022"], method: "Card");
        lock (till.State.Gate)
        {
            var s = till.State.Shop.Sales.Single(x => x.Number == before);
            // Replaces only the first 10 characters, the date, so the card sale moves to yesterday
            // and keeps its time of day.
            s.IssuedAt = Day(-1) + s.IssuedAt[10..];
        }

        var page = till.Open<ReportsViewModel>("reports");
        await Till.Until(() => page.Kpis.Count > 0 && page.Rows.Count > 0);
        // Today's 3 × 95 = 285 against yesterday's 185 is +54%; 2 invoices against 1 is +100%.
        Assert.Equal(("৳285", "+54%"), Kpi(page, "Sales"));
        Assert.Equal(("2", "+100%"), Kpi(page, "Invoices"));
        Assert.EndsWith("৳285 · 2 bills", page.Bars.Single().Tip);
        // Only cash shows because the card sale now belongs to yesterday. The customer's 95 sale
        // is expected as receivable, leaving 190 as cash in hand.
        Assert.Equal(["Cash"], page.Methods.Select(m => m.Name));
        Assert.Equal("3 × Rice 1kg", page.TopProducts.Single().Name);
        Assert.Equal("৳95", page.Receivable);
        Assert.Equal("৳190", page.CashInHand);
        // At cost: 37 rice, 23 oil, 144 soap, 3 phones, 30 shirts.
        Assert.Equal("৳53,219.02", page.StockValue);
    }

    [AvaloniaFact]
    public async Task Breakdown_groups_the_sales_by_each_choice()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // Oil at 185 with 5% VAT included is 176.19 net, so revenue is 95 + 2 × 176.19 = 447.38.
        // Costs of 80 and 2 × 152.38 (160 less VAT) leave 62.62 profit.
        await till.SellAsync(["2000000000015", "2000000000022"]);
        await till.SellAsync(["2000000000022"], method: "Card");
        var page = till.Open<ReportsViewModel>("reports");
        // Both bills fall in a single row under the default grouping.
        await Till.Until(() => page.Rows.Count == 1);
        Assert.Equal(("2", "3", "৳447.38"), (page.Rows[0].Invoices, page.Rows[0].Qty, page.Rows[0].Revenue));
        Assert.Equal("2 bills · ৳447.38 · profit ৳62.62", page.TotalsText);

        page.Group = page.Groups.Single(g => g.Code == "product");
        await Till.Until(() => page.Rows.Count == 2);
        Assert.Equal([("Soybean Oil 1L", "2"), ("Rice 1kg", "1")], page.Rows.Select(r => (r.Label, r.Qty)));
        page.Group = page.Groups.Single(g => g.Code == "payment_method");
        await Till.Until(() => page.Rows.Select(r => r.Label).SequenceEqual(["Cash", "Card"]));
        page.Group = page.Groups.Single(g => g.Code == "staff");
        await Till.Until(() => page.Rows.Select(r => r.Label).SequenceEqual(["Omar Faruk"]));
    }

    [AvaloniaFact]
    public async Task Vat_report_sets_output_by_rate_against_returns()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await till.SellAsync(["2000000000015", "2000000000022", "2000000000022"]);
        var sales = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => sales.Rows.Count == 1);
        // The return starts from the sale's history row; MoreCommand raises the oil line's
        // returned quantity by one.
        await sales.StartReturnCommand.ExecuteAsync(sales.Rows[0]);
        sales.ReturnLines.Single(l => l.Name == "Soybean Oil 1L").MoreCommand.Execute(null);
        await sales.ConfirmReturnCommand.ExecuteAsync(null);

        var page = till.Open<ReportsViewModel>("reports");
        page.Section = ReportsViewModel.VatTab;
        // Output VAT on the two oils' 352.38 net is 17.62. The return takes back one oil's 8.81,
        // and 17.62 − 8.81 = 8.81 stays payable.
        await Till.Until(() => page.TaxRows.Count == 2);
        Assert.Equal([("VAT 5%", "5%", "৳352.38", "৳17.62"), ("No VAT", "0%", "৳95", "৳0")],
            page.TaxRows.Select(r => (r.Name, r.Rate, r.Taxable, r.Tax)));
        Assert.Equal(("৳8.81", "৳8.81"), (page.VatReturns, page.VatInput));
        Assert.Equal(("VAT payable to NBR", "৳8.81"), (page.VatNetLabel, page.VatNet));
    }

    [AvaloniaFact]
    public async Task Stock_value_by_category_brand_or_item()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await till.SellAsync(["2000000000015", "2000000000015", "2000000000015"]);
        var page = till.Open<ReportsViewModel>("reports");
        page.Section = ReportsViewModel.StockTab;
        // All seeded products share one category, so the default grouping gives one row. Its cost
        // is the full stock at cost less the three rice sold: 53,611.40 − 3 × 80 = 53,371.40.
        await Till.Until(() => page.StockRows.Count == 1);
        Assert.Equal(("Groceries", "7", "৳53,371.40"), (page.StockRows[0].Name, page.StockRows[0].Items, page.StockRows[0].Cost));
        Assert.Equal("৳53,371.40", page.StockCost);

        page.StockGroup = page.StockGroups.Single(g => g.Code == "item");
        await Till.Until(() => page.StockRows.Count == 7);
        // Rice: 37 × 80 = 2,960 at cost, 37 × 95 = 3,515 at retail, and 37 ÷ 0.1 a day = 370 days
        // of cover.
        var rice = page.StockRows.Single(r => r.Name == "Rice 1kg");
        // 37 left after 3 sold in 30 days: 0.1 a day.
        Assert.Equal(("37", "৳2,960", "৳3,515", "370 d"), (rice.Qty, rice.Cost, rice.Retail, rice.Days));
        // No product has a brand, so grouping by brand gives a single No brand row.
        page.StockGroup = page.StockGroups.Single(g => g.Code == "brand");
        await Till.Until(() => page.StockRows.Count == 1 && page.StockRows[0].Name == "No brand");
    }

    [AvaloniaFact]
    public async Task Registers_list_more_open_X_and_Z_and_print()
    {
        await using var till = await Till.OpenAsync();
        // Thirty closed registers are seeded, each opened with 100 and counted at 90 in the first
        // payment method. With the one opened today that makes 31, which needs a second page.
        lock (till.State.Gate)
            for (var i = 0; i < 30; i++)
                till.State.Shop.Registers.Add(new RegisterRecord
                {
                    Id = "reg_old" + i, Key = "pc", UserName = "Old shift", Status = "closed", OpenedAt = $"2026-01-{i + 1:00}T08:00:00Z",
                    ClosedAt = $"2026-01-{i + 1:00}T20:00:00Z", OpeningCash = 100, Counted = { [till.State.Shop.PaymentMethods[0].Id] = 90 },
                });
        await till.SignInOwnerAsync();
        var pos = till.Open<PosViewModel>("sell");
        pos.OpeningCash = "500";
        await pos.OpenRegisterCommand.ExecuteAsync(null);

        var page = till.Open<ReportsViewModel>("reports");
        page.Section = ReportsViewModel.RegistersTab;
        // Registers are listed newest first, so the one opened now is first and the oldest seeded
        // one, reg_old0, is last.
        await Till.Until(() => page.Registers.Count == 30);
        Assert.True(page.HasMoreRegisters);
        await page.MoreRegistersCommand.ExecuteAsync(null);
        Assert.Equal(31, page.Registers.Count);
        Assert.False(page.HasMoreRegisters);
        Assert.Equal("Open now", page.Registers[0].Sub);

        page.SelectedRegister = page.Registers[^1];
        await Till.Until(() => page.Register?.Id == "reg_old0");
        Assert.Equal("Z report · Old shift", page.RegisterTitle);
        // The oldest closed shift shows as a Z report with a short of 100 − 90 = 10.
        Assert.Contains(page.RegisterDetail, d => d.Name == "Short" && d.Amount == "৳10");
        page.SelectedRegister = page.Registers[0];
        await Till.Until(() => page.Register?.Status == "open");
        Assert.Equal("X report (still open) · Omar Faruk", page.RegisterTitle);
        await page.PrintRegisterCommand.ExecuteAsync(null);
        // Printed bytes are decoded as Latin1, which maps every byte to a character, so printer
        // control bytes cannot break the text search.
        Assert.Contains("X REPORT", Encoding.Latin1.GetString(till.Printed()));
        Assert.Equal("X report sent to the printer.", till.Shell.Toast);
        // Refresh reloads the tab and drops the selected register, so no report title remains.
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Null(page.RegisterTitle);
    }

    [AvaloniaFact]
    public async Task Printing_a_shift_without_a_printer_says_nothing_printed()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var pos = till.Open<PosViewModel>("sell");
        pos.OpeningCash = "0";
        await pos.OpenRegisterCommand.ExecuteAsync(null);
        // With printer kind none, the print is refused with an error message and no toast.
        till.App.Settings.Printer.Kind = "none";
        var page = till.Open<ReportsViewModel>("reports");
        page.Section = ReportsViewModel.RegistersTab;
        await Till.Until(() => page.Registers.Count == 1);
        page.SelectedRegister = page.Registers[0];
        await Till.Until(() => page.Register != null);
        await page.PrintRegisterCommand.ExecuteAsync(null);
        Assert.True(page.MessageIsError);
        Assert.StartsWith("Nothing was printed", page.Message);
        Assert.Null(till.Shell.Toast);
    }

    [AvaloniaFact]
    public async Task Dashboard_stock_value_shows_to_a_role_that_may_see_cost_prices()
    {
        await using var till = await Till.OpenAsync();
        // Grants only sell, dashboard and purchase-price rights. The dashboard then shows the full
        // stock value (53,611.40 with nothing sold) but no gross profit card.
        till.State.SetPermissions("shop", till.State.Both.Id, ["pos.access", "dashboard.view", "products.view_purchase_price"]);
        await till.SignInAsync("both@example.test", "both123", "shop");
        var page = till.Open<ReportsViewModel>("reports");
        await Till.Until(() => page.StockValue != null);
        Assert.Equal("৳53,611.40", page.StockValue);
        Assert.DoesNotContain(page.Kpis, k => k.Title == "Gross profit");
    }

    [AvaloniaFact]
    public async Task Export_writes_the_csv_and_says_where()
    {
        await using var till = await Till.OpenAsync();
        // HOME is pointed at the test folder so the export lands there; finally restores the old
        // value even if an assertion fails.
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", till.Folder);
        try
        {
            await till.SignInOwnerAsync();
            await till.SellAsync(["2000000000015"]);
            var page = till.Open<ReportsViewModel>("reports");
            await Till.Until(() => page.Rows.Count == 1);
            page.ExportCommand.Execute(null);
            Assert.StartsWith(till.Folder, page.LastExport);
            Assert.Equal("Saved to " + page.LastExport, till.Shell.Toast);
            var lines = File.ReadAllLines(page.LastExport!);
            // Expected row for one rice sale: date, 1 bill, quantity 1, revenue 95.00, tax 0.00,
            // cost 80.00, profit 15.00, and margin 15 ÷ 95 ≈ 15.8.
            Assert.Equal($"{Day(0)},1,1.0000,95.00,0.00,80.00,15.00,15.8", lines[1]);
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [AvaloniaFact]
    public async Task Refresh_reads_the_open_tab_again()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var page = till.Open<ReportsViewModel>("reports");
        await Till.Until(() => page.Kpis.Count > 0);
        // The first card reads ৳0 because nothing has been sold yet.
        Assert.Equal("৳0", page.Kpis[0].Value);
        // A sale made meanwhile shows on Refresh.
        await till.SellAsync(["2000000000015"]);
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("৳95", page.Kpis[0].Value);
    }

    /// <summary>
    /// Returns a card's value and change text; throws unless exactly one card has the title.
    /// </summary>
    private static (string, string) Kpi(ReportsViewModel page, string title)
    {
        var k = page.Kpis.Single(x => x.Title == title);
        return (k.Value, k.Change);
    }

    /// <summary>
    /// Uses local time, so the expected ranges match the machine's date, and the invariant culture,
    /// so digits and separators stay fixed.
    /// </summary>
    private static string Day(int offset) => DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
