/*
 * Drives the staff and business-settings view models end to end and checks both what the page
 * shows and what the server state behind the till stored. Each test opens a fresh till, signs in
 * the owner through StaffAsync or BusinessAsync, and waits for the first load before it acts.
 * Server state is read and changed only under State.Gate. An edit made elsewhere is simulated by
 * changing a record and bumping its Version, so the page's next save is stale. Till.Until waits
 * for a condition to hold, because list refreshes land after the command has returned.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Issue 17: staff, roles and the business settings, from the rail against the stand-in.</summary>
public class StaffTests
{
    [AvaloniaFact]
    public async Task Staff_list_pages_with_more_and_narrows_by_search()
    {
        // Each test opens its own till and disposes it when the test ends.
        await using var till = await Till.OpenAsync();
        // Seeding happens under Gate, the lock the tests take whenever they touch server state.
        lock (till.State.Gate)
            for (var i = 0; i < 100; i++)
            {
                // Each added user also needs a Member entry in the shop's Members map, keyed by
                // the user id, to be listed as staff.
                var u = new User { Id = "usr_x" + i, FirstName = "Temp" + i.ToString("000"), Username = "temp" + i };
                till.State.Users.Add(u);
                till.State.Shop.Members[u.Id] = new Member { UserId = u.Id };
            }
        var page = await StaffAsync(till);
        // The seed already holds 3 people, so 103 exist but the first page stops at 100. LoadMore
        // fetches the remaining 3, and HasMore turns false.
        Assert.Equal(100, page.People.Count);
        await page.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(103, page.People.Count);
        Assert.False(page.HasMore);

        // Setting Search triggers a reload, so the test waits for Loading to clear and the list to
        // shrink to the single match. That row's Sub joins the username and the role.
        page.Search = "both";
        await Till.Until(() => !page.Loading && page.People.Count == 1);
        Assert.Equal("both · Cashier", page.People[0].Sub);
    }

    [AvaloniaFact]
    public async Task Open_a_person_and_edit_and_a_stale_edit_reloads_with_the_message()
    {
        await using var till = await Till.OpenAsync();
        var page = await StaffAsync(till);
        await OpenAsync(page, "Bina Das");
        // The opened panel is filled from the server, so the username and the role checkboxes
        // reflect the stored member.
        Assert.Equal("both", page.Username);
        Assert.True(page.RoleChoices.Single(c => c.Name == "Cashier").IsChecked);
        page.LastName = "Rahman";
        // The discount is entered as 7.50 and stored as 7.5, so trailing zeros are dropped before
        // storage.
        page.MaxDiscount = "7.50";
        await page.SavePersonCommand.ExecuteAsync(null);
        Assert.Null(page.PanelError);
        lock (till.State.Gate)
        {
            Assert.Equal("Rahman", till.State.Both.LastName);
            Assert.Equal("7.5", till.State.Shop.MemberOf(till.State.Both.Id).MaxDiscountPct);
        }

        // Changing the person and bumping the member Version behind the page makes the page's copy
        // stale, so the next save must be refused.
        lock (till.State.Gate) { till.State.Both.FirstName = "Babul"; till.State.Shop.MemberOf(till.State.Both.Id).Version++; }
        page.Phone = "01711 000111";
        await page.SavePersonCommand.ExecuteAsync(null);
        // After the refusal the page reloads. The server's first name appears, and the unsaved
        // phone edit is replaced by the stored phone, which the server also kept.
        Assert.StartsWith("Someone else changed this person", page.PanelError);
        await Till.Until(() => page.FirstName == "Babul");
        Assert.Equal("01700000002", page.Phone);
        lock (till.State.Gate) Assert.Equal("01700000002", till.State.Both.Phone);
    }

    [AvaloniaFact]
    public async Task Add_with_a_password_or_an_invite_link_and_resend_the_invite()
    {
        await using var till = await Till.OpenAsync();
        var page = await StaffAsync(till);
        page.NewPersonCommand.Execute(null);
        page.FirstName = "Karim";
        page.Password = "karim-pass";
        page.Pin = "2580";
        await page.SavePersonCommand.ExecuteAsync(null);
        // A new person with no role is refused before anything is created.
        Assert.Equal("Give them at least one role, so they can do something after signing in.", page.PanelError);
        page.RoleChoices.Single(c => c.Name == "Cashier").IsChecked = true;
        await page.SavePersonCommand.ExecuteAsync(null);
        Assert.Null(page.PanelError);
        // When a password is given, no invite link is produced. The stored username is the first
        // name in lower case, and the member is active straight away.
        Assert.Null(page.InviteUrl);
        lock (till.State.Gate)
        {
            var u = till.State.Users.Single(x => x.FirstName == "Karim");
            Assert.Equal(("karim", "karim-pass", "2580", "active"), (u.Username, u.Password, u.Pin, till.State.Shop.MemberOf(u.Id).Status));
        }

        page.NewPersonCommand.Execute(null);
        page.FirstName = "Laila";
        page.RoleChoices.Single(c => c.Name == "Cashier").IsChecked = true;
        await page.SavePersonCommand.ExecuteAsync(null);
        // Without a password the save yields an invite link. Resending replaces it with a new one,
        // and the person's row then shows Invited.
        var first = page.InviteUrl;
        Assert.Contains("/invite/", first);
        Assert.True(page.ShowInvite);
        await page.SendInviteCommand.ExecuteAsync(null);
        Assert.NotEqual(first, page.InviteUrl);
        Assert.Null(page.PanelError);
        await Till.Until(() => page.People.Any(p => p.Name == "Laila" && p.Status == "Invited"));
    }

    [AvaloniaFact]
    public async Task Set_and_remove_the_till_pin_keeping_to_the_pin_rules()
    {
        await using var till = await Till.OpenAsync();
        var page = await StaffAsync(till);
        await OpenAsync(page, "Tanvir Ahmed");
        page.Pin = "1234";
        await page.SetPinCommand.ExecuteAsync(null);
        // The first PIN is refused by the PIN rules with the too-easy message, and the second is
        // stored on the server.
        Assert.StartsWith("That PIN is too easy", page.PanelError);
        page.Pin = "4071";
        await page.SetPinCommand.ExecuteAsync(null);
        // The person opened here is the seeded user whose username is twofa, which is the user
        // Twofa looks up.
        lock (till.State.Gate) Assert.Equal("4071", Twofa(till).Pin);
        await Till.Until(() => page.People.Single(p => p.Name == "Tanvir Ahmed").HasPin && page.HasPin);

        // Removing the PIN clears it on the server. After the refresh, both the row's HasPin and
        // the panel's HasPin turn false.
        await page.RemovePinCommand.ExecuteAsync(null);
        lock (till.State.Gate) Assert.Null(Twofa(till).Pin);
        await Till.Until(() => !page.People.Single(p => p.Name == "Tanvir Ahmed").HasPin && !page.HasPin);
    }

    [AvaloniaFact]
    public async Task A_new_role_gets_the_business_permission_groups_with_values_and_saves()
    {
        await using var till = await Till.OpenAsync();
        var page = await StaffAsync(till);
        page.Section = StaffViewModel.RolesSection;
        // Switching Section loads the roles, and the seed holds two of them: Administrator and
        // Cashier.
        await Till.Until(() => page.RoleRows.Count == 2);
        page.NewRoleCommand.Execute(null);
        // A new role offers the permission groups that fit this business, so the till group is
        // there and the restaurant group is not.
        Assert.Contains(page.PermissionGroups, g => g.Name == "Till (POS)");
        Assert.DoesNotContain(page.PermissionGroups, g => g.Name == "Restaurant");
        page.RoleName = "Supervisor";
        var pos = page.PermissionGroups.Single(g => g.Name == "Till (POS)");
        // Toggling a group checks every item in it, so the saved role has exactly as many
        // permissions as the group has items.
        pos.ToggleCommand.Execute(null);
        // Valued permissions are stored with trailing zeros dropped, so 15.00 is stored as 15.
        Item(page, "pos.max_discount_pct").Value = "15.00";
        await page.SaveRoleCommand.ExecuteAsync(null);
        Assert.Null(page.PanelError);
        lock (till.State.Gate)
        {
            var r = till.State.Shop.Roles.Single(x => x.Name == "Supervisor");
            Assert.Equal(pos.Items.Count, r.Permissions.Count);
            Assert.Equal("15", r.PermissionValues!["pos.max_discount_pct"]);
        }

        page.SelectedRole = page.RoleRows.Single(r => r.Name == "Supervisor");
        // Editing the role under Gate and bumping its Version makes the open role stale. The save
        // is refused, and the page reloads the server's description and the reprint permission,
        // which is still checked.
        lock (till.State.Gate) { var r = till.State.Shop.Roles.Single(x => x.Name == "Supervisor"); r.Description = "Runs the floor"; r.Version++; }
        Item(page, "pos.reprint").IsChecked = false;
        await page.SaveRoleCommand.ExecuteAsync(null);
        Assert.StartsWith("Someone else changed this role", page.PanelError);
        Assert.Equal(("Runs the floor", true), (page.RoleDescription, Item(page, "pos.reprint").IsChecked));
        // Repeating the same edit on the reloaded role now succeeds, and the discount value
        // survives the reload.
        Item(page, "pos.reprint").IsChecked = false;
        await page.SaveRoleCommand.ExecuteAsync(null);
        lock (till.State.Gate) Assert.DoesNotContain("pos.reprint", till.State.Shop.Roles.Single(x => x.Name == "Supervisor").Permissions);
        Assert.Equal("15", Item(page, "pos.max_discount_pct").Value);
    }

    [AvaloniaFact]
    public async Task Delete_a_role_never_the_administrator_nor_one_with_people()
    {
        await using var till = await Till.OpenAsync();
        var page = await StaffAsync(till);
        page.Section = StaffViewModel.RolesSection;
        await Till.Until(() => page.RoleRows.Count == 2);
        page.SelectedRole = page.RoleRows.Single(r => r.Name == "Administrator");
        // The Administrator role can never be deleted. Cashier is refused because two people still
        // hold it.
        Assert.False(page.CanDeleteRole);
        page.SelectedRole = page.RoleRows.Single(r => r.Name == "Cashier");
        await page.DeleteRoleCommand.ExecuteAsync(null);
        Assert.Equal("Take this role off its 2 people first.", page.PanelError);

        // A fresh role with nobody on it can be deleted: the panel closes and only the two seeded
        // roles remain.
        page.NewRoleCommand.Execute(null);
        page.RoleName = "Stock";
        page.PermissionGroups.Single(g => g.Name == "Stock").ToggleCommand.Execute(null);
        await page.SaveRoleCommand.ExecuteAsync(null);
        await page.DeleteRoleCommand.ExecuteAsync(null);
        Assert.False(page.RoleOpen);
        lock (till.State.Gate) Assert.Equal(["Administrator", "Cashier"], till.State.Shop.Roles.Select(r => r.Name));
        Assert.Equal(2, page.RoleRows.Count);
    }

    [AvaloniaFact]
    public async Task Business_details_load_check_save_what_changed_and_discard()
    {
        await using var till = await Till.OpenAsync();
        var page = await BusinessAsync(till);
        Assert.Equal(("Corner Shop", "Corner Shop Ltd"), (page.BusinessName, page.LegalName));
        Assert.Equal("VAT registered (has a BIN)", page.Registration!.Label);
        page.Email = "shop@";
        page.Phone = "12";
        await page.SaveCommand.ExecuteAsync(null);
        // Both fields fail validation on save. Discard then restores the loaded values, clears the
        // errors and leaves the page clean.
        Assert.Equal("Enter an email like shop@example.com.", page.EmailError);
        Assert.StartsWith("Enter a phone number", page.PhoneError);
        page.DiscardCommand.Execute(null);
        Assert.Equal(("", null, false), (page.Email, page.EmailError, page.IsDirty));

        int version;
        // The general settings version is read first, so the save can be shown to bump it by
        // exactly one.
        lock (till.State.Gate) version = till.State.Shop.Settings["general"].Version;
        // Spaces around the TIN are trimmed before it is stored.
        page.Tin = " 123-456 ";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.False(page.MessageIsError, page.Message);
        lock (till.State.Gate)
        {
            var g = till.State.Shop.Settings["general"];
            Assert.Equal(("123-456", version + 1), ((string?)g.Value["tin"], g.Version));
        }
    }

    [AvaloniaFact]
    public async Task A_business_save_on_a_stale_version_reloads_with_the_message()
    {
        await using var till = await Till.OpenAsync();
        var page = await BusinessAsync(till);
        // The phone changes on the server after the page has loaded, so the page's copy of the
        // general details is out of date when it saves.
        till.State.SetSetting("shop", "general", "phone", "01999 888777");
        page.Address = "9 New Road";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.True(page.MessageIsError);
        Assert.StartsWith("Someone else changed these details", page.Message);
        // The reload shows the server's phone and restores the stored address, dropping the local
        // edit.
        Assert.Equal(("01999 888777", "12 Lake Road, Dhaka"), (page.Phone, page.Address));
    }

    [AvaloniaFact]
    public async Task Vat_registration_and_mushak_reach_the_receipt()
    {
        await using var till = await Till.OpenAsync();
        var page = await BusinessAsync(till);
        // The registration number is saved with the general details first. The Mushak flag then
        // goes through the separate VAT save.
        page.VatRegNo = "000123456-0101";
        await page.SaveCommand.ExecuteAsync(null);
        page.MushakOnReceipt = true;
        await page.SaveVatCommand.ExecuteAsync(null);
        Assert.Equal("Saved. Till bills now print as Mushak-6.3 with the BIN and VAT.", page.VatMessage);
        lock (till.State.Gate) Assert.Equal(true, (bool?)till.State.Shop.Settings["vat"].Value["mushakOnReceipt"]);

        // A sale rung up on the till after the save must print a receipt carrying the Mushak form
        // name and the registration number. The test first waits for payment methods and synced
        // items, since searching and paying need both.
        var pos = till.Open<PosViewModel>("sell");
        await Till.Until(() => pos.Methods.Count > 0 && till.App.Sync!.Items.Count > 0);
        pos.Search = "rice";
        await Till.Until(() => pos.Results.Count > 0);
        pos.AddResultCommand.Execute(pos.Results[0]);
        await pos.PayCommand.ExecuteAsync(null);
        var printed = Encoding.UTF8.GetString(till.Printed());
        Assert.Contains("Mushak-6.3", printed);
        Assert.Contains("000123456-0101", printed);
    }

    [AvaloniaFact]
    public async Task A_vat_save_after_the_session_ended_goes_to_sign_in()
    {
        await using var till = await Till.OpenAsync();
        var page = await BusinessAsync(till);
        // Expiring the access tokens and revoking the refresh tokens leaves no way to renew the
        // session. The VAT save therefore sends the shell to sign-in with the session-ended
        // message.
        till.State.ExpireAccessTokens();
        till.State.RevokeRefreshTokens();
        page.MushakOnReceipt = true;
        await page.SaveVatCommand.ExecuteAsync(null);
        await Till.Until(() => till.Shell.Page is LoginViewModel);
        Assert.StartsWith("Your session ended", ((LoginViewModel)till.Shell.Page).Error);
    }

    [AvaloniaFact]
    public async Task A_saved_business_name_reaches_the_open_till_with_a_toast()
    {
        await using var till = await Till.OpenAsync();
        var page = await BusinessAsync(till);
        page.BusinessName = "Corner Shop Express";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith("Saved.", page.Message);
        // The open till picks up the new name, and the shell announces it with a toast.
        await Till.Until(() => till.Shell.Toast == "Business details updated — receipts now show “Corner Shop Express”.");
        Assert.Equal("Corner Shop Express", till.Shell.Pos!.BusinessName);
        lock (till.State.Gate) Assert.Equal("Corner Shop Express", (string?)till.State.Shop.Settings["general"].Value["businessName"]);
    }

    /// <summary>
    /// Signs in the owner, opens the staff page and waits until its first load has produced people.
    /// </summary>
    private static async Task<StaffViewModel> StaffAsync(Till till)
    {
        await till.SignInOwnerAsync();
        var page = till.Open<StaffViewModel>("staff");
        await Till.Until(() => !page.Loading && page.People.Count > 0);
        return page;
    }

    /// <summary>
    /// Finds a permission by key across all groups. Single throws if the key is missing or appears
    /// twice.
    /// </summary>
    private static PermissionChoice Item(StaffViewModel page, string key) => page.PermissionGroups.SelectMany(g => g.Items).Single(i => i.Key == key);

    private static User Twofa(Till till) => till.State.Users.Single(u => u.Username == "twofa");

    /// <summary>
    /// Opens a person by display name and waits until the panel is open and titled with that name.
    /// </summary>
    private static async Task OpenAsync(StaffViewModel page, string name)
    {
        page.SelectedPerson = page.People.Single(p => p.Name == name);
        await Till.Until(() => page.PersonOpen && page.PersonTitle == name);
    }

    /// <summary>
    /// Signs in the owner, opens the business page and waits until Loaded is set.
    /// </summary>
    private static async Task<BusinessViewModel> BusinessAsync(Till till)
    {
        await till.SignInOwnerAsync();
        var page = till.Open<BusinessViewModel>("business");
        await Till.Until(() => page.Loaded);
        return page;
    }
}
