/*
 * Exercises the sales-order screen, package card check-in and serial lookup of a signed-in till
 * against an in-process server. OrderAsync creates each sale straight through the API and can top
 * up the customer's wallet as an advance; OrdersViewModel then lists orders, hands them over
 * against wallet and cash, or cancels them. Server data is read and changed under till.State.Gate,
 * sometimes to mimic another till acting between loading and handing over. Sku turns a SKU of the
 * seeded catalogue into the variation id the API expects.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Orders for later, package check-in and IMEI lookup (issue 8).</summary>
public class OrdersTests
{
    [AvaloniaFact]
    public async Task Orders_are_handed_over_from_wallet_and_cash_and_cancelled()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var rice = Sku(till, "RICE-1KG");
        // One order of three bags with a 200 advance, and one of a single bag with none.
        var paid = await OrderAsync(till, rice, "3", advance: "200");
        var dropped = await OrderAsync(till, rice, "1", advance: null);
        // A due date long past makes the first order overdue.
        lock (till.State.Gate) till.State.Shop.Sale(paid.Id).DueDate = "2000-01-01";

        var orders = till.Open<OrdersViewModel>("orders");
        await Till.Until(() => orders.Rows.Count == 2);
        Assert.Equal([(paid.Id, true), (dropped.Id, false)], orders.Rows.Select(r => (r.Id, r.Late))); // most overdue first
        await orders.OpenOrderCommand.ExecuteAsync(orders.Rows.Single(r => r.Id == paid.Id));
        Assert.True(orders.AsksHandOver);
        Assert.Contains("Rice 1kg", orders.HandOverLines);
        // The screen suggests the part not covered by the wallet.
        Assert.Equal("85", orders.Taking); // 285 less the 200 advance
        await orders.HandOverCommand.ExecuteAsync(null);

        // On failure the assertion message shows the hand-over error.
        Assert.False(orders.AsksHandOver, orders.HandOverError);
        Assert.StartsWith("Handed over: INV-", orders.Message);
        Assert.DoesNotContain("not printed", orders.Message);
        // The slice drops the "Handed over: " prefix and the last character, leaving the invoice
        // number, which must appear on the printed receipt.
        Assert.Contains(orders.Message!["Handed over: ".Length..^1], Encoding.ASCII.GetString(till.Printed()));
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var sale = t.Sale(paid.Id);
            // Handing over turns the order into a final invoice paid in full.
            Assert.Equal(("invoice", "final", 285m), (sale.DocType, sale.Status, sale.Paid));
            // The wallet is drawn first, then cash covers the rest.
            Assert.Equal(["Customer wallet", "Cash"], sale.Payments.Select(p => p.MethodName));
            // The whole 200 advance is spent, leaving the wallet at zero.
            Assert.Equal(0m, t.Wallets[sale.CustomerId!]);
            Assert.Equal(37m, t.StockOf(t.Warehouses[0].Id, rice)); // 40 seeded, 3 handed over
        }
        // The handed-over order leaves the list, leaving only the unpaid one.
        Assert.Equal([dropped.Id], orders.Rows.Select(r => r.Id));

        await orders.OpenOrderCommand.ExecuteAsync(orders.Rows[0]);
        await orders.CancelOrderCommand.ExecuteAsync(null);
        // Cancelling reports the order number and empties the list.
        Assert.Equal(dropped.Number + " cancelled.", orders.Message);
        Assert.Empty(orders.Rows);
        lock (till.State.Gate) Assert.Equal("cancelled", till.State.Shop.Sale(dropped.Id).Status);
    }

    [AvaloniaFact]
    public async Task A_hand_over_the_server_refuses_takes_nothing_and_stays_open()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // A one-bag order with a 50 advance in the wallet.
        var order = await OrderAsync(till, Sku(till, "RICE-1KG"), "1", advance: "50");
        var orders = till.Open<OrdersViewModel>("orders");
        await Till.Until(() => orders.Rows.Count == 1);
        await orders.OpenOrderCommand.ExecuteAsync(orders.Rows[0]);
        lock (till.State.Gate) till.State.Shop.Sale(order.Id).Status = "cancelled"; // cancelled at another till meanwhile

        await orders.HandOverCommand.ExecuteAsync(null);

        // The hand-over dialog stays open and shows the server's refusal.
        Assert.True(orders.AsksHandOver);
        Assert.Equal("This order was already handed over or cancelled.", orders.HandOverError);
        // Nothing was taken: the wallet still holds 50 and the order shows nothing paid.
        lock (till.State.Gate) Assert.Equal((50m, 0m), (till.State.Shop.Wallets[order.CustomerId!], till.State.Shop.Sale(order.Id).Paid));
    }

    [AvaloniaFact]
    public async Task Packages_check_in_by_card_code_and_say_why_a_card_is_refused()
    {
        await using var till = await Till.OpenAsync();
        // Adds frozen, cancelled and not-yet-started cards for the first member, dated relative to
        // today so they stay valid whenever the test runs.
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var rina = t.Memberships[0].CustomerId;
            // Dates use the invariant culture in yyyy-MM-dd form.
            string Day(int d) => DateTime.UtcNow.AddDays(d).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            t.Memberships.AddRange(
            [
                new MembershipRecord { Code = "GYM-2001", CustomerId = rina, PlanName = "Gym", StartDate = Day(-1), EndDate = Day(9), Status = "frozen" },
                new MembershipRecord { Code = "GYM-2002", CustomerId = rina, PlanName = "Gym", StartDate = Day(-1), EndDate = Day(9), Status = "cancelled" },
                new MembershipRecord { Code = "GYM-2003", CustomerId = rina, PlanName = "Gym", StartDate = Day(2), EndDate = Day(9) },
            ]);
        }
        await till.SignInOwnerAsync();
        var packages = till.Open<PackageViewModel>("packages");

        // A padded, lowercase code still finds the card.
        packages.Code = " gym-1001 ";
        await packages.UseCommand.ExecuteAsync(null);
        Assert.Equal(("One visit used", false), (packages.Headline, packages.Failed));
        // All but the last 22 characters of the detail are compared.
        Assert.Equal("Rina Akter · Gym monthly\n8 of 12 visits left", packages.Detail![..^22]);
        // The code box is cleared after a successful check-in.
        Assert.Null(packages.Code);
        // The first card's visit count rises by one.
        lock (till.State.Gate) Assert.Equal(4, till.State.Shop.Memberships[0].VisitsUsed);

        // Each code must be refused with the headline PackageViewModel.Why gives for its reason,
        // and that headline must differ from the one for no reason.
        foreach (var (code, reason) in new[] { ("NOPE-1", "not_found"), ("GYM-1002", "expired"), ("GYM-1003", "visits_used"),
                                               ("GYM-2001", "frozen"), ("GYM-2002", "cancelled"), ("GYM-2003", "not_started") })
        {
            packages.Code = code;
            await packages.UseCommand.ExecuteAsync(null);
            Assert.Equal((PackageViewModel.Why(reason), true), (packages.Headline, packages.Failed));
            Assert.NotEqual(PackageViewModel.Why(null), packages.Headline);
        }
        // Refused check-ins leave visit counts unchanged; only the first card moved.
        lock (till.State.Gate) Assert.Equal([4, 5, 10, 0, 0, 0], till.State.Shop.Memberships.Select(m => m.VisitsUsed));
    }

    [AvaloniaFact]
    public async Task Imei_lookup_shows_each_serial_with_status_and_history()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var phone = Sku(till, "PHONE-X1");
        string supplier, wh;
        // Supplier and warehouse ids are read under Gate before any API call.
        lock (till.State.Gate) (supplier, wh) = (till.State.Shop.Contacts.Single(c => c.Type == "supplier").Id, till.State.Shop.Warehouses[0].Id);
        // A received purchase brings in two phones, each with its own serial.
        var bought = await till.App.Api.CreatePurchaseAsync(new
        {
            contactId = supplier, warehouseId = wh, status = "received",
            lines = new[] { new { variationId = phone, qty = "2", unitCost = "12500", serials = new[] { "3544-0001", "3544-0002" } } },
            payments = Array.Empty<object>(),
        });
        // One of the two is sold on an invoice naming its serial.
        var sold = await OrderAsync(till, phone, "1", advance: null, "invoice", ["3544-0002"]);

        var serials = till.Open<SerialsViewModel>("serials");
        // A partial number matches both serials.
        serials.Query = "3544";
        await serials.FindCommand.ExecuteAsync(null);

        Assert.Null(serials.Message);
        // Rows are sorted here, so the check does not depend on the order the server returns.
        Assert.Equal(["3544-0001 In stock", "3544-0002 Sold"], serials.Rows.Select(r => r.Serial + " " + r.StatusText).OrderBy(x => x));
        var row = serials.Rows.Single(r => r.Serial == "3544-0002");
        Assert.Equal("Phone X1", row.Title);
        // Each history line is compared from its fourteenth character on; the first 13 are
        // ignored.
        Assert.Equal([$"Bought · {bought.Number} · Dhaka Traders", $"Sold · {sold.Number} · Rina Akter"], row.History.Split('\n').Select(l => l[13..]));

        serials.Query = "9999";
        await serials.FindCommand.ExecuteAsync(null);
        // A number matching no serial gives a message instead of rows.
        Assert.Equal("Nothing found. Check the number.", serials.Message);
    }

    /// <summary>
    /// Single throws unless exactly one variation carries the SKU.
    /// </summary>
    private static string Sku(Till till, string sku)
    {
        lock (till.State.Gate) return till.State.Shop.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == sku).Id;
    }

    /// <summary>A sale for Rina as the Sell screen sends it, with an advance into her wallet as Sell takes it.</summary>
    private static async Task<SaleDetail> OrderAsync(Till till, string variationId, string qty, string? advance, string docType = "sales_order", List<string>? serials = null)
    {
        // Customer, warehouse and cash method ids are read together under one Gate lock.
        string rina, wh, cash;
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            (rina, wh, cash) = (t.Contacts.Single(c => c.Name == "Rina Akter").Id, t.Warehouses[0].Id, t.PaymentMethods.Single(m => m.Type == "cash").Id);
        }
        // A new Guid per call gives every order its own key, so repeated calls create separate
        // sales.
        var sale = await till.App.Api.CreateSaleAsync(new SaleCreate
        {
            DocType = docType, CustomerId = rina, WarehouseId = wh, PayTermDays = 1,
            Lines = [new SaleLineInput { VariationId = variationId, Qty = qty, Serials = serials }],
        }, Guid.NewGuid().ToString());
        // The top-up's key is derived from the sale id, and its note names the sale number.
        if (advance is not null) await ContactsApi.TopUpWalletAsync(till.App.Api, rina, advance, cash, "Advance for " + sale.Number, "advance-" + sale.Id);
        return sale;
    }
}
