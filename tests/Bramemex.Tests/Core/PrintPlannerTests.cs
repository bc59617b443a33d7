/*
 * Tests PrintPlanner, which turns PrintingSettings and this PC's own paper choice into print jobs:
 * paper and column width, copy count, whether the cash drawer opens, and whether a job is made at
 * all, null meaning nothing prints. Documents come from the DocumentsTests helpers, and widths are
 * read from full-width rule lines.
 */
using Bramemex.Core.Api;
using Bramemex.Core.Printing;
using Xunit;
using static Bramemex.Tests.Core.DocumentsTests;

namespace Bramemex.Tests.Core;

public class PrintPlannerTests
{
    /// <summary>
    /// A job that opens the drawer ends with these five bytes, so KicksDrawer checks only the tail.
    /// </summary>
    private static readonly byte[] DrawerKick = [0x1B, 0x70, 0, 25, 250];

    private static bool KicksDrawer(PrintJob job) => job.Bytes[^5..].SequenceEqual(DrawerKick);

    /// <summary>
    /// A PC value of business or empty defers to the document, and a null document defers to the
    /// settings; a4 from the PC still wins and prints as 80mm.
    /// </summary>
    [Theory]
    [InlineData("thermal_58", "thermal_80", "thermal_80", "thermal_58")]  // this PC wins
    [InlineData("business", "thermal_58", "thermal_80", "thermal_58")]    // then the document
    [InlineData("", null, "thermal_58", "thermal_58")]                    // then the settings
    [InlineData("a4", "thermal_58", "thermal_58", "thermal_80")]          // anything but 58mm is 80mm
    public void Paper_is_pc_then_document_then_settings(string pc, string? document, string settings, string expected) =>
        Assert.Equal(expected, new PrintPlanner(new PrintingSettings { Paper = settings }, pc).Paper(document));

    /// <summary>
    /// Normal font fits 32 columns on 58mm, small font 42 on 58mm and 64 on 80mm, and the receipt's
    /// FontSize overrides the general one.
    /// </summary>
    [Theory]
    [InlineData("thermal_58", "normal", null, 32)]
    [InlineData("thermal_80", "small", null, 64)]
    [InlineData("thermal_58", "normal", "small", 42)]   // the receipt's own font size wins
    public void Receipt_width_follows_paper_and_font(string pc, string font, string? receiptFont, int cols)
    {
        var s = new PrintingSettings { FontSize = font, Receipt = { FontSize = receiptFont } };
        var lines = Printed(new PrintPlanner(s, pc).Receipt(Invoice(), paidInCash: false).Bytes);

        Assert.Contains(new string('-', cols), lines);
        Assert.Contains(Pair("TOTAL (BDT)", "99.60", cols), lines);
    }

    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, true, false)]
    [InlineData(true, true, false, false)]
    public void Receipt_opens_the_drawer_only_for_cash_when_setting_and_pc_allow(bool setting, bool pc, bool cash, bool kicks)
    {
        // The third argument is this PC's drawer permission; setting, PC and cash payment must all
        // hold.
        var job = new PrintPlanner(new PrintingSettings { Receipt = { OpenCashDrawer = setting } }, null).Receipt(Invoice(), cash, pc);
        Assert.Equal(kicks, KicksDrawer(job));
    }

    /// <summary>
    /// Out-of-range copies are clamped, 9 to 5 and -2 to 0, rather than rejected.
    /// </summary>
    [Theory]
    [InlineData(9, 5)]
    [InlineData(-2, 0)]
    [InlineData(2, 2)]
    public void Copies_are_clamped_to_0_through_5(int copies, int expected) =>
        Assert.Equal(expected, new PrintPlanner(new PrintingSettings { Receipt = { Copies = copies } }, null).Receipt(Invoice(), false).Copies);

    [Theory]
    [InlineData(false, 50, true, true, null)]
    [InlineData(true, 50, true, true, true)]
    [InlineData(true, 0, true, true, false)]
    [InlineData(true, 50, false, true, false)]
    [InlineData(true, 50, true, false, false)]
    public void Refund_prints_only_with_auto_print_and_opens_the_drawer_only_for_money_back(
        bool autoPrint, int refund, bool drawerSetting, bool pc, bool? kicks)
    {
        // The drawer setting comes from Receipt and the copies from Refund; without auto print the
        // job is null, and a refund of 0 prints without opening the drawer.
        var s = new PrintingSettings { Refund = { AutoPrint = autoPrint, Copies = 2 }, Receipt = { OpenCashDrawer = drawerSetting } };
        var job = new PrintPlanner(s, null).Refund("Rahim Store", "RET-1", "INV-7", ["1 x Tea"], 80m, refund, pc);

        Assert.Equal(kicks, job is null ? null : KicksDrawer(job));
        Assert.Equal(autoPrint ? 2 : null, job?.Copies);
    }

    /// <summary>
    /// Auto print off gives no job and a cancel ticket also needs PrintCancelTickets; paper then
    /// follows this PC, then the station, then the settings, 58mm giving 32 columns and 80mm 48.
    /// </summary>
    [Theory]
    [InlineData(false, true, "new", null, null, 0)]
    [InlineData(true, false, "cancel", null, null, 0)]
    [InlineData(true, true, "cancel", null, null, 32)]                       // settings paper: 58mm
    [InlineData(true, false, "update", null, "thermal_80", 48)]              // station paper over settings
    [InlineData(true, true, "new", "thermal_80", "thermal_58", 48)]          // this PC over the station
    public void Kot_is_gated_by_auto_print_and_cancel_setting_and_takes_the_station_paper(
        bool autoPrint, bool printCancels, string kind, string? pc, string? station, int cols)
    {
        var s = new PrintingSettings { Paper = "thermal_58", Kot = { AutoPrint = autoPrint, PrintCancelTickets = printCancels } };
        var job = new PrintPlanner(s, pc).Kot(new Kot { Kind = kind, Number = "K1", OrderNumber = "1" }, station);

        if (cols == 0) Assert.Null(job);
        else Assert.Contains(new string('=', cols), Printed(job!.Bytes));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public void Register_report_prints_on_request_or_with_auto_print(bool onRequest, bool autoPrint, bool prints)
    {
        var s = new PrintingSettings { RegisterReport = { AutoPrint = autoPrint } };
        // The report prints when asked for or when auto print is on; otherwise the job is null.
        Assert.Equal(prints, new PrintPlanner(s, null).RegisterReport(new RegisterReportDoc(), onRequest) is not null);
    }

    [Fact]
    public void Challan_prints_once_with_quantities_and_no_money()
    {
        // Receipt copies of 3 do not carry over: the challan prints once, shows quantity and unit
        // beside the item, and has no prices, totals or drawer kick.
        var job = new PrintPlanner(new PrintingSettings { Receipt = { Copies = 3 } }, null).Challan(Invoice());
        var lines = Printed(job.Bytes);

        Assert.Equal(1, job.Copies);
        Assert.Contains("DELIVERY CHALLAN", lines);
        Assert.Contains(Pair("Tea (Large)", "2 pcs"), lines);
        Assert.DoesNotContain(lines, l => l.Contains("100") || l.Contains("TOTAL"));
        Assert.False(KicksDrawer(job));
    }
}
