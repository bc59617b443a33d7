using System;
using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>One field-level error from a rejected request.</summary>
public sealed class FieldError
{
    public string Path { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>A one-time link into the browser app, already signed in.</summary>
public sealed class WebHandoff
{
    public string Url { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
}

/// <summary>GET /app/config result.</summary>
public sealed class AppConfig
{
    public string Platform { get; set; } = "desktop";
    public string? MinVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? UpdateUrl { get; set; }
    /// <summary>
    /// Separate from UpdateAvailable; a required update is reported in its own flag.
    /// </summary>
    public bool UpdateRequired { get; set; }
    public bool UpdateAvailable { get; set; }
    /// <summary>
    /// Flags keyed by feature name; when a key is absent the dictionary holds no value for it, so
    /// use TryGetValue rather than the indexer.
    /// </summary>
    public Dictionary<string, bool> Features { get; set; } = new();
    public Maintenance? Maintenance { get; set; }
}

/// <summary>An in-app maintenance notice; null when there is none.</summary>
public sealed class Maintenance
{
    public string Message { get; set; } = "";
}

/// <summary>GET /auth/me tenant choice.</summary>
public sealed class TenantChoice
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"retail", "restaurant", …; null reads as retail.</summary>
    public string? BusinessType { get; set; }
}

/// <summary>GET /auth/me subscription.</summary>
public sealed class MeSubscription
{
    public string PlanName { get; set; } = "";
    /// <summary>
    /// Defaults to "full" when the field is absent from the response.
    /// </summary>
    public string AccessMode { get; set; } = "full";
}

/// <summary>GET /auth/me user.</summary>
public sealed class MeUser
{
    public string Id { get; set; } = "";

    /// <summary>The login account's name — the desk header shows who is signed in.</summary>
    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    /// <summary>The shop's own login — "Owner" in the header instead of "Staff".</summary>
    public bool IsOwner { get; set; }
}

/// <summary>GET /auth/me branch.</summary>
public sealed class MeBranch
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>GET /sync/stock: a product's stock at the till's warehouse.</summary>
public sealed class TillStock
{
    public List<TillStockLevel> Levels { get; set; } = [];
}

/// <summary>One variation's qty at the till location.</summary>
public sealed class TillStockLevel
{
    public string VariationId { get; set; } = "";
    /// <summary>Decimal string, 4dp.</summary>
    public string Qty { get; set; } = "0";
}

/// <summary>
/// One sellable line, as cached from the API.
/// </summary>
public sealed class PosItem
{
    public string VariationId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string Type { get; set; } = "single"; // single | variable
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public List<string> Barcodes { get; set; } = [];
    /// <summary>Decimal string.</summary>
    public string SellPriceIncTax { get; set; } = "0";
    /// <summary>Decimal string — the pre-tax unit price.</summary>
    public string SellPrice { get; set; } = "0";
    /// <summary>Decimal string, e.g. "7.5000".</summary>
    public string TaxRatePct { get; set; } = "0";
    /// <summary>inclusive | exclusive.</summary>
    public string TaxType { get; set; } = "inclusive";
    public string UnitId { get; set; } = "";
    public List<string> SubUnitIds { get; set; } = [];
    public string? ProductName { get; set; }
    public string? VariantName { get; set; }
    /// <summary>
    /// Display position of this variant and its attribute values (e.g. Size=S).
    /// </summary>
    public int VariantOrder { get; set; }
    /// <summary>
    /// Null when the item has no attributes, so check it before use.
    /// </summary>
    public Dictionary<string, string>? Attributes { get; set; }
    public string? NameLocal { get; set; }
    public bool ManageStock { get; set; }
    /// <summary>This SKU is tracked by serial number.</summary>
    public bool TrackSerial { get; set; }
    public string? CategoryId { get; set; }
    public string? BrandId { get; set; }
    public string? TaxId { get; set; }
    public bool AllowDecimal { get; set; }
    /// <summary>
    /// Photo URL for the grid thumbnail; null or empty when none.
    /// </summary>
    public string? ImageUrl { get; set; }
}

/// <summary>
/// The POS bootstrap's settings block: the venue's general, tax, sales, POS, printing, VAT and
/// product settings.
/// </summary>
public sealed class SettingsBootstrap
{
    public GeneralSettings General { get; set; } = new();
    public TaxSettings Tax { get; set; } = new();
    public SalesSettings Sales { get; set; } = new();
    public PosSettings Pos { get; set; } = new();
    public Printing.PrintingSettings Printing { get; set; } = new();
    public Business.VatBillSettings Vat { get; set; } = new();
    public ProductSettings Product { get; set; } = new();

    /// <summary>The shop's own Business Identification Number: the General VAT registration number when
    /// filled, else the tax number; blank when neither is. Trimmed.</summary>
    public string Bin() => string.IsNullOrWhiteSpace(General.VatRegNo) ? (Tax.TaxNumber1 ?? "").Trim() : General.VatRegNo.Trim();

    /// <summary>Mushak receipts apply: a VAT-registered operator with Mushak printing on receipts and a
    /// non-blank BIN.</summary>
    public bool IsMushak() => Vat.Registration == "vat" && Vat.MushakOnReceipt
        && Bin().Length > 0;
}

public sealed class GeneralSettings
{
    public string BusinessName { get; set; } = "";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string Currency { get; set; } = "BDT";
    public string CurrencySymbol { get; set; } = "৳";
    /// <summary>
    /// The number of decimal places money is rounded to and shown with, e.g. 2 shows 12.5 as
    /// 12.50.
    /// </summary>
    public int CurrencyPrecision { get; set; } = 2;
    public string Timezone { get; set; } = "Asia/Dhaka";
    /// <summary>VAT registration number (BIN) of the business.</summary>
    public string? VatRegNo { get; set; }
}

/// <summary>The business tax number settings.</summary>
public sealed class TaxSettings
{
    /// <summary>The business tax number; its label is <see cref="TaxNumber1Label"/>.</summary>
    public string? TaxNumber1 { get; set; }
    public string? TaxNumber1Label { get; set; }
    /// <summary>line | receipt.</summary>
    public string TaxRounding { get; set; } = "line";
    /// <summary>
    /// On by default, so discounts are taken off before tax.
    /// </summary>
    public bool DiscountBeforeTax { get; set; } = true;
}

public sealed class SalesSettings
{
    /// <summary>Lets a sale go past the stock on hand.</summary>
    public bool AllowOverselling { get; set; }
    /// <summary>A credit sale needs a customer.</summary>
    public bool CreditSaleRequiresCustomer { get; set; } = true;
    /// <summary>How the grand total is rounded; "none" leaves it as is.</summary>
    public string RoundOffMethod { get; set; } = "none";
    /// <summary>Enables sales orders.</summary>
    public bool EnableSalesOrder { get; set; }
}

/// <summary>Products-side venue switches.</summary>
public sealed class ProductSettings
{
    /// <summary>On turns on serial-number tracking for the venue's stock.</summary>
    public bool EnableSerials { get; set; }
}

/// <summary>The POS desk's operating flags.</summary>
public sealed class PosSettings
{
    /// <summary>Start-up view: "retail" by default.</summary>
    public string DefaultView { get; set; } = "retail";
    /// <summary>On (default) auto-prints a receipt after each completed sale.</summary>
    public bool AutoPrintReceipt { get; set; } = true;
    /// <summary>On (default) allows ad-hoc items not in the catalog.</summary>
    public bool AllowOpenItems { get; set; } = true;
    /// <summary>Selling requires an open cash register.</summary>
    public bool RequireOpenRegister { get; set; }
    /// <summary>Off (default) leaves the weighing scale unused.</summary>
    public bool EnableWeighingScale { get; set; }
    /// <summary>A sale requires a service staff member.</summary>
    public bool ServiceStaffRequired { get; set; }
    /// <summary>On shows the service staff picker on every line of the bill.</summary>
    public bool InlineServiceStaff { get; set; }
}

/// <summary>One pickable service-staff member.</summary>
public sealed class ServiceStaffOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
