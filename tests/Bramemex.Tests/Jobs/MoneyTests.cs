/*
 * Checks the Money page's payments, accounts, statements and cheques tabs against books built
 * through the app's own API client. Helpers create sales, a supplier purchase and a rent expense
 * through till.App.Api. They look up contact, method and category ids by name inside the state's
 * Gate lock. Tests then open MoneyViewModel, switch Section or filters, wait for loading to settle
 * and compare figures. Expected amounts go through M, the POS page's money formatter, so they
 * match the app's display.
 */
using Avalonia.Headless.XUnit;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Issue 14: Money (payments, accounts and ledgers, statements, cheques) from the books the stand-in keeps.</summary>
public class MoneyTests
{
    [AvaloniaFact]
    public async Task Payments_list_the_period_by_direction_with_totals_and_void_with_a_reason()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await SellAsync(till, "Cash");
        // Bought with nothing paid, so the whole 160 stays owed.
        var bought = await BuyAsync(till, "0");
        // Pays the supplier 160 out of cash.
        await till.App.Api.ContactPaymentAsync("out", Id(till, "Dhaka Traders"), MethodId(till, "Cash"), "160", null, null);
        var page = till.Open<MoneyViewModel>("money");
        // Two payments: 95 in from the sale and 160 out to the supplier; the unpaid purchase adds
        // none.
        await Till.Until(() => !page.Loading && page.Payments.Count == 2);
        Assert.Equal(M(till, 95), page.TotalIn);
        Assert.Equal(M(till, 160), page.TotalOut);

        // Filtering to money out reloads with only the supplier payment.
        page.Direction = "Money out";
        await Till.Until(() => !page.Loading && page.Payments.Count == 1);
        page.SelectedPayment = page.Payments[0];
        // Selecting a payment offers voiding.
        Assert.True(page.ShowVoid);
        page.VoidReason = "Paid twice";
        await page.VoidPaymentCommand.ExecuteAsync(null);
        // A voided payment stays listed, flagged Void, and no longer counts toward the total.
        await Till.Until(() => !page.Loading && page.Payments.Count == 1 && page.Payments[0].Void);
        Assert.Equal(M(till, 0), page.TotalOut);
        lock (till.State.Gate)
        {
            var p = till.State.Shop.Purchases.Single(x => x.Number == bought);
            // Voiding puts the 160 back on the purchase's due.
            Assert.Equal(160m, p.Due);
            // The supplier's balance shows the 160 owed again, as a negative figure.
            Assert.Equal("-160.00", till.State.Shop.Contacts.Single(c => c.Id == p.SupplierId).Balance);
            // The reason is stored on the payment's state.
            Assert.Equal("Paid twice", till.State.Shop.PaymentStates.Values.Single().VoidReason);
        }

        // Nothing was recorded last month.
        page.Period = "Last month";
        await Till.Until(() => !page.Loading && page.IsEmpty);
    }

    [AvaloniaFact]
    public async Task More_pressed_while_a_new_direction_loads_does_not_add_the_first_page_twice()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // 51 payments, one more than a page holds, so More shows.
        for (var i = 0; i < 51; i++)
            await till.App.Api.ContactPaymentAsync("out", Id(till, "Dhaka Traders"), MethodId(till, "Cash"), "1", null, null);
        var page = till.Open<MoneyViewModel>("money");
        await Till.Until(() => !page.Loading && page.HasMore);

        // Changing direction starts a reload of the first page.
        page.Direction = "Money out";
        // The More button, while it shows.
        if (page.HasMore) await page.MorePaymentsCommand.ExecuteAsync(null);
        // Pressing More during that reload must not add the first page again: 50 rows and 50 out,
        // not 100.
        await Till.Until(() => !page.Loading);
        Assert.Equal(50, page.Payments.Count);
        Assert.Equal(M(till, 50), page.TotalOut);
    }

    [AvaloniaFact]
    public async Task Accounts_show_money_cards_the_chart_with_balances_and_an_account_ledger()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await SellAsync(till, "Cash");
        await SellAsync(till, "bKash");
        await ExpenseAsync(till, "30");
        await till.App.Api.TopUpWalletAsync(Id(till, "Rina Akter"), "50", MethodId(till, "Cash"), null, "top-up");
        var page = till.Open<MoneyViewModel>("money");
        // Switching Section loads the accounts tab.
        page.Section = MoneyViewModel.AccountsTab;
        await Till.Until(() => !page.Loading && page.Accounts.Count > 0);

        // Cash: 95 from the cash sale − 30 rent + 50 top-up = 115; wallets hold the other sale's
        // 95; no bank money.
        Assert.Equal([("Cash in hand", M(till, 115)), ("Bank accounts", M(till, 0)), ("Mobile wallets", M(till, 95))],
            page.MoneyCards.Select(c => (c.Name, c.Amount)));
        // Sales income over both sales, 95 + 95.
        Assert.Equal(M(till, 190), page.Accounts.Single(a => a.Name == "Sales").Balance);
        Assert.Equal(M(till, 30), page.Accounts.Single(a => a.Name == "Rent").Balance);
        // The wallet top-up is held as customer advances.
        Assert.Equal(M(till, 50), page.Accounts.Single(a => a.Name == "Customer advances").Balance);

        page.SelectedAccount = page.Accounts.Single(a => a.Name == "Cash in hand");
        // Three entries hit cash: the cash sale, the expense and the top-up.
        await Till.Until(() => page.Ledger.Count == 3);
        Assert.Equal("1100 · Cash in hand", page.LedgerTitle);
        Assert.Equal($"Opening {M(till, 0)} · closing {M(till, 115)}", page.LedgerSummary);
        // The first row is the top-up, a 50 debit with the balance after it at the closing 115, so
        // the ledger lists newest first.
        Assert.Equal((M(till, 50), "", M(till, 115)), (page.Ledger[0].Debit, page.Ledger[0].Credit, page.Ledger[0].Balance));
    }

    [AvaloniaFact]
    public async Task Statements_show_profit_and_loss_and_a_balanced_sheet()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await SellAsync(till, "Cash");
        // Oil bought at 160 with 100 paid in cash, leaving 60 owed.
        await BuyAsync(till, "100");
        await ExpenseAsync(till, "30");
        var page = till.Open<MoneyViewModel>("money");
        page.Section = MoneyViewModel.StatementsTab;
        await Till.Until(() => !page.Loading && page.ProfitLoss.Count == 3);

        // Sales 95, cost of the rice sold 80, expenses 30.
        Assert.Equal([M(till, 95), M(till, 80), M(till, 30)], page.ProfitLoss.Select(s => s.Total));
        // Gross: 95 − 80 = 15.
        Assert.Equal(M(till, 15), page.GrossProfit);
        // Net: 15 − 30 = −15, shown as a loss.
        Assert.Equal("Loss " + M(till, 15), page.NetProfit);
        Assert.True(page.NetLoss);
        var assets = page.BalanceSheet[0].Lines.ToDictionary(l => l.Name, l => l.Amount);
        // Cash: 95 in, then 100 and 30 out, gives −35.
        Assert.Equal(M(till, -35), assets["Cash in hand"]);
        // Liabilities total the 60 still owed to the supplier.
        Assert.Equal(M(till, 60), page.BalanceSheet[1].Total);
        Assert.EndsWith("assets = liabilities + equity", page.BalanceNote);
    }

    [AvaloniaFact]
    public async Task Cheques_filter_by_state_and_deposit_clear_and_bounce()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        // Two cheque sales, each with its cheque number as the payment reference.
        await SellAsync(till, "Cheque", "CHQ-1");
        await SellAsync(till, "Cheque", "CHQ-2");
        var page = till.Open<MoneyViewModel>("money");
        page.Section = MoneyViewModel.ChequesTab;
        await Till.Until(() => !page.Loading && page.Cheques.Count == 2);
        // Both cheques are due to bank today, 95 each.
        Assert.Equal($"2 to bank today · {M(till, 190)}", page.ChequeSummary);

        page.SelectedCheque = page.Cheques.Single(c => c.Item.ChequeNo == "CHQ-1");
        // Selecting a cheque defaults the deposit account to the main bank account.
        Assert.Equal("Main bank account", page.DepositAccount?.Name);
        await page.DepositChequeCommand.ExecuteAsync(null);
        // Waits for the reload showing it deposited before clearing it.
        await Till.Until(() => !page.Loading && page.SelectedCheque?.Item.Status == "deposited");
        await page.ClearChequeCommand.ExecuteAsync(null);
        page.SelectedCheque = page.Cheques.Single(c => c.Item.ChequeNo == "CHQ-2");
        page.BounceReason = "Insufficient funds";
        // A bounce needs a reason, set just above.
        await page.BounceChequeCommand.ExecuteAsync(null);
        // Cleared and bounced cheques both leave the default list.
        await Till.Until(() => !page.Loading && page.Cheques.Count == 0);
        lock (till.State.Gate)
        {
            var states = till.State.Shop.PaymentStates.Values.ToList();
            // The cleared cheque keeps its deposit account; the bounced one has none.
            Assert.Equal([("cleared", "acc-1210"), ("bounced", null)], states.Select(s => (s.Cheque, s.DepositAccount)));
            // The bounced cheque's 95 is owed by the customer again.
            Assert.Equal("95.00", till.State.Shop.Contacts.Single(c => c.Name == "Rina Akter").Balance);
        }

        // Each filter shows its own cheques: one cleared, one bounced, two in all.
        foreach (var (filter, count) in new[] { ("Cleared", 1), ("Bounced", 1), ("All", 2) })
        {
            page.ChequeFilter = filter;
            await Till.Until(() => !page.Loading && page.Cheques.Count == count);
        }
    }

    [AvaloniaFact]
    public async Task A_void_or_bounce_without_a_reason_and_a_void_of_a_banked_cheque_are_refused()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await SellAsync(till, "Cheque", "CHQ-1");
        var page = till.Open<MoneyViewModel>("money");
        page.Section = MoneyViewModel.ChequesTab;
        await Till.Until(() => !page.Loading && page.Cheques.Count == 1);
        page.SelectedCheque = page.Cheques[0];
        // Bouncing without a reason is refused.
        await page.BounceChequeCommand.ExecuteAsync(null);
        Assert.StartsWith("Say why it bounced", page.ChequeError);
        // Deposits the cheque so it is at the bank for the void attempt below.
        await page.DepositChequeCommand.ExecuteAsync(null);

        page.Section = MoneyViewModel.PaymentsTab;
        // The cheque sale's payment is the only one.
        await Till.Until(() => !page.Loading && page.Payments.Count == 1);
        page.SelectedPayment = page.Payments[0];
        // A lone letter padded with spaces is refused like no reason.
        page.VoidReason = " x ";
        await page.VoidPaymentCommand.ExecuteAsync(null);
        Assert.StartsWith("Say why it is being voided", page.PaymentError);
        page.VoidReason = "Entered twice";
        await page.VoidPaymentCommand.ExecuteAsync(null);
        // A deposited cheque cannot be voided.
        Assert.Equal("This cheque is at the bank; mark it bounced instead.", page.PaymentError);
        // The cheque stays deposited and the payment is not voided.
        lock (till.State.Gate)
            Assert.Equal(("deposited", null), (till.State.Shop.PaymentStates.Values.Single().Cheque, till.State.Shop.PaymentStates.Values.Single().VoidedAt));
    }

    /// <summary>
    /// Formats through the POS page's money formatter so expected strings match the display.
    /// </summary>
    private static string M(Till till, decimal v) => till.Shell.Pos.Money(v);

    private static string Id(Till till, string contact)
    {
        // Reads the shop state under the Gate lock; Single throws unless exactly one contact has
        // this name.
        lock (till.State.Gate) return till.State.Shop.Contacts.Single(c => c.Name == contact).Id;
    }

    private static string MethodId(Till till, string name)
    {
        lock (till.State.Gate) return till.State.Shop.PaymentMethods.Single(m => m.Name == name).Id;
    }

    /// <summary>One bag of rice (95, cost 80) to Rina, paid in full by <paramref name="method"/>.</summary>
    private static async Task SellAsync(Till till, string method, string? reference = null)
    {
        // Pays the full 95 in one payment, with the expected total sent alongside.
        var sale = new SaleCreate { CustomerId = Id(till, "Rina Akter"), ExpectedTotal = "95.00", Payments = [new SalePaymentInput { MethodId = MethodId(till, method), Amount = "95", Reference = reference }] };
        // Warehouse and variation ids are read under the lock, and the API call runs after the
        // lock is released.
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            sale.WarehouseId = t.Warehouses[0].Id;
            sale.Lines = [new SaleLineInput { VariationId = t.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == "RICE-1KG").Id }];
        }
        // A fresh GUID string goes with each sale.
        await till.App.Api.CreateSaleAsync(sale, Guid.NewGuid().ToString());
    }

    /// <summary>A bottle of oil at 160 received from the supplier, <paramref name="paid"/> of it in cash.</summary>
    private static async Task<string> BuyAsync(Till till, string paid)
    {
        object body;
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var oil = t.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == "OIL-1L").Id;
            // An anonymous object with camelCase names serves as the request body.
            body = new
            {
                contactId = Id(till, "Dhaka Traders"), warehouseId = t.Warehouses[0].Id, status = "received",
                lines = new[] { new { variationId = oil, qty = "1", unitCost = "160" } },
                payments = new[] { new { methodId = MethodId(till, "Cash"), amount = paid } },
            };
        }
        // Returns the number the created purchase was given.
        return (await till.App.Api.CreatePurchaseAsync(body)).Number;
    }

    private static async Task ExpenseAsync(Till till, string amount)
    {
        string rent;
        lock (till.State.Gate) rent = till.State.Shop.ExpenseCategories.Single(c => c.Name == "Rent").Id;
        // One rent item paid in cash for the same amount.
        await till.App.Api.CreateExpenseAsync(new { items = new[] { new { categoryId = rent, amount } }, payments = new[] { new { methodId = MethodId(till, "Cash"), amount } } });
    }
}
