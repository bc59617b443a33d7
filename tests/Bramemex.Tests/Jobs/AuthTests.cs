/*
 * Drives the whole desktop app headless through Till against its server. The tests cover sign-in
 * errors, choosing a business, which pages a user's rights open, resuming and ending sessions,
 * setup changes reaching an open till, app config and access-token refresh. Each test opens its
 * own Till and disposes it at the end. Till.State is the server's data, which tests change
 * directly (under its Gate lock when reading or writing collections). Shell and App are the till's
 * view models and services, and Till.Until polls until a condition holds because most effects
 * arrive asynchronously.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Bramemex.Desktop.ViewModels;
using Xunit;

namespace Bramemex.Tests.Jobs;

public class AuthTests
{
    [AvaloniaFact]
    public async Task Sign_in_shows_errors_asks_which_business_and_opens_it()
    {
        await using var till = await Till.OpenAsync();

        // A wrong password gives one combined message that does not reveal which of the fields was
        // wrong.
        var login = await till.SignInAsync("owner@shop.test", "wrong");
        Assert.Equal("Wrong mobile number, email, username or password.", login.Error);

        login = await till.SignInAsync("twofa@shop.test", "twofa123");
        Assert.StartsWith("Two-step verification is on", login.Error);

        // A user who belongs to two businesses is not signed in yet. The page shows the business
        // picker, names both choices in Error and stays on LoginViewModel.
        login = await till.SignInAsync("both@example.test", "both123");
        Assert.True(login.ShowBusiness);
        Assert.Contains("shop, bistro", login.Error);
        Assert.IsType<LoginViewModel>(till.Shell.Page);

        // Signing in again with a business named completes the sign-in, and the chosen business
        // key is stored in Settings.LastBusiness.
        await till.SignInAsync("both@example.test", "both123", "Bistro");
        Assert.True(till.Shell.IsSignedIn);
        Assert.Equal("Spice Table", till.App.Api.Me!.Tenant.Name);
        Assert.Equal("bistro", till.App.Settings.LastBusiness);
    }

    [AvaloniaFact]
    public async Task The_counter_opens_with_the_rail_of_the_users_rights_and_syncs()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInAsync("both@example.test", "both123", "shop");

        // A signed-in cashier lands on the selling page.
        var pos = Assert.IsType<PosViewModel>(till.Shell.Page);
        var shop = till.State.Shop;
        Assert.Equal("Retail shop", till.Shell.BusinessLabel);
        Assert.Equal("Bina Das", till.Shell.UserName);
        // A cashier: selling, stock and people, but no staff, business or money pages.
        Assert.Equal(["sell", "sales", "register", "reports", "products", "stock", "serials", "orders", "contacts", "settings"],
                     till.Shell.Nav.Select(n => n.Key));
        // The selling page starts on the shop's first warehouse and offers its payment methods in
        // the server's order.
        Assert.Equal(shop.Warehouses[0].Id, pos.WarehouseId);
        Assert.Equal(shop.PaymentMethods.Select(m => m.Name), pos.Methods.Select(m => m.Name));

        var sync = till.App.Sync!;
        // Sync fills its item, customer and pricing data in the background after sign-in, so the
        // test waits for all three before comparing counts.
        await Till.Until(() => sync.Items.Count > 0 && sync.Customers.Count > 0 && sync.Pricing is not null);
        // Sync holds one item per product variation, so its count equals all variations across all
        // products.
        lock (till.State.Gate)
            Assert.Equal(shop.Products.SelectMany(p => p.Detail.Variations).Count(), sync.Items.Count);
    }

    [AvaloniaFact]
    public async Task A_restarted_till_resumes_its_session_until_the_token_is_revoked()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // Tokens.Load returns the stored token that the Refresh helper below posts as
        // refreshToken, or null when no session is stored.
        var first = till.App.Tokens.Load();

        // After a restart the till is back on the selling page without a password, and the stored
        // token has changed, so resuming swapped it for a new one.
        await till.RestartAsync();
        Assert.IsType<PosViewModel>(till.Shell.Page);
        Assert.NotEqual(first, till.App.Tokens.Load());
        Assert.Equal(till.State.Owner.Id, till.App.Api.Me!.User.Id);

        // Once the server revokes refresh tokens, the next restart lands on the login page with a
        // "session ended" message and the stored token is cleared.
        till.State.RevokeRefreshTokens();
        await till.RestartAsync();
        var login = Assert.IsType<LoginViewModel>(till.Shell.Page);
        Assert.StartsWith("Your session ended", login.Error);
        Assert.Null(till.App.Tokens.Load());
    }

    [AvaloniaFact]
    public async Task Sign_out_ends_the_session_on_the_server_and_the_till()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var token = till.App.Tokens.Load();

        // Logout clears the local token, and posting that token straight to auth/refresh then gets
        // 401, showing the server ended the session too.
        await till.Shell.LogoutCommand.ExecuteAsync(null);

        var login = Assert.IsType<LoginViewModel>(till.Shell.Page);
        Assert.False(till.Shell.IsSignedIn);
        Assert.Null(login.Error);
        Assert.Null(till.App.Tokens.Load());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Refresh(till, token)).StatusCode);

        // With the server out of reach, the till's session still ends.
        await till.SignInOwnerAsync();
        await till.Server.StopAsync();
        till.Shell.Pos!.Offline = false; // before the till has noticed
        await till.Shell.LogoutCommand.ExecuteAsync(null);
        Assert.IsType<LoginViewModel>(till.Shell.Page);
        Assert.Null(till.App.Tokens.Load());
    }

    [AvaloniaFact]
    public async Task Setup_changes_reach_the_open_till_live_and_on_demand()
    {
        await using var till = await Till.OpenAsync();
        var connected = false;
        // ConnectionChanged reports the live connection going up or down. The test waits for it to
        // be up so the server's later push reaches this till.
        till.App.Live.ConnectionChanged += up => connected = up;
        await till.SignInAsync("both@example.test", "both123", "shop");
        await Till.Until(() => connected);

        var pos = till.Shell.Pos!;
        var told = new List<string?>();
        // Records every property the selling page raises, so the test can wait until TakesOrders
        // has been re-raised after the rights change.
        pos.PropertyChanged += (_, e) => told.Add(e.PropertyName);

        // Narrowing the user's rights on the server reaches the open till. It shows a toast and
        // rebuilds the rail down to the four pages those rights allow.
        till.State.SetPermissions("shop", till.State.Both.Id, ["pos.access", "sales.view"]);
        await Till.Until(() => till.Shell.Toast is not null);
        Assert.Equal("Your access was updated — the menu now shows what you can use.", till.Shell.Toast);
        Assert.Equal(["sell", "sales", "register", "settings"], till.Shell.Nav.Select(n => n.Key));
        // "Order for later" goes with the right to take orders.
        await Till.Until(() => told.Contains(nameof(PosViewModel.TakesOrders)));
        Assert.False(pos.TakesOrders);

        // Changed without telling the tills: only "Refresh setup" picks it up.
        lock (till.State.Gate) till.State.Shop.Settings["general"].Value["businessName"] = "Corner Shop Two";
        // The old toast is dismissed first, so the wait below sees the toast from the refresh and
        // not the one left over from the rights change.
        till.Shell.DismissToastCommand.Execute(null);
        till.Shell.RefreshSetupCommand.Execute(null);
        await Till.Until(() => till.Shell.Toast is not null);
        Assert.Equal("Business details updated — receipts now show “Corner Shop Two”.", till.Shell.Toast);
        Assert.Equal("Corner Shop Two", till.Shell.Profile!.BusinessName);
    }

    [AvaloniaFact]
    public async Task App_config_shows_maintenance_and_forces_an_update()
    {
        await using var till = await Till.OpenAsync();
        // The app config's maintenance message appears as the shell's Banner once the till
        // restarts and reads the config.
        till.State.MaintenanceMessage = "Down for upkeep at 22:00.";
        await till.RestartAsync();
        Assert.Equal("Down for upkeep at 22:00.", till.Shell.Banner);

        // A 426 from any route: the minimum rises while the sign-in page is open.
        till.State.MinVersion = "99.0.0";
        await till.SignInOwnerAsync();
        // With the minimum above this build, signing in ends on the forced update page, and a
        // restart opens straight onto it again.
        Assert.IsType<UpdateRequiredViewModel>(till.Shell.Page);

        await till.RestartAsync();
        Assert.IsType<UpdateRequiredViewModel>(till.Shell.Page);
    }

    [AvaloniaFact]
    public async Task An_expired_access_token_is_refreshed_once_and_a_refused_refresh_ends_the_session()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var before = till.App.Tokens.Load();

        // With the access token expired, the business page still loads and the stored token
        // changes, so a refresh happened behind the request.
        till.State.ExpireAccessTokens();
        var business = till.Open<BusinessViewModel>("business");
        await Till.Until(() => business.Loaded);
        Assert.Equal("Corner Shop", business.BusinessName);
        Assert.NotEqual(before, till.App.Tokens.Load());

        till.State.ExpireAccessTokens();
        // With both tokens dead, the refused refresh sends the shell back to login with a "session
        // ended" message and clears the stored token.
        till.State.RevokeRefreshTokens();
        till.Open<BusinessViewModel>("business");
        await Till.Until(() => till.Shell.Page is LoginViewModel);
        Assert.StartsWith("Your session ended", ((LoginViewModel)till.Shell.Page).Error);
        Assert.Null(till.App.Tokens.Load());
    }

    /// <summary>
    /// Posts a refresh token to the server's auth/refresh route through a separate HttpClient,
    /// outside the till, to see whether the server still accepts it. Relative Uri resolution keeps
    /// the base path only when ApiUrl ends in a slash: a base ending in api/v1/ yields
    /// api/v1/auth/refresh.
    /// </summary>
    private static async Task<HttpResponseMessage> Refresh(Till till, string? token)
    {
        using var http = new HttpClient();
        return await http.PostAsJsonAsync(new Uri(new Uri(till.App.Settings.ApiUrl), "auth/refresh"), new { refreshToken = token });
    }
}
