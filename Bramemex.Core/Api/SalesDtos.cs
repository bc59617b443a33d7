using System.Collections.Generic;
using System.Text.Json.Serialization;
using Bramemex.Core.Money;

namespace Bramemex.Core.Api;

/// <summary>Sale line input — qty and unit price as decimal strings.</summary>
public sealed class SaleLineInput
{
    public string VariationId { get; set; } = "";

    /// <summary>Decimal string, 4dp.</summary>
    public string Qty { get; set; } = "1";

    /// <summary>Decimal string; null ⇒ server uses the cached price.</summary>
    public string? UnitPrice { get; set; }

    /// <summary>Service staff for this line.</summary>
    public string? StaffId { get; set; }

    /// <summary>Unit the line is sold in.</summary>
    public string? UnitId { get; set; }

    /// <summary>
    /// Per-line discount.
    /// </summary>
    public Discount? Discount { get; set; }

    /// <summary>One IMEI/serial per unit.</summary>
    public List<string>? Serials { get; set; }

    /// <summary>Free line note.</summary>
    public string? Note { get; set; }
}

/// <summary>One payment method with its share of a sale.</summary>
public sealed class SalePaymentInput
{
    public string MethodId { get; set; } = "";

    /// <summary>Decimal string.</summary>
    public string Amount { get; set; } = "0";

    /// <summary>Optional transaction reference.</summary>
    public string? Reference { get; set; }
}

/// <summary>POST /sales body.</summary>
public class SaleCreate
{
    /// <summary>invoice | challan | quotation | proforma | ...</summary>
    public string DocType { get; set; } = "invoice";

    /// <summary>
    /// Defaults to "final"; Channel below defaults to "pos".
    /// </summary>
    public string Status { get; set; } = "final";

    public string Channel { get; set; } = "pos";

    /// <summary>Null for a walk-in customer.</summary>
    public string? CustomerId { get; set; }

    /// <summary>
    /// Days after the sale the credit remainder falls due; null leaves it to the API.
    /// </summary>
    public int? PayTermDays { get; set; }

    public string WarehouseId { get; set; } = "";

    public List<SaleLineInput> Lines { get; set; } = [];

    /// <summary>Always sent — "0" when there is none.</summary>
    public string ShippingCharge { get; set; } = "0";

    public List<SalePaymentInput> Payments { get; set; } = [];

    public Discount? Discount { get; set; }

    /// <summary>The total the client expects the server to compute.</summary>
    public string? ExpectedTotal { get; set; }
}
