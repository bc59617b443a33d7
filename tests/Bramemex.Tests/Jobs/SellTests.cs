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
    /// <summary>Signs the owner in (after <paramref name="setup"/> on the stand-in) and opens Sell with its catalogue.</summary>
    private static async Task<(Till, PosViewModel)> SellAsync(Action<ServerState>? setup = null)
    {
        var till = await Till.OpenAsync();
        setup?.Invoke(till.State);
        await till.SignInOwnerAsync();
        var pos = till.Open<PosViewModel>("sell");
        await Till.Until(() => pos.Methods.Count > 0 && till.App.Sync!.Items.Count > 0);
        return (till, pos);
    }

    private static async Task AddAsync(PosViewModel pos, string term)
    {
        pos.Search = term;
        await Till.Until(() => pos.Results.Count > 0);
        pos.AddResultCommand.Execute(pos.Results[0]);
    }

    private static SaleRecord LastSale(Till till) { lock (till.State.Gate) return till.State.Shop.Sales[^1]; }

    private static decimal Stock(Till till, string sku)
    {
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var v = t.Products.SelectMany(p => p.Detail.Variations).First(v => v.Sku == sku);
            return t.StockOf(t.Warehouses[0].Id, v.Id);
        }
    }

    private static string Printed(Till till) => Encoding.UTF8.GetString(till.Printed());

    /// <summary>Whether the receipt ends by kicking the drawer (ESC p).</summary>
    private static bool Kicked(Till till) => Printed(till).Contains("\u001bp", StringComparison.Ordinal);

    [AvaloniaFact]
    public async Task Typing_finds_the_item_and_pay_saves_prints_and_moves_stock()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "rice");
        pos.Lines[0].IncreaseCommand.Execute(null);
        pos.Received = "200";
        Assert.Equal("Change: ৳10", pos.Change);
        await pos.PayCommand.ExecuteAsync(null);

        var sale = LastSale(till);
        Assert.Equal(190m, sale.Total);
        Assert.Equal(38m, Stock(till, "RICE-1KG"));
        Assert.Contains(sale.Number + " saved — give change ৳10", pos.Status);
        Assert.Contains(sale.Number, Printed(till));
        Assert.True(Kicked(till)); // a cash sale opens the drawer
        Assert.Empty(pos.Lines);
    }

    [AvaloniaFact]
    public async Task With_no_local_catalogue_typing_and_a_barcode_ask_the_server()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        till.App.Sync!.Store.Set("items", new List<PosItem>());
        await AddAsync(pos, "rice");
        pos.Search = "2000000000022";
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        Assert.Equal(["Rice 1kg", "Soybean Oil 1L"], pos.Lines.Select(l => l.Name));
    }

    [AvaloniaFact]
    public async Task Enter_adds_a_barcode_and_names_an_unknown_one()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        pos.Search = "2000000000022";
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        Assert.Equal("Soybean Oil 1L", Assert.Single(pos.Lines).Name);
        pos.Search = "999";
        await Task.Delay(300);
        await pos.SubmitSearchCommand.ExecuteAsync(null);
        Assert.Equal("No product for \"999\".", pos.Status);
    }

    [AvaloniaFact]
    public async Task The_variant_grid_shows_stock_and_adds_the_picked_size()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "shirt");
        Assert.True(pos.AsksVariant);
        await Till.Until(() => pos.VariantRows.SelectMany(r => r.Cells).All(c => c.Detail == "10 left"));
        pos.PickVariantCommand.Execute(pos.VariantRows.SelectMany(r => r.Cells).First(c => c.Item!.Sku == "TSHIRT-M"));
        Assert.Equal("T-Shirt - M", Assert.Single(pos.Lines).Name);
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(9m, Stock(till, "TSHIRT-M"));
    }

    [AvaloniaFact]
    public async Task The_service_staff_question_puts_who_served_on_the_line()
    {
        var (till, pos) = await SellAsync(s => s.SetSetting("shop", "pos", "serviceStaffRequired", true));
        await using var _ = till;
        await Till.Until(() => { pos.AddItemCommand.Execute(till.App.Sync!.ByCode("RICE-1KG")); return pos.AsksStaff; });
        Assert.False(pos.CanSkipStaff);
        pos.PickStaffCommand.Execute(Assert.Single(pos.StaffChoices));
        Assert.Equal("Bina Das", pos.Lines[0].StaffName);
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(till.State.Both.Id, LastSale(till).Lines[0].StaffId);
    }

    [AvaloniaFact]
    public async Task A_box_of_soap_sells_at_twelve_pieces()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await Till.Until(() => { pos.AddItemCommand.Execute(till.App.Sync!.ByCode("SOAP")); return pos.AsksUnit; });
        Assert.Equal(["Piece ৳45", "Box ৳540"], pos.UnitChoices.Select(u => u.Name + " " + u.PriceText));
        pos.PickUnitCommand.Execute(pos.UnitChoices[1]);
        Assert.Equal("৳540", pos.Total);
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(132m, Stock(till, "SOAP"));
    }

    [AvaloniaFact]
    public async Task Each_phone_takes_its_own_imei()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "phone");
        pos.SerialText = "IMEI-1";
        pos.ConfirmSerialCommand.Execute(null);
        pos.Lines[0].IncreaseCommand.Execute(null);
        pos.SerialText = "IMEI-1";
        pos.ConfirmSerialCommand.Execute(null);
        Assert.Equal("This IMEI / serial is already on the bill.", pos.SerialError);
        pos.SerialText = "IMEI-2";
        pos.ConfirmSerialCommand.Execute(null);
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(["IMEI-1", "IMEI-2"], LastSale(till).Lines[0].Serials);
    }

    [AvaloniaFact]
    public async Task Quantity_remove_clear_and_undo()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "rice");
        await AddAsync(pos, "oil");
        pos.Lines[0].IncreaseCommand.Execute(null);
        pos.Lines[0].IncreaseCommand.Execute(null);
        pos.Lines[0].DecreaseCommand.Execute(null);
        Assert.Equal("৳375", pos.Total);
        pos.Lines[1].RemoveCommand.Execute(null);
        Assert.Equal("৳190", pos.Total);
        pos.ClearSaleCommand.Execute(null);
        Assert.Equal("৳0", pos.Total);
        pos.UndoClearCommand.Execute(null);
        Assert.Equal("৳190", pos.Total);
        Assert.Equal("2", Assert.Single(pos.Lines).QtyText);
    }

    [AvaloniaFact]
    public async Task Bill_discount_rules_and_promotions_price_the_sale_as_the_server_does()
    {
        var (till, pos) = await SellAsync(s =>
        {
            s.Shop.Pricing = new PricingRules
            {
                DiscountRules = [new DiscountRule { Id = "r1", Value = "10", ProductIds = [s.Shop.Products[1].Id] }],
                Promotions = [new Promotion { Id = "p1", Name = "2+1", Kind = "buy_x_get_y", BuyQty = 2, GetQty = 1, ProductIds = [s.Shop.Products[0].Id] }],
            };
        });
        await using var _ = till;
        await AddAsync(pos, "oil");     // 185 less 10% = 166.50
        for (var i = 0; i < 3; i++) await AddAsync(pos, "rice"); // 3 x 95, one free
        Assert.Equal("৳356.50", pos.Total);
        pos.OrderDiscountText = "10%";
        Assert.Equal("৳311.35", pos.Total); // a share of the subtotal before the promotion
        pos.OrderDiscountText = "6.50";
        Assert.Equal("৳350", pos.Total);
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(350m, LastSale(till).Total);
    }

    private static async Task PickAsync(PosViewModel pos, string search)
    {
        pos.OpenCustomersCommand.Execute(null);
        pos.CustomerSearch = search;
        pos.PickCustomerCommand.Execute(Assert.Single(pos.CustomerResults));
        await Task.Yield();
    }

    [AvaloniaFact]
    public async Task A_customer_is_searched_picked_and_cleared_and_put_on_due()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "rice");
        await PickAsync(pos, "rina");
        Assert.Equal("Rina Akter", pos.CustomerTitle);
        pos.ClearCustomerCommand.Execute(null);
        Assert.False(pos.HasCustomer);
        await PickAsync(pos, "0171100");
        pos.PutOnDueCommand.Execute(null);
        Assert.Equal("Due: ৳95", pos.Change);
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(95m, LastSale(till).Due);
        lock (till.State.Gate) Assert.Equal("95.00", till.State.Shop.Contacts.First(c => c.Name == "Rina Akter").Balance);
    }

    [AvaloniaFact]
    public async Task A_new_customer_added_at_the_till_reaches_the_server_and_the_bill()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "rice");
        pos.OpenCustomersCommand.Execute(null);
        pos.CustomerSearch = "01712345678";
        pos.StartNewCustomerCommand.Execute(null);
        pos.NewCustomerName = "Karim";
        await pos.SaveNewCustomerCommand.ExecuteAsync(null);
        Assert.Equal("Karim", pos.CustomerTitle);
        pos.Received = "50";
        await pos.PayCommand.ExecuteAsync(null);
        lock (till.State.Gate)
        {
            var karim = till.State.Shop.Contacts.Single(c => c.Name == "Karim");
            Assert.Equal(("01712345678", "45.00"), (karim.Phone, karim.Balance));
            Assert.Equal(karim.Id, LastSale(till).CustomerId);
        }
    }

    [AvaloniaFact]
    public async Task A_card_payment_keeps_its_reference_and_leaves_the_drawer_shut()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "rice");
        pos.SelectMethodCommand.Execute(pos.Methods.First(m => m.Name == "Card"));
        Assert.True(pos.NeedsReference);
        pos.Reference = "TX-77";
        await pos.PayCommand.ExecuteAsync(null);
        var paid = Assert.Single(LastSale(till).Payments);
        Assert.Equal(("Card", "95.00", "TX-77"), (paid.MethodName, paid.Amount, paid.Reference));
        Assert.False(Kicked(till));
    }

    [AvaloniaFact]
    public async Task A_cashier_cannot_take_a_customer_past_the_credit_limit()
    {
        var till = await Till.OpenAsync();
        await using var _ = till;
        lock (till.State.Gate) till.State.Shop.Contacts.First(c => c.Name == "Rina Akter").CreditLimit = "50";
        await till.SignInAsync("both@example.test", "both123", "shop");
        var pos = till.Open<PosViewModel>("sell");
        await Till.Until(() => pos.Methods.Count > 0 && till.App.Sync!.Items.Count > 0);
        await AddAsync(pos, "rice");
        await PickAsync(pos, "rina");
        pos.Received = "40";
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal("Rina Akter has a credit limit of ৳50 and already owes ৳0. Take more money now, or ask a manager.", pos.Status);
        pos.Received = "45";
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(50m, LastSale(till).Due);
    }

    [AvaloniaFact]
    public async Task A_large_mushak_bill_asks_who_is_buying()
    {
        var (till, pos) = await SellAsync(s =>
        {
            s.SetSetting("shop", "general", "vatRegNo", "000111222-0101");
            s.SetSetting("shop", "vat", "mushakOnReceipt", true);
            var rice = s.Shop.Products[0];
            s.Shop.Price(rice, rice.Detail.Variations[0], "26000.00", "80.00", includesTax: true);
        });
        await using var _ = till;
        await AddAsync(pos, "rice");
        await pos.PayCommand.ExecuteAsync(null);
        Assert.True(pos.AsksBuyer);
        pos.ChooseBuyerCommand.Execute(null);
        await PickAsync(pos, "rina");
        await Till.Until(() => till.State.Shop.Sales.Count == 1);
        Assert.Equal("Rina Akter", LastSale(till).CustomerName);
    }

    [AvaloniaFact]
    public async Task An_order_for_later_takes_an_advance_and_prints_its_slip()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await AddAsync(pos, "rice");
        pos.OrderForLaterCommand.Execute(null);
        Assert.Equal("An order needs a customer.", pos.CustomerError);
        pos.CustomerSearch = "rina";
        pos.PickCustomerCommand.Execute(Assert.Single(pos.CustomerResults));
        Assert.True(pos.AsksOrder);
        pos.OrderAdvance = "60";
        await pos.SaveOrderCommand.ExecuteAsync(null);
        var order = LastSale(till);
        Assert.Equal(("sales_order", "ordered"), (order.DocType, order.Status));
        Assert.Equal(40m, Stock(till, "RICE-1KG"));
        lock (till.State.Gate) Assert.Equal(60m, till.State.Shop.Wallets[order.CustomerId!]);
        Assert.Contains(order.Number + " saved for", pos.Status);
        Assert.Contains(order.Number, Printed(till));
    }

    [AvaloniaFact]
    public async Task The_register_must_be_opened_when_the_shop_requires_it()
    {
        var (till, pos) = await SellAsync(s => s.SetSetting("shop", "pos", "requireOpenRegister", true));
        await using var _ = till;
        Assert.False(pos.RegisterOpen);
        await AddAsync(pos, "rice");
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal("Open the register before selling.", pos.Status);
        pos.OpeningCash = "1,000";
        await pos.OpenRegisterCommand.ExecuteAsync(null);
        await pos.PayCommand.ExecuteAsync(null);
        lock (till.State.Gate)
        {
            var session = till.State.Shop.Session(till.State.Shop.Registers.Single());
            Assert.Equal("1095.00", session.ExpectedCash);
        }
    }

    [AvaloniaFact]
    public async Task Pay_says_what_is_missing()
    {
        var (till, pos) = await SellAsync();
        await using var _ = till;
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal("Add something to the bill first.", pos.Status);
        await AddAsync(pos, "rice");
        pos.Received = "50";
        await pos.PayCommand.ExecuteAsync(null);
        Assert.True(pos.AsksCustomer);
        Assert.Equal("৳45 stays on due. Choose who owes it.", pos.CustomerError);
        Assert.Empty(till.State.Shop.Sales);
    }

    [AvaloniaFact]
    public async Task The_customer_display_shows_the_bill_then_paid_and_change()
    {
        var till = await Till.OpenAsync();
        await using var _ = till;
        till.App.Settings.CustomerDisplay.Enabled = true;
        till.App.Settings.Save();
        await till.RestartAsync();
        await till.SignInOwnerAsync();
        var pos = till.Open<PosViewModel>("sell");
        await Till.Until(() => till.App.Sync!.Items.Count > 0);
        var shown = (CustomerDisplayViewModel)((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!)
            .Windows.OfType<CustomerDisplayWindow>().Last().DataContext!;
        await AddAsync(pos, "rice");
        Assert.Equal(("bill", "৳95", "Rice 1kg"), (shown.State, shown.Total, shown.Lines.Single().Name));
        pos.Received = "100";
        await pos.PayCommand.ExecuteAsync(null);
        Assert.Equal(("paid", "৳100", "৳5"), (shown.State, shown.PaidText, shown.ChangeText));
    }
}
