using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>A way to pay: cash, card, mobile wallet, the customer's own wallet, …</summary>
public sealed class PaymentMethod
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"cash", "card", "mfs", "bank", "cheque", …</summary>
    public string Type { get; set; } = "cash";
    /// <summary>"wallet" for the customer's stored balance.</summary>
    public string? Code { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A selling unit; a sub-unit carries how many base units it holds.</summary>
public sealed class UnitItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    /// <summary>Decimal string; null means 1 (a base unit).</summary>
    public string? BaseMultiplier { get; set; }
}

public sealed class Warehouse
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? BranchId { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>One row of the sales list.</summary>
public sealed class SaleListItem
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string IssuedAt { get; set; } = "";
    public string? CustomerName { get; set; }
    public string Total { get; set; } = "0";
    /// <summary>"final", "void", …</summary>
    public string Status { get; set; } = "";
    /// <summary>"paid", "partial", "due".</summary>
    public string PaymentStatus { get; set; } = "";
    public string? DueDate { get; set; }
}

/// <summary>A receipt layout set up in the back office.</summary>
public sealed class InvoiceLayoutItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public PrintLayoutConfig Config { get; set; } = new();
}

/// <summary>What creating a document returns: purchases, expenses, stock adjustments.</summary>
public sealed class DocCreated
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Total { get; set; } = "0";
    public string DueTotal { get; set; } = "0";
}

/// <summary>One row of the expense list.</summary>
public sealed class ExpenseRow
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Date { get; set; } = "";
    public List<string> CategoryNames { get; set; } = new();
    public string? PayeeName { get; set; }
    public string? Note { get; set; }
    public string Total { get; set; } = "0";
    public string DueTotal { get; set; } = "0";
    public string Status { get; set; } = "";
}

/// <summary>A customer or supplier.</summary>
public sealed class ContactItem
{
    public string Id { get; set; } = "";
    /// <summary>"customer" or "supplier".</summary>
    public string Type { get; set; } = "customer";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? FirstName { get; set; }
    public string? BusinessName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    /// <summary>The buyer's BIN.</summary>
    public string? TaxNumber { get; set; }
    public ContactAddress? Address { get; set; }
    public string? Notes { get; set; }
    /// <summary>Decimal string; positive means they owe the shop, negative that the shop owes them.</summary>
    public string Balance { get; set; } = "0";
    public string? CreditLimit { get; set; }
    public string? CustomerGroupId { get; set; }
    public string? PriceGroupId { get; set; }
    /// <summary>The walk-in customer.</summary>
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public int Version { get; set; }
}

/// <summary>One line of a contact's statement.</summary>
public sealed class LedgerLine
{
    public string Date { get; set; } = "";
    public string DocType { get; set; } = "";
    public string? DocNumber { get; set; }
    public string? Description { get; set; }
    public string Debit { get; set; } = "0";
    public string Credit { get; set; } = "0";
    public string Balance { get; set; } = "0";
}

/// <summary>Someone who would get a reminder from remind-all.</summary>
public sealed class RemindAllTarget
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string Balance { get; set; } = "0";
}

/// <summary>A cashier in the offline roster, with the verifier of their till PIN.</summary>
public sealed class PosRosterUser
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsOwner { get; set; }
    public List<string> Permissions { get; set; } = new();
    /// <summary>Null when the user has no till PIN.</summary>
    public OfflinePinVerifier? Pin { get; set; }
}

/// <summary>Ids removed since the cursor.</summary>
public sealed class SyncDeleted
{
    public List<string> Contacts { get; set; } = new();
    public List<string> Products { get; set; } = new();
}

/// <summary>The shop as printed at the top of a receipt.</summary>
public sealed class PrintBusiness
{
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string VatRegLabel { get; set; } = "BIN";
    public string? VatRegNo { get; set; }
    public string Currency { get; set; } = "BDT";
}

/// <summary>The branch as printed under the shop.</summary>
public sealed class PrintBranch
{
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Phone { get; set; }
}

/// <summary>The buyer as printed on a receipt.</summary>
public sealed class PrintCustomer
{
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    /// <summary>Everything they owe after this sale.</summary>
    public string TotalDue { get; set; } = "0";
}

public sealed class FloorWithTables
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<PlanTable> Tables { get; set; } = new();
}

public sealed class PlanTable
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Seats { get; set; }
    /// <summary>free | occupied | bill_printed | reserved | cleaning.</summary>
    public string Status { get; set; } = "free";
    public string? CurrentOrderId { get; set; }
    /// <summary>The open order at the table; null when it is free.</summary>
    public RestaurantOrder? Order { get; set; }
}

public sealed class ModifierOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Price { get; set; } = "0";
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class OrderLineModifier
{
    public string Name { get; set; } = "";
    public string Price { get; set; } = "0";
}

/// <summary>One bill of a pre-bill.</summary>
public sealed class BillPreview
{
    public string Subtotal { get; set; } = "0";
    public string ServiceCharge { get; set; } = "0";
    public string Tax { get; set; } = "0";
    public string Total { get; set; } = "0";
}
