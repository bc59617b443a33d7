/*
 * Tests the purchases and expenses pages end to end. These cover listing with paging, search and a
 * due-only filter; recording purchases that add stock, take serials and take payments; and
 * recording expenses under new or existing categories. Records are seeded into Till.State.Shop
 * under its Gate before sign-in, the pages are driven through their commands, and results are
 * checked both on the page and in the server's records. NewPurchaseAsync opens a new purchase with
 * a supplier chosen, AddAsync adds the first search hit as a line, and StockOf reads
 * first-warehouse stock for a SKU.
 */
using Avalonia.Headless.XUnit;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Purchases and expenses (issue 13).</summary>
public class BuyingTests
{
    [AvaloniaFact]
    public async Task Purchases_list_searches_shows_only_dues_and_loads_more()
    {
        await using var till = await Till.OpenAsync();
        // 51 records are one more than the 50-row page, leaving exactly one for Load more. Every
        // tenth record (i = 0, 10, …, 50) has 40 paid of 100, giving six rows with 60 due, and
        // only i = 7 has a different supplier.
        lock (till.State.Gate)
            for (var i = 0; i < 51; i++)
                till.State.Shop.Purchases.Add(new PurchaseRecord { Id = "pur_x" + i, Number = $"PUR-9{i:00}", SupplierName = i == 7 ? "Karim Store" : "Dhaka Traders", CreatedAt = "2026-01-02T00:00:00.000Z", Total = 100m, Paid = i % 10 == 0 ? 40m : 100m });
        await till.SignInOwnerAsync();
        var page = till.Open<PurchasesViewModel>("purchases");
        // Loading must also be false, so the row count is never read in the middle of a load.
        await Till.Until(() => page.Rows.Count == 50 && !page.Loading);

        Assert.True(page.HasMore);
        await page.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(51, page.Rows.Count);
        Assert.False(page.HasMore);

        page.DueOnly = true; // its page is still on its way when the filter goes back off
        page.DueOnly = false;
        await Till.Until(() => !page.Loading && page.Rows.Count > 0);
        // Turning the filter off must end on the full first page with more to load, not on the
        // due-only page that was still arriving.
        Assert.Equal((50, true), (page.Rows.Count, page.HasMore));

        page.DueOnly = true;
        await Till.Until(() => page.Rows.Count == 6 && !page.Loading);
        // Each due row shows 100 - 40 = 60, formatted by the selling page's Money.
        Assert.All(page.Rows, r => Assert.Equal("due " + till.Shell.Pos!.Money(60m), r.DueText));

        page.DueOnly = false;
        page.Search = "karim";
        await Till.Until(() => page.Rows.Count == 1 && !page.Loading);
        // Search matches the supplier name regardless of case, and a row's title is the number, a
        // middle dot, then the supplier.
        Assert.Equal("PUR-907 · Karim Store", page.Rows[0].Title);
    }

    [AvaloniaFact]
    public async Task A_received_purchase_adds_stock_records_serials_pays_and_leaves_the_rest_owed()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var page = await NewPurchaseAsync(till);
        var phone = await AddAsync(page, "Phone");
        // Amounts are typed as text with group separators, so "12,000" is read as 12000.
        phone.UnitCost = "12,000";
        // Serials go one per line, and the line's quantity follows their count.
        phone.SerialsText = "IMEI-A\nIMEI-B";
        var rice = await AddAsync(page, "Rice");
        (rice.Qty, rice.UnitCost) = ("10", "80");
        (page.PaidNow, page.Method, page.RefNo) = ("4,000", page.Methods.Single(m => m.Name == "bKash"), "B-77");
        // The total is 2 × 12000 for the two serial-numbered phones plus 10 × 80 for rice, which
        // is 24800.
        Assert.Equal(till.Shell.Pos!.Money(24800m), page.TotalText);
        await page.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.PanelError);
        Assert.False(page.PanelOpen);
        // Paying 4000 of 24800 leaves 20800 due, shown both in the toast and on the saved row.
        Assert.Equal("PUR-000001 saved — stock added, " + till.Shell.Pos.Money(20800m) + " still due.", till.Shell.Toast);
        Assert.Equal("due " + till.Shell.Pos.Money(20800m), page.Rows.Single().DueText);
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var p = t.Purchases.Single();
            Assert.Equal(("received", "B-77", 24800m, "bKash"), (p.Status, p.RefNo, p.Total, p.Payments.Single().MethodName));
            Assert.Equal(["IMEI-A", "IMEI-B"], p.Lines[0].Serials);
            // Receiving adds each line's quantity to the first warehouse's stock.
            Assert.Equal((5m, 50m), (StockOf(t, "PHONE-X1"), StockOf(t, "RICE-1KG")));
            // The cost price is stored as a string with two decimals.
            Assert.Equal("12000.00", t.Products.SelectMany(x => x.Detail.Variations).Single(v => v.Sku == "PHONE-X1").PurchasePrice); // the new cost price
            // The supplier's balance goes negative by exactly the amount still owed.
            Assert.Equal("-20800.00", t.Contacts.Single(c => c.Name == "Dhaka Traders").Balance);
        }
    }

    [AvaloniaFact]
    public async Task An_ordered_purchase_adds_stock_when_marked_received()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var page = await NewPurchaseAsync(till);
        (await AddAsync(page, "Soap")).UnitCost = "35";
        // Saved as ordered only: stock stays at 144 until the row's Receive command adds the one
        // unit, and only then is the supplier owed 35.
        page.ReceiveNow = false;
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Null(page.PanelError);
        lock (till.State.Gate) Assert.Equal(144m, StockOf(till.State.Shop, "SOAP"));
        var row = page.Rows.Single();
        Assert.Contains("ordered, not received", row.Sub);

        await page.ReceiveCommand.ExecuteAsync(row);
        // A received row no longer offers Receive.
        Assert.False(page.Rows.Single().CanReceive);
        lock (till.State.Gate)
        {
            Assert.Equal(145m, StockOf(till.State.Shop, "SOAP"));
            Assert.Equal("-35.00", till.State.Shop.Contacts.Single(c => c.Name == "Dhaka Traders").Balance);
        }
    }

    [AvaloniaFact]
    public async Task A_purchase_waits_for_its_supplier_and_serials_and_shows_the_servers_refusal()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var page = await NewPurchaseAsync(till);
        // With no supplier chosen, Save stops at the first check.
        page.Supplier = null;
        var phone = await AddAsync(page, "Phone");
        phone.Qty = "two";
        // Adding the same item again keeps a single line and replaces the unreadable "two" with 1.
        await AddAsync(page, "Phone");
        Assert.Equal("1", Assert.Single(page.Lines).Qty);

        // Save checks the supplier first, then the serial count against the quantity, and each
        // failure only sets PanelError.
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Choose the supplier.", page.PanelError);
        page.Supplier = page.Suppliers.Single();
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Phone X1: enter 1 IMEI / serial numbers, one for each unit.", page.PanelError);
        (phone.SerialsText, phone.UnitCost, page.PaidNow) = ("IMEI-A", "100", "500");
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("The payments come to more than the total.", page.PanelError);
        Assert.True(page.PanelOpen);
        // None of the refused saves stored a purchase.
        lock (till.State.Gate) Assert.Empty(till.State.Shop.Purchases);
    }

    [AvaloniaFact]
    public async Task Staff_who_may_not_pay_buy_on_credit_and_cannot_receive_orders()
    {
        await using var till = await Till.OpenAsync();
        // The user may view and create purchases but has no right to pay, so the page turns off
        // CanPayNow.
        till.State.SetPermissions("shop", till.State.Both.Id, ["pos.access", "contacts.suppliers.view", "purchases.view", "purchases.create"]);
        await till.SignInAsync("both@example.test", "both123", "shop");
        var page = await NewPurchaseAsync(till);
        Assert.False(page.CanPayNow);
        (await AddAsync(page, "Rice")).UnitCost = "80";
        (page.PaidNow, page.ReceiveNow) = ("80", false);
        await page.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.PanelError);
        Assert.False(page.Rows.Single().CanReceive);
        lock (till.State.Gate) Assert.Equal(80m, till.State.Shop.Purchases.Single().Due);
    }

    [AvaloniaFact]
    public async Task Expenses_list_and_load_more()
    {
        await using var till = await Till.OpenAsync();
        // Seeds 51 expenses, each with one 500 item in the first expense category. The first fifty
        // are paid in full; the last has a note and nothing paid.
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            for (var i = 0; i < 51; i++)
            {
                var e = new ExpenseRecord { Id = "exp_x" + i, Number = $"EXP-9{i:00}", CreatedAt = "2026-01-02T00:00:00.000Z", Note = i == 50 ? "May rent" : null, Total = 500m, Paid = i == 50 ? 0m : 500m };
                e.Items.Add((t.ExpenseCategories[0].Id, null, 500m));
                t.Expenses.Add(e);
            }
        }
        await till.SignInOwnerAsync();
        var page = till.Open<ExpensesViewModel>("expenses");
        await Till.Until(() => page.Rows.Count == 50 && !page.Loading);

        // The first row is the last one seeded (EXP-950). Its title joins the category name and
        // note with a dash, and its due is the full 500.
        Assert.Equal(("Rent — May rent", "EXP-950 · 2026-01-02", "due " + till.Shell.Pos!.Money(500m)), (page.Rows[0].Title, page.Rows[0].Sub, page.Rows[0].DueText));
        Assert.True(page.HasMore);
        await page.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(51, page.Rows.Count);
        Assert.False(page.HasMore);
    }

    [AvaloniaFact]
    public async Task An_expense_is_recorded_under_a_new_or_picked_category_paid_or_left_due()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var page = till.Open<ExpensesViewModel>("expenses");
        // The two seeded categories and the payment methods must be loaded before a new expense is
        // filled in.
        await Till.Until(() => page.Categories.Count == 2 && page.Methods.Count > 0 && !page.Loading);

        page.NewCommand.Execute(null);
        (page.NewCategory, page.Amount, page.Description, page.Method) = ("Transport", "1,250", "Van hire", page.Methods.Single(m => m.Name == "Card"));
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Null(page.PanelError);
        Assert.False(page.PanelOpen);
        Assert.Equal("EXP-000001 saved — " + till.Shell.Pos!.Money(1250m) + " paid.", till.Shell.Toast);

        page.NewCommand.Execute(null);
        (page.Category, page.Amount, page.Paid) = (page.Categories.Single(c => c.Name == "Utilities"), "300", false);
        await page.SaveCommand.ExecuteAsync(null);
        // The newest expense is listed first, and one without a description is titled by its
        // category alone.
        Assert.Equal(["Utilities", "Transport — Van hire"], page.Rows.Select(r => r.Title));
        Assert.Equal("due " + till.Shell.Pos.Money(300m), page.Rows[0].DueText);
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            Assert.Contains(t.ExpenseCategories, c => c.Name == "Transport");
            // The unpaid expense has no payment, so SingleOrDefault yields null for its method
            // name.
            Assert.Equal([(1250m, 1250m, "Card"), (300m, 0m, null)], t.Expenses.Select(e => (e.Total, e.Paid, e.Payments.SingleOrDefault()?.MethodName)));
        }
    }

    private static async Task<PurchasesViewModel> NewPurchaseAsync(Till till)
    {
        // Settings.WarehouseId is filled in after sign-in, so the helper waits for it before
        // starting a purchase.
        await Till.Until(() => till.App.Settings.WarehouseId is not null);
        var page = till.Open<PurchasesViewModel>("purchases");
        await Till.Until(() => page.Methods.Count > 0 && !page.Loading);
        await page.NewCommand.ExecuteAsync(null);
        page.Supplier = page.Suppliers.Single(s => s.Name == "Dhaka Traders");
        return page;
    }

    private static async Task<PurchaseLineVm> AddAsync(PurchasesViewModel page, string search)
    {
        page.ItemSearch = search;
        // Item search runs asynchronously. The first hit is added, and the last entry in Lines is
        // returned.
        await Till.Until(() => page.ItemResults.Count > 0);
        page.AddItemCommand.Execute(page.ItemResults[0]);
        return page.Lines[^1];
    }

    /// <summary>
    /// Reads server stock for the first warehouse and the one variation with that SKU. Single
    /// throws if the SKU is missing or repeated.
    /// </summary>
    private static decimal StockOf(Tenant t, string sku) =>
        t.StockOf(t.Warehouses[0].Id, t.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == sku).Id);
}
