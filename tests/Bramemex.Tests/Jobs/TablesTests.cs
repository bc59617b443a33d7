/*
 * Exercises the restaurant till against the bistro tenant: the floor plan, opening tables and
 * takeaways, adding items with modifier options, sending orders to kitchen stations, and billing.
 * BistroAsync signs the owner in to the bistro, optionally changing the tenant first, and waits
 * for the four tables and the synced catalogue. AddAsync searches for an item and picks its single
 * match. Held reads an order back from the server state under Gate.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

public class TablesTests
{
    // The restaurant's owner signs in; the till opens on the floor plan.
    private static async Task<(Till, RestaurantViewModel)> BistroAsync(Action<Tenant>? before = null)
    {
        var till = await Till.OpenAsync();
        // The before action runs under Gate and ahead of sign-in, so its changes are in place when
        // the floor plan first loads.
        if (before is not null) lock (till.State.Gate) before(till.State.Bistro);
        await till.SignInAsync("both@example.test", "both123", "bistro");
        var vm = Assert.IsType<RestaurantViewModel>(till.Shell.Page);
        // The till is ready once all four seeded tables are listed and the local catalogue can
        // find Burger, since adding items searches that catalogue.
        await Till.Until(() => vm.Tables.Count == 4 && till.App.Sync!.Search("Burger", 1).Count > 0);
        return (till, vm);
    }

    private static async Task AddAsync(RestaurantViewModel vm, string name)
    {
        vm.Search = name;
        // Assert.Single makes each search term pick exactly one item.
        await vm.PickItemCommand.ExecuteAsync(Assert.Single(vm.Results).Item);
    }

    private static TableOrder Held(Till till, string id)
    {
        lock (till.State.Gate) return till.State.Bistro.TableOrder(id);
    }

    private static string Text(byte[] bytes) => Encoding.ASCII.GetString(bytes);

    [AvaloniaFact]
    public async Task Floor_plan_shows_each_table_and_the_counter_orders_and_refreshes_itself()
    {
        var (till, vm) = await BistroAsync();
        await using var _ = till;
        // On a fresh tenant every table is free and the counter list is empty.
        Assert.All(vm.Tables, t => Assert.True(t.IsFree));
        Assert.Equal("2 seats", vm.Tables[0].Detail);
        Assert.Empty(vm.Counter);

        // Another till opens table 2 and a takeaway; this one shows them within 10 s.
        lock (till.State.Gate)
        {
            var b = till.State.Bistro;
            var table = b.Floors[0].Tables[1];
            // The order with a table shows on that table. The takeaway has no table, so it lands
            // in the counter list instead.
            b.TableOrders.Add(new TableOrder { Order = new() { Id = "ord_x", Number = "ORD-9", TableId = table.Id, TableName = table.Name, Guests = 3, Subtotal = "250.00" } });
            b.TableOrders.Add(new TableOrder { Order = new() { Id = "ord_y", Number = "ORD-10", OrderType = "takeaway", Subtotal = "80.00" } });
        }
        await Till.Until(() => vm.Counter.Count == 1 && vm.Tables[1].IsOccupied);
        // The table's detail joins the guest count with the subtotal, so 250.00 is shown as ৳250.
        Assert.Equal("3 guests · ৳250", vm.Tables[1].Detail);
        Assert.Equal("#ORD-10 takeaway", vm.Counter[0].Title);
    }

    [AvaloniaFact]
    public async Task Tables_takeaways_and_counter_orders_open()
    {
        var (till, vm) = await BistroAsync();
        await using var _ = till;
        vm.Guests = "3";
        await vm.OpenTableCommand.ExecuteAsync(vm.Tables[1]);
        var table = Held(till, vm.Order!.Id).Order;
        Assert.Equal(("dine_in", "2", 3), (table.OrderType, table.TableName, table.Guests));
        Assert.True(vm.Tables[1].IsOccupied);

        await vm.NewTakeawayCommand.ExecuteAsync(null);
        Assert.Equal("takeaway", Held(till, vm.Order!.Id).Order.OrderType);
        var takeaway = Assert.Single(vm.Counter);

        // A table with an order opens that order rather than a second one.
        await vm.OpenTableCommand.ExecuteAsync(vm.Tables[1]);
        // Opening an occupied table returns its existing order, so only two orders exist.
        Assert.Equal(table.Id, vm.Order!.Id);
        await vm.OpenCounterCommand.ExecuteAsync(takeaway);
        Assert.Equal(takeaway.Order.Id, vm.Order!.Id);
        lock (till.State.Gate) Assert.Equal(2, till.State.Bistro.TableOrders.Count);
    }

    [AvaloniaFact]
    public async Task Items_are_found_and_added_with_options_then_changed_and_cancelled_before_sending()
    {
        // The first modifier set is given a minimum of 1, so the Burger asks for options before it
        // is added.
        var (till, vm) = await BistroAsync(b => b.ModifierSets[0].MinSelect = 1);
        await using var _ = till;
        await vm.OpenTableCommand.ExecuteAsync(vm.Tables[0]);
        await AddAsync(vm, "burger");
        Assert.True(vm.ChoosingOptions);

        // Burger extras: choose 1 to 2.
        foreach (var (picks, refused) in new[] { (0, true), (3, true), (2, false) })
        {
            // Selecting 0 or all 3 options falls outside the 1–2 range and is refused, leaving the
            // order empty. Selecting 2 is accepted and adds the line.
            for (var i = 0; i < 3; i++) vm.Options[i].Selected = i < picks;
            await vm.ConfirmOptionsCommand.ExecuteAsync(null);
            Assert.Equal(refused, vm.ChoosingOptions);
            Assert.Equal(refused, Held(till, vm.Order!.Id).Order.Lines.Count == 0);
            Assert.Equal(refused ? "Choose 1–2 from Burger extras." : null, vm.Status);
        }

        var line = Held(till, vm.Order!.Id).Order.Lines[0];
        // Two extras bring the line to 330.00. More doubles it to 660.00, and Less twice brings it
        // back to one and then cancels the line, which drops it from the visible list.
        Assert.Equal(("330.00", "Extra cheese, Bacon"), (line.LineTotal, vm.Lines[0].Extras));
        await vm.MoreCommand.ExecuteAsync(vm.Lines[0]);
        Assert.Equal((2m, "660.00"), (decimal.Parse(line.Qty), line.LineTotal));
        Assert.Equal("2 × Chicken Burger", vm.Lines[0].Title);
        await vm.LessCommand.ExecuteAsync(vm.Lines[0]);
        Assert.Equal(1m, decimal.Parse(line.Qty));
        await vm.LessCommand.ExecuteAsync(vm.Lines[0]);
        Assert.Equal("cancelled", line.Status);
        Assert.Empty(vm.Lines);
    }

    [AvaloniaFact]
    public async Task Send_makes_a_ticket_per_station_printed_at_its_printer_or_the_kitchen_printer()
    {
        // Port 0 lets the system pick a free loopback port, which is written into the kitchen
        // printer before sign-in.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var (till, vm) = await BistroAsync(b =>
        {
            // The kitchen's printer listens here; a bar without a printer takes the drinks.
            b.Printers[0].Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            b.Stations.Add(new KitchenStation { Id = "st_bar", Name = "Bar", CategoryIds = ["cat_drinks"] });
            b.Products.First(p => p.Detail.Sku == "ICED-TEA").Detail.CategoryId = "cat_drinks";
        });
        await using var _ = till;
        await vm.OpenTableCommand.ExecuteAsync(vm.Tables[0]);
        await AddAsync(vm, "fries");
        await AddAsync(vm, "iced tea");

        // Accepting starts before Send so the ticket is captured. CopyToAsync reads until the
        // printer connection closes.
        var kitchen = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });
        await vm.SendCommand.ExecuteAsync(null);
        // Fries go to the kitchen station and iced tea to the bar, giving two tickets. Only the
        // kitchen ticket reaches the network printer, and the bar ticket prints on the till.
        Assert.Equal("Sent to the kitchen (2 tickets).", vm.Status);
        Assert.All(Held(till, vm.Order!.Id).Order.Lines, l => Assert.Equal("sent", l.Status));
        Assert.Contains("French Fries", Text(await kitchen.WaitAsync(TimeSpan.FromSeconds(10))));
        Assert.DoesNotContain("French Fries", Text(till.Printed()));
        Assert.Contains("Iced Tea", Text(till.Printed()));
        listener.Stop();

        // A sent line is no longer changed from here.
        await vm.MoreCommand.ExecuteAsync(vm.Lines[0]);
        // The first line has been sent, so More leaves its quantity at 1.
        Assert.Equal(1m, decimal.Parse(Held(till, vm.Order!.Id).Order.Lines[0].Qty));
    }

    [AvaloniaFact]
    public async Task Pre_bill_prints_and_settle_charges_the_current_total_prints_the_receipt_and_frees_the_table()
    {
        var (till, vm) = await BistroAsync();
        await using var _ = till;
        await vm.OpenTableCommand.ExecuteAsync(vm.Tables[2]);
        await AddAsync(vm, "fries");
        await vm.BillCommand.ExecuteAsync(null);
        // The pre-bill prints as not a tax invoice. After a refresh, the table shows its bill as
        // printed, with a total of ৳120 for the fries.
        Assert.Contains("Not a tax invoice", Text(till.Printed()));
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.Tables[2].IsBillPrinted);
        Assert.EndsWith("Total ৳120", vm.BillText);

        // More is ordered after the bill was printed: the payment is for everything.
        await AddAsync(vm, "iced tea");
        // Settling charges the current total: fries at 120 plus iced tea at 80 make the 200 paid.
        // The receipt carries the sale number, and the table is freed.
        await vm.SettleCommand.ExecuteAsync(null);
        SaleRecord sale;
        lock (till.State.Gate) sale = Assert.Single(till.State.Bistro.Sales);
        Assert.Equal((200m, 200m), (sale.Total, sale.Paid));
        Assert.Contains(sale.Number, Text(till.Printed()));
        Assert.Null(vm.Order);
        Assert.True(vm.Tables[2].IsFree);
    }
}
