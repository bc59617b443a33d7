/*
 * Plain data rows bound from API JSON. PurchaseRow is a purchase-history entry with amounts and
 * dates kept as strings. ExpenseCategoryItem returns its Name from ToString so a select control
 * can show it.
 */
namespace Bramemex.Core.Api;

/// <summary>One row of the purchase history.</summary>
public sealed class PurchaseRow
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string Date { get; set; } = "";
    public string Status { get; set; } = "received";
    public string PaymentStatus { get; set; } = "unpaid";
    public string Total { get; set; } = "0";
    public string DueTotal { get; set; } = "0";
    public int ItemCount { get; set; }
}

/// <summary>One expense category, for the category select.</summary>
public sealed class ExpenseCategoryItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public override string ToString() => Name;
}
