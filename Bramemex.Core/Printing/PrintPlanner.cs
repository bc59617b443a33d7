using System.Collections.Generic;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Core.Printing;

// The ONE rule for what prints, when and where.
//
// The settings handed here are already resolved for THIS PC, including the
// receipt paper width (58/80mm). The PC's own `pcPaper` (settings.json) wins over
// everything else; "business" or blank defers to the document and the settings:
//
//   pcPaper  >  document paper  >  settings.Paper
//
// and anything that is not 58mm prints as 80mm.
public sealed class PrintPlanner
{
    private readonly PrintingSettings _s;
    private readonly string _pcPaper;
    // The pin (2 or 5) this PC's drawer hangs on, for the kick a receipt or refund ends with.
    private readonly int _drawerPin;

    public PrintPlanner(PrintingSettings settings, string pcPaper, int drawerPin = 2)
    {
        _drawerPin = drawerPin;
        // A null settings object is replaced by defaults, so every rule below reads a value and
        // never dereferences null.
        _s = settings ?? new PrintingSettings();
        // "business" and blank both mean no PC override. They are stored as null so the ?? chains
        // fall through to the document paper and then the settings.
        _pcPaper = string.IsNullOrEmpty(pcPaper) || pcPaper == "business" ? null : pcPaper;
    }

    // The paper a printed desk document should use: the PC's own choice, else the
    // document's, else the setting — and the ONLY other paper than 80mm is 58mm.
    public string Paper(string documentPaper = null) =>
        (_pcPaper ?? documentPaper ?? _s.Paper) == "thermal_58" ? "thermal_58" : "thermal_80";

    /// <summary>
    /// Order slips always print one copy and have no auto-print gate.
    /// </summary>
    public PrintJob OrderSlip(string businessName, string orderNumber, string? customer,
        string? readyOn, IEnumerable<string> items, decimal total, decimal advance) =>
        new(Documents.OrderSlip(businessName, orderNumber, customer, readyOn, items, total, advance, Paper(), _s.FontSize), 1);

    // The printed REFUND VOUCHER, on the same desk paper as OrderSlip above. Only a
    // refund above zero opens the drawer, and only when the receipt setting and this
    // PC allow it. null when auto-print is off, exactly as Kot() is null.
    public PrintJob? Refund(string businessName, string returnNumber, string? invoiceNumber,
        IEnumerable<string> items, decimal value, decimal refund, bool pcAllowsDrawer = true) =>
        _s.Refund.AutoPrint
            ? new(Documents.Refund(businessName, returnNumber, invoiceNumber, items, value, refund,
                _s.Refund, Paper(), _s.FontSize,
                (refund > 0m && _s.Receipt.OpenCashDrawer) && pcAllowsDrawer, _drawerPin), _s.Refund.Copies)
            : null;

    // The CHALLAN. No drawer, and there is no on/off setting — it always prints.
    public PrintJob Challan(PrintableInvoice doc) =>
        new(Documents.Challan(doc,
            EscPosDoc.ColumnsFor(Paper(doc.Layout.Paper), _s.Receipt.FontSize ?? _s.FontSize),
            timeZone: "Asia/Dhaka", fontSize: _s.Receipt.FontSize ?? _s.FontSize), 1);

    /// <summary>
    /// The receipt font size falls back to the global font size. The same size feeds the column
    /// count and the document, so the text fits the columns.
    /// </summary>
    public PrintJob Receipt(PrintableInvoice doc, bool paidInCash, bool pcAllowsDrawer = true) =>
        new(Documents.Receipt(
            doc,
            // Only a PC with a till opens anything, and only for cash.
            _s.Receipt.OpenCashDrawer && pcAllowsDrawer && paidInCash,
            EscPosDoc.ColumnsFor(Paper(doc.Layout.Paper), _s.Receipt.FontSize ?? _s.FontSize),
            timeZone: "Asia/Dhaka", fontSize: _s.Receipt.FontSize ?? _s.FontSize, drawerPin: _drawerPin), _s.Receipt.Copies);

    public PrintJob? Kot(Kot k, string? stationPaper, IDictionary<string, string>? linePrices = null)
    {
        // With auto-print off, no ticket of any kind prints, cancels included.
        if (!_s.Kot.AutoPrint) return null;
        // Only cancel tickets have their own switch. Every other kind passes this gate.
        if (k.Kind == "cancel" && !_s.Kot.PrintCancelTickets) return null;
        // The kitchen station's paper takes the document paper's place in the usual order.
        // Anything but "thermal_58" still prints as 80mm on the next line.
        string paper = _pcPaper ?? stationPaper ?? _s.Paper;
        return new PrintJob(
            Documents.Kot(k, paper == "thermal_58" ? "thermal_58" : "thermal_80",
                options: new KotOptions(_s.Kot, linePrices)), _s.Kot.Copies);
    }

    // The BILL — customer proof before payment. There is deliberately no AutoPrint
    // gate here; it walks the same desk-paper rule.
    public PrintJob PreBill(PreBillDoc doc) =>
        new(Documents.PreBill(doc, _s.Prebill, Paper(), _s.FontSize), _s.Prebill.Copies);

    // The Z-report. It prints on request, or on its own only when auto print is on.
    public PrintJob? RegisterReport(RegisterReportDoc doc, bool onRequest) =>
        onRequest || _s.RegisterReport.AutoPrint
            ? new(Documents.RegisterReport(doc, _s.RegisterReport, Paper(), _s.FontSize), _s.RegisterReport.Copies)
            : null;
}
