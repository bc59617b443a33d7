/*
 * Drives a headless till against an in-process server to check offline work: registering the PC as
 * a trusted device, which fetches a PIN roster and a block of receipt numbers; starting with the
 * server stopped so the PIN page opens; PIN lockout; offline sales queued in an outbox and pushed
 * when a server returns on the same address; provisioning from a provision.json session; and
 * device status sent after an outage. Server data lives in till.State, and the tests lock its Gate
 * whenever they read or change it. The helpers run in a fixed order: RegisterAsync while online,
 * then OfflineStartAsync stops the server and restarts the till, UnlockAsync enters a PIN, and
 * BackOnlineAsync starts a new server over the same state.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Bramemex.Core.Api;
using Bramemex.Core.Auth;
using Bramemex.Core.Offline;
using Bramemex.Desktop.Services;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Bramemex.Tests.Jobs;

public class OfflineTests
{
    [AvaloniaFact]
    public async Task Registering_this_pc_trusts_it_and_fetches_the_pin_roster_and_receipt_numbers()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var staff = till.Open<StaffViewModel>("staff");
        // The staff list loads asynchronously, so the person is selected only after it appears and
        // its detail title has loaded.
        await Till.Until(() => staff.People.Any(p => p.Name == "Bina Das"));
        staff.SelectedPerson = staff.People.First(p => p.Name == "Bina Das");
        await Till.Until(() => staff.PersonTitle == "Bina Das");
        // The PIN is changed before registering, so the roster fetched at registration must carry
        // the new one.
        staff.Pin = "5830";
        await staff.SetPinCommand.ExecuteAsync(null);
        var settings = await RegisterAsync(till);

        Assert.True(settings.IsRegistered);
        Assert.Contains("trusted", settings.DeviceText);
        // The server touches till.State from its own threads, so reads of shop data hold Gate.
        lock (till.State.Gate)
        {
            var device = Assert.Single(till.State.Shop.Devices);
            Assert.True(device.Trusted);
            Assert.Equal(device.Id, till.App.Settings.DeviceId);
        }
        var sync = till.App.Sync!;
        Assert.Equal(["Omar Faruk", "Bina Das"], sync.Roster!.Users.Select(u => u.Name));
        // The new PIN verifies offline against the roster, while the PIN this user unlocks with in
        // the other tests is refused once it has been replaced.
        Assert.NotNull(sync.VerifyPin(till.State.Both.Id, "5830", DateTimeOffset.UtcNow));
        Assert.Null(sync.VerifyPin(till.State.Both.Id, "2468", DateTimeOffset.UtcNow));
        // Registration reserves a block of 100 receipt numbers, none used yet.
        Assert.Equal(100, sync.Store.NumbersLeft());
    }

    [AvaloniaFact]
    public async Task Without_the_server_the_till_opens_on_the_pin_page_and_a_cashiers_pin_opens_the_offline_counter()
    {
        await using var till = await Till.OpenAsync();
        var pin = await OfflineStartAsync(till);
        // The first user of the roster is preselected on the PIN page.
        Assert.Equal("Omar Faruk", pin.SelectedUser!.Name);
        pin.Pin = "9999";
        await pin.UnlockCommand.ExecuteAsync(null);
        // One wrong PIN leaves four of the five tries.
        Assert.Contains("4 tries left", pin.Error);

        var pos = await UnlockAsync(pin, "1234", till);
        Assert.True(pos.Offline);
        Assert.Equal("Omar Faruk", till.Shell.UserName);
        // Offline, the shell offers only selling, sales history and settings.
        Assert.Equal(["sell", "sales", "settings"], till.Shell.Nav.Select(n => n.Key));
    }

    [AvaloniaFact]
    public async Task Wrong_pins_lock_the_pin_page_until_the_server_answers_again()
    {
        await using var till = await Till.OpenAsync();
        var pin = await OfflineStartAsync(till);
        // Five wrong PINs use up every try and lock the page.
        for (var i = 0; i < 5; i++) { pin.Pin = "0000"; await pin.UnlockCommand.ExecuteAsync(null); }
        Assert.True(pin.Locked);

        // Still offline, a new PIN page stays locked and the right PIN does nothing.
        await pin.RetryOnlineCommand.ExecuteAsync(null);
        // Retrying while the server is still down only opens a new PIN page, which keeps the lock.
        pin = Assert.IsType<OfflineLoginViewModel>(till.Shell.Page);
        Assert.True(pin.Locked);
        pin.Pin = "1234";
        await pin.UnlockCommand.ExecuteAsync(null);
        Assert.IsType<OfflineLoginViewModel>(till.Shell.Page);

        await using var back = await BackOnlineAsync(till);
        // With a server reachable again, Retry leaves the PIN page for the online counter.
        await pin.RetryOnlineCommand.ExecuteAsync(null);
        var pos = Assert.IsType<PosViewModel>(till.Shell.Page);
        Assert.False(pos.Offline);
    }

    [AvaloniaFact]
    public async Task An_offline_sale_is_queued_with_a_till_number_printed_and_sent_when_the_server_is_back()
    {
        await using var till = await Till.OpenAsync();
        var pin = await OfflineStartAsync(till);
        // The second user of the roster is picked, so the sale is booked to them rather than to
        // the preselected user.
        pin.SelectedUser = pin.Users.Single(u => u.Name == "Bina Das");
        var pos = await UnlockAsync(pin, "2468", till);

        pos.Search = "rice";
        await Till.Until(() => pos.Results.Count > 0);
        pos.AddResultCommand.Execute(pos.Results[0]);
        // Tendered 100 against the rice total of 95 checked below.
        pos.Received = "100";
        await pos.PayCommand.ExecuteAsync(null);

        // The first offline sale takes the first number of the reserved block.
        Assert.StartsWith("D1-000001 saved offline", pos.Status);
        var queued = Assert.Single(till.App.Sync!.Store.Outbox("pending"));
        Assert.Equal("sale.create", queued.Type);
        // The printer output is read back as ASCII; the receipt carries the till number and the
        // total.
        var printed = Encoding.ASCII.GetString(till.Printed());
        Assert.Contains("D1-000001", printed);
        Assert.Contains("95", printed);
        var sales = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => sales.Rows.Count == 1);
        Assert.Equal("Waiting to sync", sales.Rows[0].State);

        await using var back = await BackOnlineAsync(till);
        // A background sync pushes the outbox and clears the offline flag once the push succeeds.
        await pos.BackgroundSyncAsync();
        Assert.False(pos.Offline);
        // Outbox with no filter lists every entry, so the single queued sale is now applied.
        Assert.Equal("applied", Assert.Single(till.App.Sync.Store.Outbox()).Status);
        lock (till.State.Gate)
        {
            var sale = Assert.Single(till.State.Shop.Sales);
            Assert.Equal("D1-000001", sale.Number);
            Assert.Equal(95m, sale.Total);
            // Booked to the PIN cashier at the hour of the sale, not to the PC's user at the sync.
            Assert.Equal((till.State.Both.Id, queued.CreatedAt), (sale.UserId, sale.IssuedAt));
        }
        sales = till.Open<HistoryViewModel>("sales");
        // Waiting for a SaleId means the row now comes from the server rather than from the local
        // queue.
        await Till.Until(() => sales.Rows.Count == 1 && sales.Rows[0].SaleId is not null);
        Assert.Equal(("D1-000001", "Paid"), (sales.Rows[0].Number, sales.Rows[0].State));
    }

    [AvaloniaFact]
    public async Task A_provision_file_signs_the_owner_in_registers_the_pc_and_is_deleted()
    {
        await using var till = await Till.OpenAsync();
        // The owner of the seeded shop is provisioned, as the back office would hand a session to
        // a new PC.
        await ProvisionAsync(till, "owner@shop.test", "owner123", till.State.Shop);

        // The till deletes provision.json once it has used it.
        Assert.False(File.Exists(Path.Combine(till.Folder, "provision.json")));
        Assert.IsType<PosViewModel>(till.Shell.Page);
        Assert.Equal("Omar Faruk", till.Shell.UserName);
        lock (till.State.Gate) Assert.True(Assert.Single(till.State.Shop.Devices).Trusted);
        Assert.Equal(till.State.Shop.Devices[0].Id, till.App.Settings.DeviceId);
        // The roster and receipt numbers arrive in the background after the restart, so the test
        // waits for them.
        await Till.Until(() => till.App.Sync!.Roster is not null && till.App.Sync.Store.NumbersLeft() == 100);
    }

    [AvaloniaFact]
    public async Task Provisioning_a_till_of_another_shop_registers_it_there()
    {
        await using var till = await Till.OpenAsync();
        // The PC is first registered in the seeded shop, then provisioned for the other tenant
        // with another account.
        await RegisterAsync(till);
        await ProvisionAsync(till, "both@example.test", "both123", till.State.Bistro);

        Assert.Equal("Bina Das", till.Shell.UserName);
        lock (till.State.Gate) Assert.Equal(Assert.Single(till.State.Bistro.Devices).Id, till.App.Settings.DeviceId);
        // The roster now comes from the other tenant and holds only its one user.
        await Till.Until(() => till.App.Sync!.Roster?.Users.Single().Name == "Bina Das" && till.App.Sync.Store.NumbersLeft() == 100);
    }

    [AvaloniaFact]
    public async Task Pushed_sales_are_marked_per_command_a_repeat_as_duplicate_a_refused_one_shown_refused()
    {
        await using var till = await Till.OpenAsync();
        // Starts offline and unlocks with the preselected user's PIN.
        var pos = await UnlockAsync(await OfflineStartAsync(till), "1234", till);
        foreach (var item in new[] { "rice", "oil" })
        {
            pos.Search = item;
            // The wait checks the item name, so a result list still showing the previous search is
            // not taken.
            await Till.Until(() => pos.Results.Count == 1 && pos.Results[0].Row.Item.Name.Contains(item, StringComparison.OrdinalIgnoreCase));
            pos.AddResultCommand.Execute(pos.Results[0]);
            await pos.PayCommand.ExecuteAsync(null);
        }
        // Outbox entries keep the order the sales were made: rice first, oil second.
        var (rice, oil) = (till.App.Sync!.Store.Outbox()[0], till.App.Sync.Store.Outbox()[1]);
        // Removing the oil product from the server makes its queued sale refer to an item the
        // server no longer knows.
        lock (till.State.Gate) till.State.Shop.Products.RemoveAll(p => p.Detail.Sku == "OIL-1L");

        await using var back = await BackOnlineAsync(till);
        // The server took the rice sale, but its answer never reached the till.
        await till.App.Api.SendAsync<SyncPushResponse>(HttpMethod.Post, "sync/push", new { commands = new[] { JsonDocument.Parse(rice.Json).RootElement } }, true, default);
        await pos.BackgroundSyncAsync();

        // The rice sale comes back as a duplicate of the one already pushed, and the oil sale is
        // rejected.
        Assert.Equal(["duplicate", "rejected"], till.App.Sync.Store.Outbox().Select(e => e.Status));
        Assert.Contains("1 offline sale(s) could not be saved", pos.Status);
        // The duplicate did not create a second sale on the server.
        lock (till.State.Gate) Assert.Equal("D1-000001", Assert.Single(till.State.Shop.Sales).Number);
        var sales = till.Open<HistoryViewModel>("sales");
        await Till.Until(() => sales.Rows.Count == 2);
        // History lists newest first; the refused sale shows the server's reason and is flagged as
        // an error.
        Assert.Equal(("D1-000002", "Refused: Unknown item.", true), (sales.Rows[0].Number, sales.Rows[0].State, sales.Rows[0].IsError));
        Assert.Equal("D1-000001", sales.Rows[1].Number);
    }

    [AvaloniaFact]
    public async Task A_network_outage_seen_by_the_power_watch_is_pushed_as_device_status_when_back()
    {
        await using var till = await Till.OpenAsync();
        var pos = await UnlockAsync(await OfflineStartAsync(till), "1234", till);
        var store = till.App.Sync!.Store;
        // The power watch stores when the outage began in the local store under "powerWatch".
        await Till.Until(() => store.Get<PowerWatchState>("powerWatch")?.OfflineSince is not null);
        // Three minutes pass offline, the till syncing in vain on its timer.
        for (var i = 0; i < 2; i++)
        {
            var state = store.Get<PowerWatchState>("powerWatch")!;
            // Each pass moves the recorded start 90 seconds back, so two passes make the outage
            // 180 seconds old.
            state.OfflineSince = DateTimeOffset.Parse(state.OfflineSince!).AddSeconds(-90).ToString("o");
            store.Set("powerWatch", state);
            await pos.BackgroundSyncAsync();
        }

        await using var back = await BackOnlineAsync(till);
        await pos.BackgroundSyncAsync();
        // Two syncs after the server returns, and two device.status entries end up applied, the
        // latest reporting the device online.
        await pos.BackgroundSyncAsync();
        Assert.Equal(2, store.Outbox().Count(e => e.Type == "device.status" && e.Status == "applied"));
        lock (till.State.Gate) Assert.Equal("online", till.State.Shop.Devices[0].LastStatus!.Value.GetProperty("kind").GetString());
    }

    /// <summary>Signs the owner in, opens Settings and registers this PC.</summary>
    private static async Task<SettingsViewModel> RegisterAsync(Till till)
    {
        // Sign-in is skipped when the shell is already signed in.
        if (!till.Shell.IsSignedIn) await till.SignInOwnerAsync();
        // Registration waits until the sync layer has loaded items and a warehouse has been
        // chosen.
        await Till.Until(() => till.App.Sync?.Items.Count > 0 && till.App.Settings.WarehouseId is not null);
        var settings = till.Open<SettingsViewModel>("settings");
        await settings.RegisterDeviceCommand.ExecuteAsync(null);
        return settings;
    }

    /// <summary>Signs in as the back office does, leaves that session in provision.json and starts the till again.</summary>
    private static async Task ProvisionAsync(Till till, string identifier, string password, Tenant shop)
    {
        // A separate MemoryTokenStore captures the refresh token of this login without touching
        // the till's own session.
        var tokens = new MemoryTokenStore();
        // The client is disposed as soon as the login returns; only the stored token is kept.
        using (var api = new ApiClient(new Uri(till.App.Settings.ApiUrl), AppServices.Version, tokens))
            await api.LoginAsync(new LoginRequest { Identifier = identifier, Password = password, TenantSlug = shop.Slug });
        // provision.json holds the refresh token and the tenant's slug and id, which the till
        // reads on its next start.
        File.WriteAllText(Path.Combine(till.Folder, "provision.json"), JsonSerializer.Serialize(
            new { session = new { refreshToken = tokens.Load(), me = new { tenant = new { slug = shop.Slug, id = shop.Id } } } }));
        await till.RestartAsync();
    }

    /// <summary>A registered till started again while the server is down: the PIN page.</summary>
    private static async Task<OfflineLoginViewModel> OfflineStartAsync(Till till)
    {
        await RegisterAsync(till);
        // The server is stopped before the restart, so the till starts without a server and opens
        // the PIN page.
        await till.Server.StopAsync();
        await till.RestartAsync();
        return Assert.IsType<OfflineLoginViewModel>(till.Shell.Page);
    }

    private static async Task<PosViewModel> UnlockAsync(OfflineLoginViewModel pin, string code, Till till)
    {
        pin.Pin = code;
        await pin.UnlockCommand.ExecuteAsync(null);
        return Assert.IsType<PosViewModel>(till.Shell.Page);
    }

    /// <summary>The same server up again on the same address, as after an outage.</summary>
    private static async Task<Restarted> BackOnlineAsync(Till till)
    {
        // GetLeftPart(Authority) keeps only scheme, host and port, so the new server listens where
        // the till expects; sharing till.State keeps every record the old server had.
        var app = StandIn.Create(new Uri(till.App.Settings.ApiUrl).GetLeftPart(UriPartial.Authority), state: till.State);
        await app.StartAsync();
        return new Restarted(app);
    }

    /// <summary>
    /// Owns the restarted server so `await using` stops and disposes it at the end of a test.
    /// </summary>
    private sealed class Restarted(WebApplication app) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The server is stopped before it is disposed.
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
