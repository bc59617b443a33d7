/*
 * Checks the People screen of a signed-in till: customer and supplier lists with search, a
 * due-only filter and 50-row pages; a contact's balance and statement; adding and editing with a
 * version check; money received, paid and given on credit; and reminders as WhatsApp links or
 * batched SMS. Fixtures go straight into till.State under its Gate or through API calls such as
 * GaveOnCreditAsync, each with a distinct key string. OpenAsync selects a contact and waits until
 * its detail has loaded, and Money formats amounts with the till's own formatter so expected text
 * matches what the screen shows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>People: customers and suppliers (issue 12).</summary>
public class PeopleTests
{
    [AvaloniaFact]
    public async Task Customers_and_suppliers_are_listed_searched_filtered_and_paged_with_what_is_due()
    {
        await using var till = await Till.OpenAsync();
        // Adds 52 customers with zero balance, enough to need a second page.
        lock (till.State.Gate)
            for (var i = 1; i <= 52; i++)
                till.State.Shop.Contacts.Add(new ContactItem { Id = $"b{i}", Type = "customer", Code = $"B{i}", Name = $"Buyer {i:00}", Balance = "0.00", Version = 1 });
        await till.SignInOwnerAsync();
        // Credit of 300 and 50 makes two customers owe 350 in all.
        await till.App.Api.GaveOnCreditAsync(Id(till, "Rina Akter"), "300", null, "gave-1");
        await till.App.Api.GaveOnCreditAsync("b7", "50", null, "gave-2");
        // An unpaid bill of 200 leaves the shop owing the supplier.
        await PurchaseAsync(till, "200", paid: "0");

        var people = till.Open<ContactsViewModel>("contacts");
        // The first page holds 50 rows.
        await Till.Until(() => people.Rows.Count == 50 && people.DueCount == "2");
        Assert.Equal(("Customers owe us", Money(till, 350)), (people.DueLabel, people.DueTotal));
        await people.LoadMoreCommand.ExecuteAsync(null);
        // Loading more reaches all 53 customers and ends the paging.
        Assert.Equal(53, people.Rows.Count);
        Assert.False(people.HasMore);

        // The search matches regardless of case.
        people.Search = "rina";
        await Till.Until(() => people.Rows.Count == 1);
        Assert.Equal("owes " + Money(till, 300), people.Rows[0].BalanceText);
        people.Search = null;
        await Till.Until(() => people.Rows.Count == 50);
        people.DueOnly = true;
        await Till.Until(() => people.Rows.Count == 2);
        // The due-only list holds just the two debtors, by name.
        Assert.Equal(["Buyer 07", "Rina Akter"], people.Rows.Select(r => r.Name));

        people.Kind = "Suppliers";
        await Till.Until(() => people.DueCount == "1" && people.Rows.Count == 1);
        Assert.Equal(("We owe suppliers", Money(till, 200)), (people.DueLabel, people.DueTotal));
        Assert.Equal(("Dhaka Traders", "we owe " + Money(till, 200)), (people.Rows[0].Name, people.Rows[0].BalanceText));

        people.DueOnly = false; // its page is still on its way when the kind changes back
        people.Kind = "Customers";
        await Till.Until(() => !people.Loading && people.Rows.Count > 0);
        // Every row is a customer, so the supplier page still on its way was not mixed into the
        // list.
        Assert.Equal((50, 50), (people.Rows.Count, people.Rows.Count(r => r.Item.Type == "customer")));
    }

    [AvaloniaFact]
    public async Task A_contact_opens_with_its_balance_and_statement()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var rina = Id(till, "Rina Akter");
        var sale = await till.App.Api.GaveOnCreditAsync(rina, "400", "Rice", "gave-1");
        // Credit of 400, then 150 received in cash, leaves 250 owing.
        var pay = await till.App.Api.ContactPaymentAsync("in", rina, Cash(till), "150", null, null);

        var people = await OpenAsync(till, "Rina Akter");

        Assert.Equal("Owes " + Money(till, 250), people.BalanceText);
        // The statement lists newest first.
        Assert.Equal([$"Payment received {pay.Number} — Cash", $"Sale {sale.Number} — Rice"], people.Statement.Select(r => r.Title));
        Assert.Equal(["−" + Money(till, 150), "+" + Money(till, 400)], people.Statement.Select(r => r.Amount));
        // Each row shows the running balance after it: 250 after the payment, 400 after the sale.
        Assert.Equal([Money(till, 250), Money(till, 400)], people.Statement.Select(r => r.Balance));
    }

    [AvaloniaFact]
    public async Task A_contact_is_added_and_edited_and_a_stale_edit_says_so_and_reloads()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await till.App.Api.GaveOnCreditAsync(Id(till, "Rina Akter"), "300", null, "gave-1");
        var people = await OpenAsync(till, "Rina Akter");
        // The view model is shown in a window so the detail card's visibility can be checked.
        var window = new Window { Content = people };
        window.Show();

        people.NewCommand.Execute(null);
        var card = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "New customer"); // the detail card's title
        Assert.True(card.IsEffectivelyVisible);
        (people.Name, people.Phone) = ("Sumi", "01712 345678");
        await people.SaveCommand.ExecuteAsync(null);
        Assert.Null(people.PanelError);
        Assert.Equal(("Sumi", false, false), (people.PanelTitle, people.IsNew, people.CanSendStatement)); // Rina's statement is not hers
        Assert.Contains(people.Rows, r => r.Name == "Sumi");
        ContactItem sumi;
        lock (till.State.Gate) sumi = till.State.Shop.Contacts.Single(c => c.Name == "Sumi");
        Assert.Equal(("customer", "01712 345678"), (sumi.Type, sumi.Phone));

        people.Email = "Sumi@Mail.test";
        await people.SaveCommand.ExecuteAsync(null);
        // The email is stored in lowercase, and the save raised the version from 1 to 2.
        lock (till.State.Gate) Assert.Equal(("sumi@mail.test", 2), (sumi.Email, sumi.Version));

        lock (till.State.Gate) (sumi.Notes, sumi.Version) = ("Pays on Fridays", 3); // changed at another till
        people.Name = "Sumaiya";
        await people.SaveCommand.ExecuteAsync(null);
        // The save carried version 2 while the server holds 3, so it is refused.
        Assert.StartsWith("Someone else changed this contact", people.PanelError);
        // The panel reloads the server's copy: the old name with the other till's notes.
        Assert.Equal(("Sumi", "Pays on Fridays"), (people.Name, people.Notes));
        // The refused rename never reached the server.
        lock (till.State.Gate) Assert.Equal("Sumi", sumi.Name);
        people.ClosePanelCommand.Execute(null);
        // Closing the panel hides the detail card.
        Assert.False(card.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Money_is_received_from_a_customer_paid_to_a_supplier_and_given_on_credit()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // A bill of 500 with 100 paid leaves 400 owed to the supplier.
        var bill = await PurchaseAsync(till, "500", paid: "100");
        var people = await OpenAsync(till, "Rina Akter");

        (people.GaveAmount, people.GaveNote) = ("300", "Rice and oil");
        await people.GaveCommand.ExecuteAsync(null);
        // After 300 on credit, the amount box is prefilled with what is owed.
        Assert.Equal(("Owes " + Money(till, 300), "300"), (people.BalanceText, people.Amount));
        people.Amount = "120";
        await people.PayCommand.ExecuteAsync(null);
        Assert.Null(people.PanelError);
        // Receiving 120 of 300 leaves 180.
        Assert.Equal("Owes " + Money(till, 180), people.BalanceText);
        Assert.Equal(2, people.Statement.Count);
        // The list's due total follows once it reloads.
        await Till.Until(() => people.DueTotal == Money(till, 180));
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var rina = t.Contact(Id(till, "Rina Akter"));
            Assert.Equal("180.00", rina.Balance);
            // The credit sale keeps its note and shows the 120 as paid against it.
            Assert.Equal(("Rice and oil", 300m, 120m), t.Sales.Where(s => s.CustomerId == rina.Id).Select(s => (s.Note, s.Total, s.Paid)).Single());
            Assert.Equal(("in", 120m, "Cash"), t.ContactPayments.Select(p => (p.Direction, p.Amount, p.MethodName)).Single());
        }

        people.Kind = "Suppliers";
        await Till.Until(() => people.Rows.Count == 1);
        people.Selected = people.Rows[0];
        await Till.Until(() => people.PanelTitle == "Dhaka Traders" && people.Statement.Count == 2);
        // Paying out 250 of 400 is offered for the supplier, and giving on credit is not.
        Assert.Equal(("We owe " + Money(till, 400), "400", "Pay this supplier", false), (people.BalanceText, people.Amount, people.PayTitle, people.CanGave));
        people.Amount = "250";
        await people.PayCommand.ExecuteAsync(null);
        Assert.Equal("We owe " + Money(till, 150), people.BalanceText);
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            // The supplier balance is negative when the shop owes, and the bill now shows 100 +
            // 250 = 350 paid.
            Assert.Equal(("-150.00", 350m), (t.Contact(Id(till, "Dhaka Traders")).Balance, t.Purchases.Single(p => p.Id == bill.Id).Paid));
            Assert.Equal("out", t.ContactPayments.Last().Direction);
        }
    }

    [AvaloniaFact]
    public async Task The_statement_and_reminders_open_on_WhatsApp_one_by_one()
    {
        // PATH is captured before Till.FakeBrowser and put back in finally, so what the fake
        // browser setup does to it does not reach other tests.
        var path = Environment.GetEnvironmentVariable("PATH");
        var opened = Till.FakeBrowser();
        try
        {
            await using var till = await Till.OpenAsync();
            await till.SignInOwnerAsync();
            await till.App.Api.GaveOnCreditAsync(Id(till, "Rina Akter"), "300", null, "gave-1");
            var sumi = await DebtorAsync(till, "Sumi", "01800000002", "80");
            await DebtorAsync(till, "Nophone", null, "40");
            // With SMS not ready, reminding everyone opens a per-row list instead of sending SMS.
            till.State.SmsReady = false;
            var people = await OpenAsync(till, "Rina Akter");

            await Till.Until(() => people.CanSendStatement);
            people.SendStatementCommand.Execute(null);
            await Till.Until(() => File.Exists(opened));
            // Sending the statement opens exactly one link.
            var link = File.ReadAllLines(opened).Single();
            Assert.StartsWith("https://wa.me/01711000001?text=", link);
            Assert.Contains(Uri.EscapeDataString("You owe " + Money(till, 300)), link);

            await people.RemindAllCommand.ExecuteAsync(null);
            Assert.True(people.AsksRemindList);
            // The debtor without a phone number is left out and counted.
            Assert.Equal("Left out, no phone number: 1.", people.RemindLeftOut);
            Assert.Equal([("Rina Akter", Money(till, 300)), ("Sumi", Money(till, 80))], people.RemindRows.Select(r => (r.Name, r.BalanceText)));
            var window = new Window { Content = people };
            window.Show();
            // Visible WhatsApp buttons follow the order of the reminder rows.
            var whatsApp = window.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible && Equals(b.Content, "WhatsApp")).ToList();
            whatsApp[1].Command!.Execute(whatsApp[1].CommandParameter); // Sumi's row
            await Till.Until(() => people.RemindRows[1].Done);
            // Only the clicked row is marked done.
            Assert.False(people.RemindRows[0].Done);
            await Till.Until(() => File.ReadAllLines(opened).Length == 2);
            Assert.StartsWith("https://wa.me/01800000002?text=Dear%20Sumi", File.ReadAllLines(opened)[1]);
            // Only the contact reminded through the list is recorded as reminded.
            lock (till.State.Gate) Assert.Equal([sumi], till.State.Shop.LastReminded.Keys);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task Everyone_who_owes_is_reminded_by_SMS_in_batches()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // This debtor is reminded a day ago below, so the three-day rule leaves them out.
        var recent = await DebtorAsync(till, "Recent", "01800000001", "90");
        foreach (var (name, owes) in new[] { ("A", "70"), ("B", "60"), ("C", "50"), ("D", "40") })
            await DebtorAsync(till, name, "01800000" + owes, owes);
        lock (till.State.Gate)
        {
            till.State.Shop.LastReminded[recent] = DateTimeOffset.UtcNow.AddDays(-1);
            // SMS go out two per batch.
            till.State.SmsBatch = 2;
            till.State.SmsRefused.UnionWith(["0180000060", "0180000040"]); // B and D
        }
        var people = till.Open<ContactsViewModel>("contacts");
        await Till.Until(() => people.Rows.Count == 6);

        await people.RemindAllCommand.ExecuteAsync(null);
        Assert.True(people.AsksRemindSms);
        // Four customers remain: 70 + 60 + 50 + 40 = 220.
        Assert.Equal($"Customers to remind: 4. Total owed: {Money(till, 220)}. Send the SMS now?", people.RemindText);
        Assert.Equal("Left out, reminded in the last 3 days: 1.", people.RemindLeftOut);
        await people.SendRemindersCommand.ExecuteAsync(null);

        Assert.False(people.AsksRemindSms);
        // Of the four, the two refused numbers fail and the other two are sent.
        Assert.Equal("Sent to 2. 2 could not be sent.", people.Message);
        // Only the reminders for A and C reach the outbox.
        lock (till.State.Gate) Assert.Equal(["Dear A", "Dear C"], till.State.Shop.SmsOutbox.Select(m => m.Text[..6]));
    }

    private static string Id(Till till, string name)
    {
        // Single throws unless exactly one contact has the name.
        lock (till.State.Gate) return till.State.Shop.Contacts.Single(c => c.Name == name).Id;
    }

    private static string Cash(Till till)
    {
        lock (till.State.Gate) return till.State.Shop.PaymentMethods.Single(m => m.Type == "cash").Id;
    }

    /// <summary>
    /// Amounts are formatted by the till's own formatter, so expected text matches the screen
    /// whatever the currency setting.
    /// </summary>
    private static string Money(Till till, decimal v) => till.Shell.Pos!.Money(v);

    /// <summary>A received bill from Dhaka Traders for <paramref name="total"/>, <paramref name="paid"/> of it paid in cash.</summary>
    private static Task<DocCreated> PurchaseAsync(Till till, string total, string paid)
    {
        string wh, rice;
        lock (till.State.Gate) (wh, rice) = (till.State.Shop.Warehouses[0].Id, till.State.Shop.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == "RICE-1KG").Id);
        // The bill is a single line at unit cost equal to the total; a paid amount of "0" sends no
        // payment at all.
        return till.App.Api.CreatePurchaseAsync(new
        {
            contactId = Id(till, "Dhaka Traders"), warehouseId = wh, status = "received",
            lines = new[] { new { variationId = rice, qty = "1", unitCost = total } }, payments = paid == "0" ? [] : new[] { new { methodId = Cash(till), amount = paid } },
        });
    }

    /// <summary>A customer added at the stand-in who took <paramref name="owes"/> on credit.</summary>
    private static async Task<string> DebtorAsync(Till till, string name, string? phone, string owes)
    {
        // The id and the credit key are both derived from the name, so each debtor gets its own.
        var id = name + "-id";
        lock (till.State.Gate) till.State.Shop.Contacts.Add(new ContactItem { Id = id, Type = "customer", Code = name, Name = name, Phone = phone, Balance = "0.00", Version = 1 });
        await till.App.Api.GaveOnCreditAsync(id, owes, null, "gave-" + id);
        return id;
    }

    /// <summary>People, with <paramref name="name"/> picked from the customer list and loaded.</summary>
    private static async Task<ContactsViewModel> OpenAsync(Till till, string name)
    {
        var people = till.Open<ContactsViewModel>("contacts");
        await Till.Until(() => people.Rows.Any(r => r.Name == name));
        people.Selected = people.Rows.Single(r => r.Name == name);
        // Waiting for the title and the end of loading ensures the balance and statement belong to
        // this contact.
        await Till.Until(() => people.PanelTitle == name && !people.DetailLoading);
        return people;
    }
}
