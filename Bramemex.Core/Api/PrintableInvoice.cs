/*
 * Holds the data needed to print one sale's invoice: PrintableInvoice gathers the business,
 * branch, sale, customer and layout sections with flags for the receipt's heading and copy status.
 * PrintSale carries the lines, tax breakdown and payments, while PrintLayoutConfig switches parts
 * of the printout on or off. Money and quantities are kept as strings.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>Everything needed to print a sale's invoice.</summary>
public sealed class PrintableInvoice
{
    /// <summary>
    /// These five sections start as empty objects, so a reader can use them without a null check.
    /// </summary>
    public PrintBusiness Business { get; set; } = new();
    public PrintBranch Branch { get; set; } = new();
    public PrintSale Sale { get; set; } = new();
    public PrintCustomer Customer { get; set; } = new();
    public PrintLayout Layout { get; set; } = new();
    public string? PublicUrl { get; set; }
    /// <summary>
    /// Mushak63 and Turnover69 are separate flags taken as sent; when both are set the receipt is
    /// headed as Mushak-6.3.
    /// </summary>
    public bool Mushak63 { get; set; }
    public bool Turnover69 { get; set; }
    public bool Duplicate { get; set; }
    /// <summary>
    /// Left null by default, unlike the sections above, so printing code must check it before
    /// reading the name or BIN.
    /// </summary>
    public PrintVatBuyer? VatBuyer { get; set; }
    /// <summary>
    /// Also null by default; when present, Received and Change stay decimal strings that default to
    /// "0".
    /// </summary>
    public PrintCash? Cash { get; set; }
}

/// <summary>Cash tendered and change given.</summary>
public sealed class PrintCash
{
    public string Received { get; set; } = "0";
    public string Change { get; set; } = "0";
}

/// <summary>The VAT buyer's name and BIN.</summary>
public sealed class PrintVatBuyer
{
    public string Name { get; set; } = "";
    public string Bin { get; set; } = "";
}

public sealed class PrintLayout
{
    /// <summary>
    /// Falls back to "thermal_80" when no paper size is set.
    /// </summary>
    public string Paper { get; set; } = "thermal_80";
    public PrintLayoutConfig Config { get; set; } = new();
}

/// <summary>What the printed invoice shows.</summary>
public sealed class PrintLayoutConfig
{
    public string HeaderText { get; set; } = "";
    public string FooterText { get; set; } = "";
    public bool ShowBusinessAddress { get; set; } = true;
    public bool ShowBusinessPhone { get; set; } = true;
    public bool ShowVatReg { get; set; } = true;
    public bool ShowCustomer { get; set; } = true;
    public bool ShowDiscount { get; set; } = true;
    public bool ShowTaxBreakdown { get; set; } = true;
    public bool ShowPaid { get; set; } = true;
    public bool ShowDue { get; set; } = true;
    public bool ShowQr { get; set; } = true;
    public string InvoiceTitle { get; set; } = "Invoice";
    public string QuotationTitle { get; set; } = "Quotation";
    /// <summary>
    /// Every Show flag defaults to true except ShowCustomerTotalDue below, so a layout with no
    /// settings shows nearly everything.
    /// </summary>
    public bool ShowUnit { get; set; } = true;
    public bool ShowCustomerPhone { get; set; } = true;
    public bool ShowCustomerTotalDue { get; set; }
}

/// <summary>The sale as printed; money values are strings.</summary>
public sealed class PrintSale
{
    public string Number { get; set; } = "";
    /// <summary>
    /// Starts as "invoice"; the layout keeps a separate InvoiceTitle and QuotationTitle rather than
    /// a title on the sale.
    /// </summary>
    public string DocType { get; set; } = "invoice";
    public string IssuedAt { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public bool IsWalkIn { get; set; }
    /// <summary>
    /// The Lines, TaxBreakdown and Payments lists start empty, not null, so a sale with none can
    /// still be looped over.
    /// </summary>
    public List<PrintLine> Lines { get; set; } = [];
    public string Subtotal { get; set; } = "0";
    public string DiscountAmount { get; set; } = "0";
    public string TaxAmount { get; set; } = "0";
    public List<PrintTax> TaxBreakdown { get; set; } = [];
    public string ShippingCharge { get; set; } = "0";
    public string ServiceCharge { get; set; } = "0";
    public string TipAmount { get; set; } = "0";
    public string RoundOff { get; set; } = "0";
    public string Total { get; set; } = "0";
    public string PaidTotal { get; set; } = "0";
    public string DueTotal { get; set; } = "0";
    public List<PrintPayment> Payments { get; set; } = [];
    public string? Notes { get; set; }
}

public sealed class PrintLine
{
    public string ProductName { get; set; } = "";
    public string? VariationName { get; set; }
    public string Qty { get; set; } = "0";
    public string UnitName { get; set; } = "";
    public string UnitPriceIncTax { get; set; } = "0";
    public string DiscountPerUnit { get; set; } = "0";
    public string LineTotal { get; set; } = "0";
    public string? Note { get; set; }
}

public sealed class PrintTax
{
    public string Name { get; set; } = "";
    public string TaxAmount { get; set; } = "0";
}

public sealed class PrintPayment
{
    public string MethodName { get; set; } = "";
    public string Amount { get; set; } = "0";
    public string? Reference { get; set; }
    /// <summary>
    /// Defaults to "posted" when the status is not set.
    /// </summary>
    public string Status { get; set; } = "posted";
}
