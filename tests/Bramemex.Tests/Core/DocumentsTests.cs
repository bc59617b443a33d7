/*
 * Checks the ESC/POS output of Documents by comparing printed text lines with exact layouts, so
 * padding and column widths are tested along with wording. Printed decodes the bytes as Latin-1,
 * one character per byte, and keeps only the text after the last control byte of each line. Pair
 * pads the left text so the right text ends at the last column. Invoice supplies one sale that the
 * receipt tests vary, and UTC times print six hours ahead when no zone is passed.
 */
using System.Text;
using System.Text.RegularExpressions;
using Bramemex.Core.Api;
using Bramemex.Core.Printing;
using Xunit;

namespace Bramemex.Tests.Core;

public class DocumentsTests
{
    /// <summary>The printed text lines, each without the ESC/POS commands before it.</summary>
    internal static List<string> Printed(byte[] bytes) =>
        Encoding.Latin1.GetString(bytes).Split('\n').Select(l => Regex.Replace(l, @"^.*[\x00-\x1f]", "")).ToList();

    /// <summary>A left/right pair as it prints on a line of <paramref name="cols"/>.</summary>
    internal static string Pair(string left, string right, int cols = 48) => left.PadRight(cols - right.Length) + right;

    /// <summary>
    /// Amounts are strings, as the documents receive them, and docType alone switches between
    /// invoice and quotation; the second payment is pending.
    /// </summary>
    internal static PrintableInvoice Invoice(string docType = "invoice") => new()
    {
        Business = { Name = "Rahim Store", Phone = "0171", Currency = "BDT" },
        Branch = { Name = "Rahim Store" },
        Customer = { Name = "Karim", Phone = "0188" },
        Cash = new PrintCash { Received = "100", Change = "40" },
        Sale =
        {
            Number = "INV-7", DocType = docType, IssuedAt = "2026-05-24T04:10:00Z",
            Lines = [new() { ProductName = "Tea", VariationName = "Large", Qty = "2", UnitName = "pcs", UnitPriceIncTax = "55", DiscountPerUnit = "5", LineTotal = "100" }],
            Subtotal = "100", TaxAmount = "13.04", TaxBreakdown = [new() { Name = "VAT 15%", TaxAmount = "13.04" }],
            RoundOff = "-0.4", Total = "99.6", DueTotal = "39.6",
            Payments = [new() { MethodName = "Cash", Amount = "60" }, new() { MethodName = "bKash", Reference = "TX9", Amount = "39.6", Status = "pending" }],
        },
    };

    [Fact]
    public void Receipt_prints_lines_totals_posted_payments_change_and_due()
    {
        var lines = Printed(Documents.Receipt(Invoice()));

        Assert.Single(lines, "Rahim Store");      // the branch of the same name is not repeated
        Assert.Contains("0171", lines);           // no branch phone: the business phone
        // The number and the issue time share one line, with 04:10 UTC printed as 10:10 AM.
        Assert.Contains(lines, l => l.StartsWith("No. INV-7") && l.EndsWith("24 May 2026, 10:10 AM"));
        Assert.Contains("Customer: Karim", lines);
        Assert.Contains("Tea (Large)", lines);
        // Qty, unit, unit price including tax and the per-unit discount in brackets, with the line
        // total 2 × (55 − 5) = 100 on the right.
        Assert.Contains(Pair("  2 pcs x 55 (-5)", "100"), lines);
        Assert.Contains(Pair("VAT 15%", "13.04"), lines);
        // Round-off, total and due are reformatted to two decimals (-0.4 to -0.40, 99.6 to 99.60),
        // while payment and change amounts print as given.
        Assert.Contains(Pair("Round off", "-0.40"), lines);
        Assert.Contains(Pair("TOTAL (BDT)", "99.60"), lines);
        Assert.Contains(Pair("Cash", "60"), lines);
        // Only posted payments print; the pending one is left out.
        Assert.DoesNotContain(lines, l => l.Contains("bKash"));
        Assert.Contains(Pair("CHANGE", "40"), lines);
        Assert.Contains(Pair("DUE", "39.60"), lines);
        // A per-unit line discount adds no Discount row to the totals.
        Assert.DoesNotContain(lines, l => l.StartsWith("Discount"));
    }

    [Fact]
    public void Quotation_stops_at_the_total()
    {
        var lines = Printed(Documents.Receipt(Invoice("quotation")));

        Assert.Contains("QUOTATION", lines);
        Assert.Contains(Pair("TOTAL (BDT)", "99.60"), lines);
        // A quotation ends at the total, with no payments, change or due.
        Assert.DoesNotContain(lines, l => l.StartsWith("Cash") || l.StartsWith("CHANGE") || l.StartsWith("DUE"));
    }

    [Theory]
    [InlineData("150", "1,000", "150")]
    [InlineData("0", "1,150", "0")]   // Mushak 6.3 shows a VAT row even at zero
    public void Mushak_receipt_shows_the_value_before_vat(string tax, string excl, string vat)
    {
        // Total 1150 with tax 150 leaves 1,000 before VAT; with tax 0 the whole 1,150 is before
        // VAT, printed with a thousands separator.
        var d = Invoice();
        d.Mushak63 = true;
        // With the breakdown off the VAT 15% row is gone, so the one line starting with VAT is the
        // Mushak row itself.
        d.Layout.Config.ShowTaxBreakdown = false;
        d.Sale.TaxAmount = tax;
        d.Sale.Total = "1150";

        var lines = Printed(Documents.Receipt(d));

        Assert.Contains("Mushak-6.3 (Tax invoice)", lines);
        Assert.Contains(Pair("Value excl. VAT", excl), lines);
        Assert.Single(lines, l => l.StartsWith("VAT "));
        Assert.Contains(Pair("VAT", vat), lines);
    }

    [Fact]
    public void Order_slip_balance_never_goes_below_zero()
    {
        // The advance of 150 exceeds the 100 owed, so a balance of -50 prints as 0 while the
        // advance still prints in full.
        var lines = Printed(Documents.OrderSlip("Rahim Store", "SO-1", "Karim", null, ["1 x Cake"], 100m, 150m));

        Assert.Contains(Pair("Advance paid", "150"), lines);
        Assert.Contains(Pair("BALANCE", "0"), lines);
    }

    [Theory]
    [InlineData(50, "REFUNDED", "50")]
    [InlineData(0, "TAKEN OFF DUE", "80")]
    public void Refund_voucher_says_whether_money_went_back(int refund, string label, string amount)
    {
        // With money paid back the voucher shows that amount; with 0 refunded the full 80 is shown
        // as taken off the customer's due.
        var lines = Printed(Documents.Refund("Rahim Store", "RET-1", "INV-7", ["1 x Tea"], 80m, refund, new RefundPrint()));

        Assert.Contains("Invoice INV-7", lines);
        Assert.Contains(Pair(label, amount), lines);
    }

    [Fact]
    public void Kot_prints_course_headers_on_change_modifiers_notes_and_a_partial_cut()
    {
        var k = new Kot
        {
            Kind = "cancel", Number = "K3", OrderNumber = "12", TableName = "5", CreatedAt = "2026-05-24T04:10:00Z", Reason = "guest left",
            Lines =
            [
                new() { Name = "Soup", Qty = "2", Course = 1, Modifiers = ["No salt"], Note = "hot" },
                new() { Name = "Bread" },
                new() { Name = "Salad", Course = 1 },
                new() { Name = "Steak", Course = 2, Seat = 3 },
            ],
        };

        var bytes = Documents.Kot(k);
        var lines = Printed(bytes);

        Assert.Contains(lines, l => l.Trim() == "CANCEL");
        Assert.Contains("TABLE 5", lines);
        // A course header prints only when the course changes: Bread has no course and stays under
        // Course 1, Salad repeats Course 1 without a header. Missing quantities print as 1,
        // modifiers indent with +, notes with !, and the seat follows as [S3].
        Assert.Equal(
            ["-- Course 1 --", "2 x Soup", "   + No salt", "   ! hot", "1 x Bread", "1 x Salad", "-- Course 2 --", "1 x Steak [S3]"],
            lines.SkipWhile(l => !l.StartsWith("--")).Take(8));
        Assert.Contains("Reason: guest left", lines);
        // The job ends with the partial-cut command bytes.
        Assert.Equal([0x1D, 0x56, 0x42, 3], bytes[^4..]);
    }

    [Theory]
    [InlineData(null, "takeaway", "TOKEN 12", "TAKEAWAY")]
    [InlineData("5", "dine_in", "TABLE 5", null)]   // the table makes "DINE IN" redundant
    public void Kot_with_settings_leads_with_table_or_token_and_prices_priced_lines(
        string? table, string type, string head, string? typeLine)
    {
        // Without a table the order number leads as a token and the order type gets a line of its
        // own; with a table the table leads.
        var k = new Kot
        {
            Number = "K4", OrderNumber = "12", TableName = table, OrderType = type, CreatedAt = "2026-05-24T04:10:00Z",
            Lines = [new() { OrderLineId = "l1", Name = "Burger", Qty = "2", Modifiers = ["Extra cheese"] }, new() { OrderLineId = "l2", Name = "Fries" }],
        };
        var s = new KotPrint { Header = "KITCHEN", ShowPrices = true, ShowModifiers = false };

        // Prices come from the map keyed by order line id: 120 per unit times 2 gives 240, and
        // Fries, with no entry, prints without a price.
        var lines = Printed(Documents.Kot(k, options: new KotOptions(s, new Dictionary<string, string> { ["l1"] = "120" })));

        Assert.Contains("KITCHEN", lines);
        Assert.Contains(head, lines);
        Assert.Equal(typeLine is not null, lines.Contains("TAKEAWAY") || lines.Contains("DINE IN"));
        // With the table leading, the order number moves to the KOT line.
        Assert.Contains(lines, l => l.EndsWith("KOT K4") && l.StartsWith(table is null ? "KOT" : "Order #12"));
        Assert.Contains(Pair("2 x Burger", "240"), lines);
        Assert.Contains("1 x Fries", lines);
        Assert.DoesNotContain(lines, l => l.Contains("Extra cheese"));
    }

    [Fact]
    public void Pre_bill_follows_its_settings_and_is_never_a_tax_invoice()
    {
        // Tax of 15 is given, yet no VAT row prints because ShowVatBreakdown is off; the notice
        // still prints with an empty footer.
        var b = new PreBillDoc
        {
            BusinessName = "Rahim Store", TableName = "5", OrderNumber = "12", PrintedAt = "2026-05-24T04:10:00Z",
            Lines = [new() { Name = "Tea", Qty = "2", Total = "100" }],
            Subtotal = "100", ServiceCharge = "10", Tax = "15", Total = "125",
        };

        var lines = Printed(Documents.PreBill(b, new PreBillPrint { ShowVatBreakdown = false, Footer = "" }));

        Assert.Contains(lines, l => l.StartsWith("Table 5") && l.EndsWith("Order #12"));
        Assert.Contains(Pair("2 x Tea", "100"), lines);
        Assert.Contains(Pair("Service charge", "10"), lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("VAT"));
        Assert.Contains(Pair("TOTAL (BDT)", "125"), lines);
        Assert.Contains("Not a tax invoice", lines);
    }

    /// <summary>
    /// Each row gives counted cash, the signed difference, the expected title and the label|amount
    /// of the result row, or null when no counted section should print.
    /// </summary>
    [Theory]
    [InlineData(null, null, "X REPORT", null)]
    [InlineData("975", "-25", "Z REPORT", "Short|25")]
    [InlineData("1025", "25", "Z REPORT", "Over|25")]
    [InlineData("1000", "0", "Z REPORT", "No difference|")]
    public void Register_report_is_z_once_closed_and_words_the_cash_difference(
        string? counted, string? difference, string title, string? result)
    {
        // Counted cash and the close time are set together, so a closed session gives the Z
        // report.
        var session = new RegisterSession
        {
            OpenedAt = "2026-05-24T03:00:00Z", OpeningCash = "500", ExpectedCash = "1000",
            ClosedAt = counted is null ? null : "2026-05-24T15:00:00Z", CountedCash = counted, CashDifference = difference,
        };

        var lines = Printed(Documents.RegisterReport(new RegisterReportDoc { BusinessName = "Rahim Store", Session = session, PrintedAt = "2026-05-24T15:00:00Z" }, new RegisterReportPrint()));

        Assert.Contains(title, lines);
        Assert.Contains(Pair("Expected cash", "1,000"), lines);
        Assert.Equal(counted is not null, lines.Contains("Closed 24 May 2026, 09:00 PM"));
        // A negative difference reads Short and a positive one Over, both unsigned; zero reads No
        // difference with nothing on the right.
        if (result is null)
            Assert.DoesNotContain(lines, l => l.StartsWith("Counted cash"));
        else
            Assert.Contains(Pair(result.Split('|')[0], result.Split('|')[1]), lines);
    }

    /// <summary>
    /// Asia/Dhaka is six hours ahead, so 18:30 UTC crosses midnight into the next day; a time
    /// without an offset is read as UTC, and text that does not parse comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("2026-05-23T18:30:00Z", "Asia/Dhaka", "24 May 2026, 12:30 AM")]
    [InlineData("2026-05-24T06:05:00Z", "Asia/Dhaka", "24 May 2026, 12:05 PM")]
    [InlineData("2026-05-24T13:05:00", "Asia/Dhaka", "24 May 2026, 07:05 PM")]   // no offset: UTC
    [InlineData("2026-05-24T06:05:00Z", "UTC", "24 May 2026, 06:05 AM")]
    [InlineData("yesterday", "Asia/Dhaka", "yesterday")]
    public void FormatTime_prints_the_business_clock(string iso, string zone, string expected) =>
        Assert.Equal(expected, Documents.FormatTime(iso, zone));
}
