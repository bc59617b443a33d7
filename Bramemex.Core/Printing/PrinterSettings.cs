namespace Bramemex.Core.Printing;

/// <summary>
/// Hardware setup of the printer attached to this station; <see cref="PrintingSettings"/>
/// holds how the business prints.
/// </summary>
public sealed class PrinterSettings
{
    /// <summary>none | windows | network | serial | file</summary>
    public string Kind { get; set; } = "none";
    /// <summary>Printer name exactly as Windows knows it (Kind=windows).</summary>
    public string? Name { get; set; }
    /// <summary>IP or hostname (Kind=network).</summary>
    public string? Host { get; set; }
    /// <summary>
    /// Used only when Kind is network.
    /// </summary>
    public int Port { get; set; } = 9100;
    /// <summary>COM port (Kind=serial).</summary>
    public string? SerialPort { get; set; }
    /// <summary>
    /// Used only when Kind is serial.
    /// </summary>
    public int Baud { get; set; } = 9600;

    public string Paper { get; set; } = "business";
    public bool OpenDrawer { get; set; } = true;
    public bool AutoPrint { get; set; } = true;

    public bool SameAsReceipt { get; set; }
}

/// <summary>
/// How this business prints — the behaviour of every document, separate from the printer
/// hardware.
/// </summary>
public sealed class PrintingSettings
{
    /// <summary>thermal_58 | thermal_80</summary>
    public string Paper { get; set; } = "thermal_80";

    /// <summary>
    /// normal | small | large. "small" fits more characters in the same width.
    /// </summary>
    public string FontSize { get; set; } = "normal";
    /// <summary>Receipt language: business | bn</summary>
    public string Language { get; set; } = "business";

    /// <summary>
    /// Each document type has its own settings object, created by default so none is ever null
    /// after construction.
    /// </summary>
    public ReceiptPrint Receipt { get; set; } = new();
    public KotPrint Kot { get; set; } = new();
    public PreBillPrint Prebill { get; set; } = new();
    public RefundPrint Refund { get; set; } = new();
    public RegisterReportPrint RegisterReport { get; set; } = new();
    public CashMovementPrint CashMovement { get; set; } = new();
    public PriceLabelPrint PriceLabel { get; set; } = new();
}

public sealed class ReceiptPrint
{
    public int Copies { get; set; } = 1;
    public bool OpenCashDrawer { get; set; } = true;

    /// <summary>null = follow the business default; set to print this document at a different
    /// size than the rest.</summary>
    public string? FontSize { get; set; }
}

public sealed class KotPrint
{
    public bool AutoPrint { get; set; } = true;
    public int Copies { get; set; } = 1;
    /// <summary>large | normal</summary>
    public string FontSize { get; set; } = "large";
    public string Header { get; set; } = "";
    public bool ShowTable { get; set; } = true;
    public bool ShowToken { get; set; } = true;
    public bool ShowOrderType { get; set; } = true;
    public bool ShowWaiter { get; set; } = true;
    public bool ShowModifiers { get; set; } = true;
    public bool ShowNotes { get; set; } = true;
    public bool ShowPrices { get; set; } = false;

    public bool PrintCancelTickets { get; set; } = true;
}

/// <summary>Non-fiscal — this is the "please pay me" slip, not a second tax invoice.</summary>
public sealed class PreBillPrint
{
    public int Copies { get; set; } = 1;
    public string Header { get; set; } = "";
    public string Footer { get; set; } = "Please pay at the counter. Thank you!";
    public bool ShowServiceCharge { get; set; } = true;
    public bool ShowVatBreakdown { get; set; } = true;
    public bool ShowTable { get; set; } = true;
    public bool ShowWaiter { get; set; } = true;
}

public sealed class RefundPrint
{
    public bool AutoPrint { get; set; } = true;
    public int Copies { get; set; } = 1;
    public bool ShowReason { get; set; } = true;
    public bool ShowOriginalInvoice { get; set; } = true;
    public bool ShowSignatureLine { get; set; } = false;
    public string Footer { get; set; } = "";
}

public sealed class RegisterReportPrint
{
    public bool ShowPaymentBreakdown { get; set; } = true;
    public bool ShowCashCount { get; set; } = true;
    public bool ShowCategorySales { get; set; } = false;
    public bool ShowStaffSales { get; set; } = true;
    public bool ShowVoidsAndDiscounts { get; set; } = true;
    public bool AutoPrint { get; set; } = false;
    public int Copies { get; set; } = 1;
}

public sealed class CashMovementPrint
{
    public bool AutoPrint { get; set; } = true;
    public int Copies { get; set; } = 1;
    public bool ShowSignatureLine { get; set; } = true;
}

public sealed class PriceLabelPrint
{
    /// <summary>Roll label stock size: 50x25 | 38x25 | 32x19 mm.</summary>
    public string Size { get; set; } = "50x25";
    public bool ShowBusinessName { get; set; } = true;
    public bool ShowName { get; set; } = true;
    public bool ShowPrice { get; set; } = true;
    public bool ShowMrp { get; set; } = false;
    public bool ShowBarcode { get; set; } = true;
    public bool ShowExpiry { get; set; } = false;
}

/// <summary>
/// One document's bytes and how many copies (0 to 5) to put on the wire.
/// </summary>
public sealed class PrintJob
{
    public PrintJob(byte[] bytes, int copies)
    {
        Bytes = bytes;
        // Copies are clamped to 0..5: -2 becomes 0 and 9 becomes 5. Zero means the job is built
        // but nothing is sent.
        Copies = copies < 0 ? 0 : copies > 5 ? 5 : copies;
    }

    public byte[] Bytes { get; }
    public int Copies { get; }
}
