/*
 * Runs the Sell screen end to end: items are added by search, barcode or code from the synced
 * catalogue, and the cart is priced. Pay then sends the sale to the in-process server. Tests check
 * the stored sale, stock, contact balances, printed receipt bytes and the status text. Shop
 * settings and data are changed through a setup callback before sign-in, so the till picks them up
 * when it loads. The last test builds a PosCart directly with price lists to check line merging
 * and customer-group pricing without any window.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Bramemex.Core.Api;
using Bramemex.Core.Money;
using Bramemex.Core.Pos;
using Bramemex.Desktop.Services;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

public class SellTests
{
    /// <summary>Sets the stand-in up, signs in (the owner unless <paramref name="cashier"/>) and opens Sell.</summary>
    private static async Task<Till> SellAsync(Action<ServerState>? setup = null, bool cashier = false)
    {
        // Setup runs on the server state before sign-in, so seeded settings and prices are in
        // place when the till loads them.
        var till = await Till.OpenAsync();
        setup?.Invoke(till.State);
        await (cashier ? till.SignInAsync("both@example.test", "both123", "shop") : till.SignInOwnerAsync());
        var pos = till.Open<PosViewModel>("sell");
        // Waits for payment methods and the local catalogue, since Pay and Code depend on both.
        await Till.Until(() => pos.Methods.Count > 0 && till.App.Sync!.Items.Count > 0);
        return till;
    }

    /// <summary>
    /// Adds the first result, so a term that matches several items adds whichever is listed first.
    /// </summary>
    private static async Task AddAsync(PosViewModel pos, string term)
    {
        pos.Search = term;
        await Till.Until(() => pos.Results.Count > 0);
        pos.AddResultCommand.Execute(pos.Results[0]);
    }

    /// <summary>
    /// Looks the code up in the synced catalogue, which the tests feed SKUs such as RICE-1KG, and
    /// adds the found item.
    /// </summary>
    private static void Code(Till till, string code) => till.Shell.Pos!.AddItemCommand.Execute(till.App.Sync!.ByCode(code));

    /// <summary>
    /// Expects the search to match exactly one customer, then picks it.
    /// </summary>
    private static void Pick(PosViewModel pos, string search)
    {
        pos.OpenCustomersCommand.Execute(null);
        pos.CustomerSearch = search;
        pos.PickCustomerCommand.Execute(Assert.Single(pos.CustomerResults));
    }

    private static Task Pay(PosViewModel pos) => pos.PayCommand.ExecuteAsync(null);

    /// <summary>
    /// Returns the newest sale; throws when there are no sales.
    /// </summary>
    private static SaleRecord LastSale(Till till) { lock (till.State.Gate) return till.State.Shop.Sales[^1]; }

    private static decimal Stock(Till till, string sku)
    {
        lock (till.State.Gate) return till.State.Shop.StockOf(till.State.Shop.Warehouses[0].Id, till.State.Shop.Items().First(i => i.Sku == sku).VariationId);
    }

    /// <summary>
    /// Receipt bytes are decoded as UTF-8 so the sale number and the drawer sequence can be
    /// searched as text.
    /// </summary>
    private static string Printed(Till till) => Encoding.UTF8.GetString(till.Printed());

    private static bool Kicked(Till till) => Printed(till).Contains("\u001bp", StringComparison.Ordinal); // ESC p

    [AvaloniaFact]
    public async Task Typing_or_a_barcode_adds_and_pay_saves_prints_and_moves_stock()
    {
        // Rice added by name and again by barcode makes 2 × 95 = 190. Receiving 200 gives 10
        // change, and stock drops from 40 to 38.
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        pos.Search = "2000000000015"; // Enter on a barcode the till keeps
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        pos.Received = "200";
        Assert.Equal("Change: ৳10", pos.Change);
        await Pay(pos);
        var sale = LastSale(till);
        Assert.Equal((190m, 38m), (sale.Total, Stock(till, "RICE-1KG")));
        Assert.Equal(sale.Number + " saved — give change ৳10", pos.Status);
        Assert.Contains(sale.Number, Printed(till));
        Assert.True(Kicked(till)); // a cash sale opens the drawer
    }

    [AvaloniaFact]
    public async Task With_no_local_catalogue_typing_and_a_barcode_ask_the_server()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        // Emptying the cached items forces both the typed search and the barcode to be looked up
        // on the server.
        till.App.Sync!.Store.Set("items", new List<PosItem>());
        await AddAsync(pos, "rice");
        pos.Search = "2000000000022";
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        Assert.Equal(["Rice 1kg", "Soybean Oil 1L"], pos.Lines.Select(l => l.Name));
    }

    [AvaloniaFact]
    public async Task The_variant_grid_shows_stock_and_adds_the_picked_size()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "shirt");
        var cells = pos.VariantRows.SelectMany(r => r.Cells).ToList();
        // Each size cell shows its stock once that loads; cells[1] is the M size, whose stock goes
        // from 10 to 9.
        await Till.Until(() => cells.All(c => c.Detail == "10 left"));
        pos.PickVariantCommand.Execute(cells[1]);
        await Pay(pos);
        Assert.Equal(9m, Stock(till, "TSHIRT-M"));
    }

    [AvaloniaFact]
    public async Task The_service_staff_question_puts_who_served_on_the_line()
    {
        // With serviceStaffRequired set, each added item asks who served it.
        await using var till = await SellAsync(s => s.SetSetting("shop", "pos", "serviceStaffRequired", true));
        var pos = till.Shell.Pos!;
        await Till.Until(() => till.App.Sync!.CachedServiceStaff.Count > 0);
        Code(till, "RICE-1KG");
        pos.PickStaffCommand.Execute(Assert.Single(pos.StaffChoices));
        Assert.Equal("Bina Das", pos.Lines[0].UnitAndStaff);
        await Pay(pos);
        Assert.Equal(till.State.Both.Id, LastSale(till).Lines[0].StaffId);
        // Soap asks for staff and then for its unit; cancelling the unit question must leave the
        // next item's staff question open.
        Code(till, "SOAP");
        pos.PickStaffCommand.Execute(pos.StaffChoices[0]);
        pos.CancelUnitCommand.Execute(null);
        Code(till, "RICE-1KG");
        Assert.True(pos.AsksStaff); // a cancelled unit question does not answer the next item's
    }

    [AvaloniaFact]
    public async Task A_box_of_soap_sells_at_twelve_pieces()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await Till.Until(() => till.App.Sync!.CachedUnits.Count > 0);
        // Soap sells by the piece or by the box of 12, so a box is 12 × 45 = 540 and takes 12 of
        // the 144 pieces, leaving 132.
        Code(till, "SOAP");
        Assert.Equal(["Piece ৳45", "Box ৳540"], pos.UnitChoices.Select(u => u.Name + " " + u.PriceText));
        pos.PickUnitCommand.Execute(pos.UnitChoices[1]);
        await Pay(pos);
        Assert.Equal((540m, 132m), (LastSale(till).Total, Stock(till, "SOAP")));
    }

    [AvaloniaFact]
    public async Task Each_phone_takes_its_own_imei()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "phone");
        // The second pass raises the quantity and repeats IMEI-1, which is refused. The third pass
        // finds the serial question still open, so it enters IMEI-2 without raising the quantity
        // again.
        foreach (var imei in new[] { "IMEI-1", "IMEI-1", "IMEI-2" })
        {
            if (!pos.AsksSerial) pos.Lines[0].IncreaseCommand.Execute(null);
            pos.SerialText = imei;
            pos.ConfirmSerialCommand.Execute(null);
        }
        Assert.Equal("This IMEI / serial is already on the bill.", pos.SerialError);
        await Pay(pos);
        Assert.Equal(["IMEI-1", "IMEI-2"], LastSale(till).Lines[0].Serials);
    }

    [AvaloniaFact]
    public async Task Quantity_remove_clear_and_undo()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        await AddAsync(pos, "oil");
        // Rice goes from 1 to 3 to 2, so 2 × 95 + 185 oil = 375. Removing the oil and clearing
        // leave nothing, and undo brings back only the cleared rice line.
        for (var i = 0; i < 3; i++) (i < 2 ? pos.Lines[0].IncreaseCommand : pos.Lines[0].DecreaseCommand).Execute(null);
        Assert.Equal("৳375", pos.Total);
        pos.Lines[1].RemoveCommand.Execute(null);
        pos.ClearSaleCommand.Execute(null);
        Assert.Equal("৳0", pos.Total);
        pos.UndoClearCommand.Execute(null);
        Assert.Equal(("৳190", "2"), (pos.Total, Assert.Single(pos.Lines).QtyText));
    }

    [AvaloniaFact]
    public async Task Bill_discount_rules_and_promotions_price_the_sale_as_the_server_does()
    {
        // The oil gets a 10% discount rule and the rice a buy-two-get-one promotion.
        await using var till = await SellAsync(s => s.Shop.Pricing = new PricingRules
        {
            DiscountRules = [new DiscountRule { Id = "r1", Value = "10", ProductIds = [s.Shop.Products[1].Id] }],
            Promotions = [new Promotion { Id = "p1", Name = "2+1", Kind = "buy_x_get_y", BuyQty = 2, GetQty = 1, ProductIds = [s.Shop.Products[0].Id] }],
        });
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "oil"); // 185 less 10% = 166.50
        for (var i = 0; i < 3; i++) await AddAsync(pos, "rice"); // 3 x 95, one free
        // 166.50 + 2 × 95 = 356.50, with the third rice free.
        Assert.Equal("৳356.50", pos.Total);
        // 10% of the pre-promotion subtotal 166.50 + 285 = 451.50 is 45.15, and 356.50 − 45.15 =
        // 311.35.
        pos.OrderDiscountText = "10%";
        Assert.Equal("৳311.35", pos.Total); // a share of the subtotal before the promotion
        // A plain amount is taken off as typed: 356.50 − 6.50 = 350.
        pos.OrderDiscountText = "6.50";
        await Pay(pos);
        Assert.Equal(350m, LastSale(till).Total);
    }

    [AvaloniaFact]
    public async Task A_customer_is_searched_picked_and_cleared()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        // The customer is found by name, cleared back to walk-in, then found again by a phone
        // prefix.
        Pick(pos, "rina");
        pos.ClearCustomerCommand.Execute(null);
        Assert.Equal("Walk-in customer", pos.CustomerTitle);
        Pick(pos, "0171100");
        Assert.Equal(("Rina Akter", "01711000001"), (pos.CustomerTitle, pos.CustomerDetail));
    }

    [AvaloniaFact]
    public async Task A_new_customer_added_at_the_till_reaches_the_server_and_the_bill()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        // The phone typed in the search is carried into the new customer form, and the saved
        // customer goes on the bill. Paying 50 of 95 leaves 45 on their balance.
        pos.OpenCustomersCommand.Execute(null);
        pos.CustomerSearch = "01712345678";
        pos.StartNewCustomerCommand.Execute(null);
        pos.NewCustomerName = "Karim";
        await pos.SaveNewCustomerCommand.ExecuteAsync(null);
        pos.Received = "50";
        await Pay(pos);
        var karim = till.State.Shop.Contacts.Single(c => c.Id == LastSale(till).CustomerId);
        Assert.Equal(("Karim", "01712345678", "45.00"), (karim.Name, karim.Phone, karim.Balance));
    }

    [AvaloniaFact]
    public async Task A_card_payment_keeps_its_reference_and_leaves_the_drawer_shut()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        // A card payment needs a reference, which is stored with the payment; unlike cash, it does
        // not open the drawer.
        pos.SelectMethodCommand.Execute(pos.Methods.First(m => m.Name == "Card"));
        Assert.True(pos.NeedsReference);
        pos.Reference = "TX-77";
        await Pay(pos);
        var paid = Assert.Single(LastSale(till).Payments);
        Assert.Equal(("Card", "95.00", "TX-77"), (paid.MethodName, paid.Amount, paid.Reference));
        Assert.False(Kicked(till));
    }

    [AvaloniaFact]
    public async Task Put_on_due_stops_a_cashier_at_the_credit_limit()
    {
        // Putting the whole 95 on due breaks the limit of 50, so the sale is refused. Receiving 45
        // then leaves exactly 50 due, which fits.
        await using var till = await SellAsync(s => s.Shop.Contacts.First(c => c.Name == "Rina Akter").CreditLimit = "50", cashier: true);
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        Pick(pos, "rina");
        pos.PutOnDueCommand.Execute(null);
        Assert.Equal("Due: ৳95", pos.Change);
        await Pay(pos);
        Assert.StartsWith("Rina Akter has a credit limit of ৳50 and already owes ৳0.", pos.Status);
        pos.Received = "45";
        await Pay(pos);
        Assert.Equal("50.00", till.State.Shop.Contacts.First(c => c.Id == LastSale(till).CustomerId).Balance);
    }

    [AvaloniaFact]
    public async Task A_large_mushak_bill_asks_who_is_buying()
    {
        // A VAT registration number, the receipt setting and a rice price of 26,000 make the bill
        // large enough that Pay stops to ask for the buyer.
        await using var till = await SellAsync(s =>
        {
            s.SetSetting("shop", "general", "vatRegNo", "000111222-0101");
            s.SetSetting("shop", "vat", "mushakOnReceipt", true);
            s.Shop.Price(s.Shop.Products[0], s.Shop.Products[0].Detail.Variations[0], "26000.00", "80.00", includesTax: true);
        });
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        await Pay(pos);
        Assert.True(pos.AsksBuyer);
        pos.ChooseBuyerCommand.Execute(null);
        Pick(pos, "rina");
        // Picking the buyer finishes the pending sale, which empties the cart.
        await Till.Until(() => pos.CartIsEmpty);
        Assert.Equal("Rina Akter", LastSale(till).CustomerName);
    }

    [AvaloniaFact]
    public async Task An_order_for_later_takes_an_advance_and_prints_its_slip()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        // Without a customer the order is not saved; only the customer error is shown.
        pos.OrderForLaterCommand.Execute(null);
        Assert.Equal("An order needs a customer.", pos.CustomerError);
        pos.CustomerSearch = "rina";
        pos.PickCustomerCommand.Execute(Assert.Single(pos.CustomerResults));
        pos.OrderAdvance = "60";
        await pos.SaveOrderCommand.ExecuteAsync(null);
        var order = LastSale(till);
        // An order moves no stock, so rice stays at 40; the 60 advance goes to the customer's
        // wallet.
        Assert.Equal(("sales_order", "ordered", 40m), (order.DocType, order.Status, Stock(till, "RICE-1KG")));
        lock (till.State.Gate) Assert.Equal(60m, till.State.Shop.Wallets[order.CustomerId!]);
        Assert.StartsWith(order.Number + " saved for", pos.Status);
        Assert.Contains(order.Number, Printed(till));
    }

    [AvaloniaFact]
    public async Task The_register_must_be_opened_when_the_shop_requires_it()
    {
        // With requireOpenRegister set, Pay is refused until a register is opened. The cash then
        // expected is the 1,000 opening float plus the 95 sale.
        await using var till = await SellAsync(s => s.SetSetting("shop", "pos", "requireOpenRegister", true));
        var pos = till.Shell.Pos!;
        await AddAsync(pos, "rice");
        await Pay(pos);
        Assert.Equal("Open the register before selling.", pos.Status);
        pos.OpeningCash = "1,000";
        await pos.OpenRegisterCommand.ExecuteAsync(null);
        await Pay(pos);
        lock (till.State.Gate) Assert.Equal("1095.00", till.State.Shop.Session(till.State.Shop.Registers.Single()).ExpectedCash);
    }

    [AvaloniaFact]
    public async Task Pay_and_enter_say_what_is_missing()
    {
        await using var till = await SellAsync();
        var pos = till.Shell.Pos!;
        await Pay(pos);
        Assert.Equal("Add something to the bill first.", pos.Status);
        // An unknown code leaves the bill unchanged and names the code in the status.
        pos.Search = "999";
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        Assert.Equal("No product for \"999\".", pos.Status);
        await AddAsync(pos, "rice");
        pos.Received = "50";
        await Pay(pos);
        // Paying 50 of 95 with no customer stops to ask who owes the 45, and no sale is saved.
        Assert.Equal((true, "৳45 stays on due. Choose who owes it."), (pos.AsksCustomer, pos.CustomerError));
        Assert.Empty(till.State.Shop.Sales);
    }

    [AvaloniaFact]
    public async Task The_customer_display_shows_the_bill_then_paid_and_change()
    {
        await using var till = await Till.OpenAsync();
        // The setting is saved and the till restarted before sign-in, so the display window exists
        // when Sell opens.
        till.App.Settings.CustomerDisplay.Enabled = true;
        till.App.Settings.Save();
        await till.RestartAsync();
        await till.SignInOwnerAsync();
        var pos = till.Open<PosViewModel>("sell");
        // The display's view model is taken from the last customer display window the app opened.
        var shown = (CustomerDisplayViewModel)((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!)
            .Windows.OfType<CustomerDisplayWindow>().Last().DataContext!;
        await AddAsync(pos, "rice");
        Assert.Equal(("bill", "৳95", "Rice 1kg"), (shown.State, shown.Total, shown.Lines.Single().Name));
        pos.Received = "100";
        await Pay(pos);
        // Paying 100 for a 95 bill shows 5 change.
        Assert.Equal(("paid", "1 item", "৳100", "৳5"), (shown.State, shown.ItemsText, shown.PaidText, shown.ChangeText));
    }

    [Fact]
    public void The_cart_merges_plain_lines_and_prices_by_the_customers_group()
    {
        PosItem tea = new() { VariationId = "v", SellPrice = "100", SellPriceIncTax = "100" };
        // A staff group gets 10% off the 100 price. A trade group is priced from its own list at
        // 80% of it. The branch default applies when no customer is set.
        var lists = new PriceLists
        {
            CustomerGroups = [new() { Id = "staff", AdjustmentPct = "-10" }, new() { Id = "trade", PriceGroupId = "trade" }],
            BranchDefaults = [new() { BranchId = "b", PriceGroupId = "retail" }],
            Prices = [new() { PriceGroupId = "trade", VariationId = "v", PriceType = "percentage", Value = "80" }],
        };
        var cart = new PosCart(new SettingsBootstrap(), new PricingRules { PriceLists = lists }) { BranchId = "b" };
        var line = cart.Add(tea);
        // Adding the same plain item again returns the same line with its quantity raised.
        Assert.Same(line, cart.Add(tea));
        line.DiscountPct = 5; // a line with its own discount takes no more units
        Assert.NotSame(line, cart.Add(tea));
        cart.Customer = new ContactItem { CustomerGroupId = "staff" };
        // Staff group: 100 less 10% is 90 on both lines, and the 5% line discount stays out of the
        // unit price.
        Assert.Equal([90m, 90m], cart.Lines.Select(l => l.UnitPrice));
        cart.Customer = new ContactItem { CustomerGroupId = "trade" };
        // Trade group: 80 a unit, so the two-unit line with 5% off is 2 × 80 × 0.95 = 152, plus 80
        // for the other line, for 232.
        Assert.Equal("232.0000", cart.Totals().Total);
    }
}
